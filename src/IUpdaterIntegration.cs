/*
 * Host callbacks that the updater uses: the UI language code and sinks for warnings and errors
 * with their exceptions.
 */
using System;

namespace Zennorio.Updater2
{
    public interface IUpdaterIntegration
    {
        string CurrentLanguage { get; }

        void LogWarning(string message, Exception ex);

        void LogError(string message, Exception ex);
    }
}
