/*
 * Runs a window that checks for a newer installer and downloads it, taking the installed version
 * from the first argument and the update.json address from the second. Once the form is shown, the
 * handler builds the client info from that version and fetches the latest metadata. It then
 * reports that the installed version is the latest, or it downloads the installer from the mirrors
 * into a temporary folder and shows progress on the control. The process exits with 0 when nothing
 * is needed or the download succeeded, and with 1 otherwise. The program also serves as its own
 * IUpdaterIntegration, writing warnings and errors to the console.
 */
using System;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using Zennorio.Updater2.Gui;

namespace Zennorio.Updater2.Example
{
    // A program that checks for and downloads the latest DynaTree installer:
    // mono Zennorio.Updater2.Example.exe <current version> <update.json url>
    internal class Program : IUpdaterIntegration
    {
        /// <summary>
        /// The integration reports the two-letter UI language, for example "en" under an en-US UI
        /// culture.
        /// </summary>
        public string CurrentLanguage => CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;

        public void LogWarning(string message, Exception ex) => Console.WriteLine($"Warning: {message} {ex}");

        public void LogError(string message, Exception ex) => Console.WriteLine($"Error: {message} {ex}");

        [STAThread]
        private static int Main(string[] args)
        {
            var app = new Program();
            // args[0] must parse as a version such as "1.2.3"; otherwise Main throws before any
            // window opens.
            var currentVersion = Version.Parse(args[0]);
            var control = new CheckingUpdatesControl { Dock = DockStyle.Fill };
            // The form's client size is taken from the control, so the form fits it exactly.
            var form = new Form { Text = "DynaTree", ClientSize = control.Size };
            form.Controls.Add(control);
            // The exit code starts as failure, and only the up-to-date branch and a successful
            // download set it to 0; Main returns it after Application.Run ends.
            var exitCode = 1;

            // The async handler runs on the UI thread, and each await resumes there through the
            // WinForms synchronization context, so Show may update the control directly.
            form.Shown += async (sender, e) =>
            {
                Show(control, "Checking for updates...");
                var clientInfoDict = LatestAppInstaller.MetadataFileUrl.GetClientInfoDict(currentVersion);
                var defaultUrl = LatestAppInstaller.MetadataFileUrl.GetDynaTree(clientInfoDict);
                // The blocking check runs on the thread pool so the window stays responsive; a
                // null result is treated as a failed check.
                var latest = await Task.Run(() => LatestAppInstaller.DownloadLatestInfo(defaultUrl, args[1], clientInfoDict, app));

                if (latest == null)
                {
                    Show(control, "Could not check for updates.");
                }
                else if (latest.Version <= currentVersion && !latest.OfferDowngrade(currentVersion))
                {
                    // This branch is taken when the latest version is not newer and no downgrade
                    // is offered from the current one; for example, current 2.1 against latest 2.0
                    // with a downgrade listed for 2.1 goes on to download instead.
                    Show(control, $"Version {currentVersion} is the latest.");
                    exitCode = 0;
                }
                else
                {
                    Show(control, $"Downloading version {latest.Version}...");
                    var fileName = Path.GetFileName(new Uri(latest.Mirrors[0]).AbsolutePath);
                    var filePath = Path.Combine(Path.GetTempPath(), "Zennorio.Updater2.Example", fileName);
                    // Progress<T> created on the UI thread posts each report back to that thread,
                    // so the download thread never touches the control.
                    var progress = new Progress<DownloadProgress>(p => Show(control, $"Downloaded {p.BytesDownloaded} of {p.TotalBytes} bytes"));

                    try
                    {
                        // As the tests expect, Download returns false for a failed check or a
                        // cancellation and throws AggregateException when every attempt throws.
                        var downloaded = await Task.Run(() => FileDownloader.Download(latest.Mirrors, filePath, latest.MD5, progress));
                        Show(control, downloaded ? $"Downloaded: {filePath}" : "Download failed.");
                        exitCode = downloaded ? 0 : 1;
                    }
                    catch (AggregateException ex)
                    {
                        // The exit code stays 1 here.
                        Show(control, ex.Message);
                    }
                }

                // The result stays visible for three seconds; closing the form ends
                // Application.Run, and Main then returns.
                await Task.Delay(TimeSpan.FromSeconds(3));
                form.Close();
            };

            Application.Run(form);
            return exitCode;
        }

        private static void Show(CheckingUpdatesControl control, string text)
        {
            control.Text = text;
            Console.WriteLine(text);
        }
    }
}
