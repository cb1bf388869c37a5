/*
 * Reads the optional "device_specific" object of an update JSON, which maps device ids to file
 * names, and can swap the file name in a metadata URL while keeping its query.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;

namespace Zennorio.Updater2
{
    internal class DeviceSpecificUpdates
    {
        private readonly Dictionary<string, string> fileNames;

        private DeviceSpecificUpdates(Dictionary<string, string> fileNames)
        {
            this.fileNames = fileNames;
        }

        public static DeviceSpecificUpdates Parse(JObject root)
        {
            // An absent "device_specific" value, or one that is not an object, gives null, so the
            // caller has no device step.
            if (!(root["device_specific"] is JObject devices))
                return null;

            // Keys compare ignoring case, so an upper-cased id still matches, as the device test
            // relies on.
            var fileNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            foreach (var property in devices.Properties())
            {
                fileNames[property.Name] = (string)property.Value;
            }

            return new DeviceSpecificUpdates(fileNames);
        }

        public bool HasMatch(string uuid, out string fileName)
        {
            return this.fileNames.TryGetValue(uuid, out fileName);
        }

        public static string ReplaceUrlFileName(string url, string fileName)
        {
            var queryStart = url.IndexOf('?');
            var path = queryStart < 0 ? url : url.Remove(queryStart);
            var query = queryStart < 0 ? string.Empty : url.Substring(queryStart);

            return path.Remove(path.LastIndexOf('/') + 1) + fileName + query;
        }
    }
}
