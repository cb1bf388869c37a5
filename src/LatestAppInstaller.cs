/*
 * Holds the metadata of the latest installer (version, UTC release date, MD5, mirrors and versions
 * to offer a downgrade to) and converts it to and from JSON. DownloadLatestInfo fetches the update
 * JSON in the background within two seconds and parses it. It may then follow one more hop to a
 * second JSON, chosen either by the device UUID or by "regex_match" rules evaluated against client
 * info. MetadataFileUrl builds the per-product update URLs with client info as a query string.
 * CalculateMD5 produces the lowercase hex that FileDownloader compares against.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Zennorio.Utils;

namespace Zennorio.Updater2
{
    public class LatestAppInstaller
    {
        /// <summary>
        /// Each product getter appends the client info dictionary, as a query string, to that
        /// product's fixed update.json address.
        /// </summary>
        public static class MetadataFileUrl
        {
            internal const string LegacyPullingTestBase = "https://files.vendor.example/pullingtest/";
            internal const string RootDetectorBase = "https://files.vendor.example/rootdetector/";

            public static string GetArborSonic3D(Dictionary<string, string> clientInfoDict)
            {
                return GetFromBaseUrl("https://files.vendor.example/arborsonic3d/update.json", clientInfoDict);
            }

            public static string GetDynaTree(Dictionary<string, string> clientInfoDict)
            {
                return GetFromBaseUrl("https://files.vendor.example/dynatree/update.json", clientInfoDict);
            }

            public static string GetArborElectro(Dictionary<string, string> clientInfoDict)
            {
                return GetFromBaseUrl("https://files.vendor.example/arborelectro/update.json", clientInfoDict);
            }

            public static string GetRootDetector(Dictionary<string, string> clientInfoDict)
            {
                return GetFromBaseUrl("https://files.vendor.example/rootdetector/update.json", clientInfoDict);
            }

            public static string GetLegacyPullingTest(Dictionary<string, string> clientInfoDict)
            {
                return GetFromBaseUrl("https://files.vendor.example/pullingtest/update.json", clientInfoDict);
            }

            /// <summary>
            /// Keys are inserted raw and values are URL-encoded, joined with '&amp;'. For example,
            /// {version: 1.2} gives "baseUrl?version=1.2". An empty dictionary leaves a trailing
            /// "?". Any exception, such as a null dictionary, falls back to the bare baseUrl.
            /// </summary>
            internal static string GetFromBaseUrl(string baseUrl, Dictionary<string, string> clientInfoDict)
            {
                try
                {
                    return $"{baseUrl}?{string.Join("&", clientInfoDict.Select(pair => $"{pair.Key}={WebUtility.UrlEncode(pair.Value)}"))}";
                }
                catch
                {
                    return baseUrl;
                }
            }

            /// <summary>
            /// Keys ignore case. If one probe throws, the catch returns only the entries added
            /// before it, so later keys such as culture or timezone can be missing.
            /// </summary>
            public static Dictionary<string, string> GetClientInfoDict(Version currentVersion)
            {
                var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

                try
                {
                    dict.Add("is64os", Environment.Is64BitOperatingSystem.ToString());
                    dict.Add("uid", ZennorioUtils.TryGetSystemUUID());
                    dict.Add("version", currentVersion?.ToString());
                    dict.Add("debug", false.ToString().ToLowerInvariant());
                    dict.Add("os", Environment.OSVersion.VersionString);
                    dict.Add("osfriendly", ZennorioUtils.TryGetOSFriendlyVersion());
                    dict.Add("osbuildnumber", FormattableString.Invariant($"{ZennorioUtils.TryGetOsBuildNumber()}"));
                    dict.Add("osbuildnumber_ubr", FormattableString.Invariant($"{ZennorioUtils.TryGetOsBuildNumberUbr()}"));
                    dict.Add("culture", CultureInfo.CurrentCulture.Name);
                    dict.Add("timezone", TimeZoneInfo.Local.ToString());
                    dict.Add("tz_iana", TryGetTzIdentifier());
                }
                catch
                {
                }

                return dict;
            }

            /// <summary>
            /// The "001" territory selects the primary IANA zone for the Windows zone ID. Any
            /// failure yields an empty string.
            /// </summary>
            private static string TryGetTzIdentifier()
            {
                try { return TimeZoneConverter.TZConvert.WindowsToIana(TimeZoneInfo.Local.Id, "001"); }
                catch { return string.Empty; }
            }
        }

        /// <summary>
        /// A private copy. The constructor clones the input and Mirrors clones on read, so callers
        /// never hold the stored array.
        /// </summary>
        private readonly string[] urls;

        private const string ReleaseDateFormat = "yyyy-MM-dd'T'HH:mm:ssK";

        public LatestAppInstaller(Version version, DateTime releaseDate, string md5, string[] mirrors, Version[] offerDowngradeFor = null)
        {
            if (version.Major == -1 || version.Minor == -1 || version.Revision != -1)
                throw new ArgumentException($"Invalid version: {version}! (either 2 or 3 fields required)");

            if (releaseDate.Kind == DateTimeKind.Unspecified)
                throw new ArgumentException("DateTimeKind.Unspecified is not supported!");

            if (string.IsNullOrEmpty(md5))
                throw new ArgumentException("Invalid MD5 hash!");

            if (mirrors == null || mirrors.Length == 0)
                throw new ArgumentException("Must have at least one mirror to download from!");

            foreach (var mirror in mirrors)
            {
                if (string.IsNullOrWhiteSpace(mirror))
                    throw new ArgumentException("Invalid mirror found!");
            }

            this.Version = version ?? throw new ArgumentNullException(nameof(version));
            this.ReleaseDate = releaseDate.ToUniversalTime();
            this.MD5 = md5;
            this.urls = (string[])mirrors.Clone();
            this.OfferDowngradeFor = offerDowngradeFor;
        }

        public Version Version { get; }

        public DateTime ReleaseDate { get; }

        public string MD5 { get; }

        public string[] Mirrors => (string[])this.urls.Clone();

        public Version[] OfferDowngradeFor { get; }

        /// <summary>
        /// Matches by Version equality, which compares every field, so 1.2 and 1.2.0 count as
        /// different versions.
        /// </summary>
        public bool OfferDowngrade(Version currentVersion)
        {
            if (currentVersion is null)
                throw new ArgumentNullException(nameof(currentVersion));

            if (this.OfferDowngradeFor is null)
                return false;

            return this.OfferDowngradeFor.Any(v => currentVersion == v);
        }

        /// <summary>
        /// offerDowngradeFor is written only when non-empty, and Parse leaves it null when absent,
        /// so an empty array round-trips to null.
        /// </summary>
        public JObject ToJson()
        {
            var root = new JObject(
                new JProperty("version", this.Version.ToString()),
                new JProperty("releaseDate", FromTimestamp(this.ReleaseDate)),
                new JProperty("md5", this.MD5),
                new JProperty("mirrors", new JArray(this.urls))
            );

            if (this.OfferDowngradeFor != null && this.OfferDowngradeFor.Length > 0)
            {
                root.Add(new JProperty("offerDowngradeFor", new JArray(
                    this.OfferDowngradeFor.Select(v => v.ToString()).ToArray()
                )));
            }

            return root;
        }

        public override string ToString()
        {
            return ToJson().ToString(Formatting.Indented);
        }

        public void SaveTo(string filePath)
        {
            File.WriteAllText(filePath, this.ToString());
        }

        /// <summary>
        /// The K specifier writes "Z" for UTC and an offset for Local. Since ReleaseDate is stored
        /// as UTC, saved dates end in "Z". Fractional seconds are dropped.
        /// </summary>
        internal static string FromTimestamp(DateTime dt)
        {
            if (dt.Kind == DateTimeKind.Unspecified)
                throw new ArgumentException("DateTimeKind.Unspecified is not supported!");

            return dt.ToString(ReleaseDateFormat, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The text must match the format exactly. AdjustToUniversal returns a UTC value whatever
        /// offset the string carries.
        /// </summary>
        internal static DateTime ToTimestamp(string str)
        {
            return DateTime.ParseExact(str, ReleaseDateFormat, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal);
        }

        public static LatestAppInstaller Parse(string json)
        {
            return Parse(json, null, null, null, out _, out _);
        }

        private static LatestAppInstaller Parse(string json, string url, Dictionary<string, string> clientInfoDict, IUpdaterIntegration updaterIntegration, out DeviceSpecificUpdates deviceSpecificUpdates, out string jsonRegexMatchUrl)
        {
            return Parse(new StringReader(json), true, url, clientInfoDict, updaterIntegration, out deviceSpecificUpdates, out jsonRegexMatchUrl);
        }

        public static LatestAppInstaller Parse(TextReader textReader, bool close)
        {
            return Parse(textReader, close, null, null, null, out _, out _);
        }

        /// <summary>
        /// DateParseHandling.None keeps releaseDate as its raw string, so ToTimestamp sees the
        /// exact text instead of Json.NET's own date conversion. The JObject cast throws if the
        /// root is not an object.
        /// </summary>
        private static LatestAppInstaller Parse(TextReader textReader, bool close, string url, Dictionary<string, string> clientInfoDict, IUpdaterIntegration updaterIntegration, out DeviceSpecificUpdates deviceSpecificUpdates, out string jsonRegexMatchUrl)
        {
            using (var textReaderJson = new JsonTextReader(textReader))
            {
                textReaderJson.CloseInput = close;
                textReaderJson.DateParseHandling = DateParseHandling.None;

                var jObj = (JObject)JToken.ReadFrom(textReaderJson, new JsonLoadSettings { LineInfoHandling = LineInfoHandling.Load });

                return Parse(jObj, url, clientInfoDict, updaterIntegration, out deviceSpecificUpdates, out jsonRegexMatchUrl);
            }
        }

        public static LatestAppInstaller Parse(JObject obj)
        {
            return Parse(obj, null, null, null, out _, out _);
        }

        /// <summary>
        /// Required fields are read without defaults, so a missing or malformed version,
        /// releaseDate or mirrors throws. The public overloads pass a null url and client info, so
        /// the regex_match rules are only evaluated on the download path.
        /// </summary>
        private static LatestAppInstaller Parse(JObject obj, string url, Dictionary<string, string> clientInfoDict, IUpdaterIntegration updaterIntegration, out DeviceSpecificUpdates deviceSpecificUpdates, out string jsonRegexMatchUrl)
        {
            var version = Version.Parse((string)obj["version"]);
            var releaseDate = ToTimestamp((string)obj["releaseDate"]);
            var md5 = (string)obj["md5"];
            var mirrors = ((JArray)obj["mirrors"]).Select(token => (string)token).ToArray();
            Version[] offerDowngradeFor = null;

            if (obj.ContainsKey("offerDowngradeFor"))
            {
                var jarr = (JArray)obj["offerDowngradeFor"];
                offerDowngradeFor = jarr.Select(arrayItem => (string)arrayItem).Select(str => Version.Parse(str)).ToArray();
            }

            // Handed back to DownloadLatestInfo, which checks it before the regex-match URL.
            deviceSpecificUpdates = DeviceSpecificUpdates.Parse(obj);
            jsonRegexMatchUrl = null;

            if (!string.IsNullOrEmpty(url) && clientInfoDict != null)
            {
                jsonRegexMatchUrl = GetDownloadUrlFromJsonRegexMatch(url, obj, clientInfoDict, updaterIntegration);
            }

            return new LatestAppInstaller(version, releaseDate, md5, mirrors, offerDowngradeFor);
        }

        public static LatestAppInstaller LoadFromFile(string filePath)
        {
            return Parse(File.OpenText(filePath), true);
        }

        public static LatestAppInstaller LoadFromFile(string filePath, string updateJsonUrl, Dictionary<string, string> clientInfoDict, IUpdaterIntegration updaterIntegration, out string jsonRegexMatchUrl)
        {
            return Parse(File.OpenText(filePath), true, updateJsonUrl, clientInfoDict, updaterIntegration, out _, out jsonRegexMatchUrl);
        }

        /// <summary>
        /// Returns null when there is no "regex_match" array or no rule matches. A result starting
        /// with "http" is used as is. Otherwise it is resolved against the folder of the update
        /// JSON, cutting at the last '/': "…/app/update.json?v=1" with "beta.json" gives
        /// "…/app/beta.json". The client info query is then appended again.
        /// </summary>
        private static string GetDownloadUrlFromJsonRegexMatch(string updateJsonUrl, JObject updateJsonRoot, Dictionary<string, string> clientInfoDict, IUpdaterIntegration updaterIntegration)
        {
            if (string.IsNullOrEmpty(updateJsonUrl))
                throw new ArgumentException("Invalid url!");

            if (clientInfoDict is null)
                throw new ArgumentNullException(nameof(clientInfoDict));

            var rulesJArray = GetJsonRegexMatchRules(updateJsonRoot);
            if (rulesJArray is null)
                return null;

            // Exceptions raised during matching are passed to the integration as warnings when one
            // is given.
            var relativeDownloadUrl = JsonRegexMatch.FindFirstMatch(clientInfoDict,
                rulesJArray,
                ex => updaterIntegration?.LogWarning("Exception from updater json regex matching!", ex));

            if (string.IsNullOrEmpty(relativeDownloadUrl))
                return null;

            string downloadUrl;

            if (relativeDownloadUrl.StartsWith("http", StringComparison.Ordinal))
            {
                downloadUrl = relativeDownloadUrl;
            }
            else
            {
                var baseUrl = updateJsonUrl.Remove(updateJsonUrl.LastIndexOf('/') + 1);

                downloadUrl = baseUrl + relativeDownloadUrl;
            }

            return MetadataFileUrl.GetFromBaseUrl(downloadUrl, clientInfoDict);
        }

        private static JArray GetJsonRegexMatchRules(JObject updateJsonRoot)
        {
            if (updateJsonRoot is null)
                throw new ArgumentNullException(nameof(updateJsonRoot));

            const string jsonPropertyName = "regex_match";

            if (!updateJsonRoot.ContainsKey(jsonPropertyName))
                return null;

            var matchToken = updateJsonRoot[jsonPropertyName];
            if (matchToken.Type != JTokenType.Array)
                return null;

            return (JArray)matchToken;
        }

        /// <summary>
        /// Two seconds. This limit is shared by the polling loop, the HTTP timeouts and the forced
        /// Abort in DownloadString.
        /// </summary>
        private static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(2);

        public static LatestAppInstaller DownloadLatestInfo(string url, Dictionary<string, string> clientInfoDict, IUpdaterIntegration app)
        {
            return DownloadLatestInfo(url, null, clientInfoDict, app);
        }

        /// <summary>
        /// A non-empty urlOverride replaces defaultUrl. A device-specific match takes priority over
        /// the regex match. The follow-up fetch passes null client info and discards its own
        /// redirection outputs, so at most one extra hop happens. Any exception is logged and null
        /// is returned.
        /// </summary>
        public static LatestAppInstaller DownloadLatestInfo(string defaultUrl, string urlOverride, Dictionary<string, string> clientInfoDict, IUpdaterIntegration app)
        {
            if (app is null)
                throw new ArgumentNullException(nameof(app));

            try
            {
                var url = string.IsNullOrEmpty(urlOverride) ? defaultUrl : urlOverride;

                var latest = DownloadSingleUrl(url, clientInfoDict, app, out var deviceSpecificUpdates, out var jsonMatchUrl);

                if (deviceSpecificUpdates != null)
                {
                    var uuid = ZennorioUtils.TryGetSystemUUID();
                    // If this device's UUID has no entry, the first result is returned even when a
                    // regex-match URL also exists.
                    if (!deviceSpecificUpdates.HasMatch(uuid, out var fileName))
                        return latest;

                    var urlNew = DeviceSpecificUpdates.ReplaceUrlFileName(url, fileName);

                    return DownloadSingleUrl(urlNew, null, app, out _, out _);
                }
                else if (!string.IsNullOrEmpty(jsonMatchUrl))
                {
                    return DownloadSingleUrl(jsonMatchUrl, null, app, out _, out _);
                }

                return latest;
            }
            catch (Exception ex)
            {
                app.LogError("Failed to get latest installer data!", ex);
                return null;
            }
        }

        /// <summary>
        /// Polls every 100 ms for up to DefaultTimeout. If the task is not finished, Parse receives
        /// null and StringReader throws, which DownloadLatestInfo catches. The background task is
        /// not cancelled and keeps running.
        /// </summary>
        private static LatestAppInstaller DownloadSingleUrl(string url, Dictionary<string, string> clientInfoDict, IUpdaterIntegration app, out DeviceSpecificUpdates deviceSpecificUpdates, out string jsonRegexMatchUrl)
        {
            if (app is null)
                throw new ArgumentNullException(nameof(app));

            var download = DownloadJsonInBackground(url);

            var sw = Stopwatch.StartNew();
            while (sw.Elapsed <= DefaultTimeout)
            {
                if (download.IsCompleted)
                    break;

                Thread.Sleep(100);
            }

            return Parse(download.IsCompleted ? download.Result : null, url, clientInfoDict, app, out deviceSpecificUpdates, out jsonRegexMatchUrl);
        }

        /// <summary>
        /// Errors become an empty string instead of a faulted task, so reading Result does not
        /// throw AggregateException. The empty text then fails in JSON parsing.
        /// </summary>
        private static Task<string> DownloadJsonInBackground(string url)
        {
            return Task.Factory.StartNew(() =>
            {
                try
                {
                    return DownloadString(url);
                }
                catch
                {
                    return string.Empty;
                }
            });
        }

        /// <summary>
        /// Timeout and ReadWriteTimeout do not cap the total time. The delayed Abort ends the
        /// request after DefaultTimeout even while the body is still being read. Abort errors after
        /// completion are swallowed.
        /// </summary>
        internal static string DownloadString(string url)
        {
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.AllowAutoRedirect = true;
            request.Timeout = (int)DefaultTimeout.TotalMilliseconds;
            request.ReadWriteTimeout = request.Timeout;

            Task.Delay(DefaultTimeout).ContinueWith(_ =>
            {
                try
                {
                    request?.Abort();
                }
                catch { }
            });

            using (var response = (HttpWebResponse)request.GetResponse())
            using (var stream = new StreamReader(response.GetResponseStream()))
            {
                return stream.ReadToEnd();
            }
        }

        /// <summary>
        /// Lowercase hex with no separators; for example, bytes 0xAB 0x01 become "ab01".
        /// FileShare.Read lets other readers open the file meanwhile.
        /// </summary>
        public static string CalculateMD5(string filePath)
        {
            using (var md5 = System.Security.Cryptography.MD5.Create())
            using (var stream = File.Open(filePath, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                var hash = md5.ComputeHash(stream);
                return BitConverter.ToString(hash).Replace("-", string.Empty).ToLowerInvariant();
            }
        }
    }
}
