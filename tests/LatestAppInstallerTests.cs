/*
 * Tests for LatestAppInstaller against a local TestServer. They cover reading update.json,
 * following regex_match and device_specific redirects, concurrent checks, an unreachable address,
 * saving and loading, input validation, downgrade offers and the default metadata URL. Check
 * passes the default URL together with the server's update.json carrying the query
 * "channel=stable".
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Xunit;
using Zennorio.Utils;

namespace Zennorio.Updater2.Tests
{
    public class LatestAppInstallerTests : IDisposable
    {
        /// <summary>
        /// The date has Kind Utc; a later test shows that a date without an offset is refused.
        /// </summary>
        private static readonly DateTime ReleaseDate = new DateTime(2026, 12, 1, 10, 0, 0, DateTimeKind.Utc);
        private static readonly string[] Mirrors = { "http://mirror1.example/setup.exe", "http://mirror2.example/setup.exe" };

        private readonly TestServer server = new TestServer();
        private readonly TestIntegration app = new TestIntegration();
        /// <summary>
        /// The client info is built for version 1.2.3, which the regex rules and URLs below rely
        /// on.
        /// </summary>
        private readonly Dictionary<string, string> clientInfo = LatestAppInstaller.MetadataFileUrl.GetClientInfoDict(new Version(1, 2, 3));

        public void Dispose() => this.server.Dispose();

        /// <summary>
        /// Builds metadata JSON for a version, with a fixed date, MD5 and two mirrors.
        /// </summary>
        private static JObject Metadata(string version) => new LatestAppInstaller(Version.Parse(version), ReleaseDate, "0123abcd", Mirrors).ToJson();

        private void Serve(string name, JObject json) => this.server.Add(name, Encoding.UTF8.GetBytes(json.ToString()));

        private LatestAppInstaller Check() => LatestAppInstaller.DownloadLatestInfo(
            LatestAppInstaller.MetadataFileUrl.GetDynaTree(this.clientInfo),
            this.server.Url + "update.json?channel=stable",
            this.clientInfo,
            this.app);

        [Fact]
        public void PlainUpdateJsonGivesItsValues()
        {
            this.Serve("update.json", Metadata("2.0"));

            var latest = this.Check();

            Assert.Equal(new Version(2, 0), latest.Version);
            Assert.Equal(ReleaseDate, latest.ReleaseDate);
            Assert.Equal("0123abcd", latest.MD5);
            Assert.Equal(Mirrors, latest.Mirrors);
            // A plain file must log no errors.
            Assert.Empty(this.app.Errors);
        }

        [Fact]
        public void RegexMatchLeadsToTheFirstMatchingRuleAndSkipsABrokenOne()
        {
            var root = Metadata("2.0");
            // The first rule has the invalid regex "(". The second needs a "nokey" entry that the
            // client info lacks, so it cannot match. The third matches version 1.2.3.
            root["regex_match"] = JArray.Parse(@"[
                { ""match"": { ""version"": ""("" }, ""url"": ""broken.json"" },
                { ""match"": { ""version"": ""^1\\.2\\."", ""nokey"": "".*"" }, ""url"": ""nokey.json"" },
                { ""match"": { ""version"": ""^1\\.2\\."" }, ""url"": ""beta.json"" } ]");
            this.Serve("update.json", root);
            this.Serve("beta.json", Metadata("2.1"));

            var latest = this.Check();

            Assert.Equal(new Version(2, 1), latest.Version);
            // Only the broken rule gives a warning; the rule that simply does not match is silent.
            Assert.Single(this.app.Warnings);
            // The redirect request must carry the client info in its query, including
            // version=1.2.3.
            Assert.Contains(this.server.Requests, r => r.StartsWith("/beta.json?") && r.Contains("&version=1.2.3&"));
        }

        [Fact]
        public void DeviceSpecificEntryForThisMachineLeadsToItsJson()
        {
            var root = Metadata("2.0");
            root["device_specific"] = new JObject(
                new JProperty("another-device", "other.json"),
                new JProperty(ZennorioUtils.TryGetSystemUUID().ToUpperInvariant(), "device.json"));
            this.Serve("update.json", root);
            this.Serve("device.json", Metadata("3.0"));

            var latest = this.Check();

            Assert.Equal(new Version(3, 0), latest.Version);
            // The device file is requested with the original query kept, as ReplaceUrlFileName
            // does.
            Assert.Contains("/device.json?channel=stable", this.server.Requests);
        }

        [Fact]
        public async Task ChecksAtTheSameTimeEachGetTheirOwnJson()
        {
            this.Serve("a.json", Metadata("2.0"));
            this.Serve("b.json", Metadata("3.0"));
            // One check alone first (the first one in a run is slow), then two at once, answered 300 ms apart.
            Assert.Equal(new Version(2, 0), LatestAppInstaller.DownloadLatestInfo(this.server.Url + "a.json", this.clientInfo, this.app)?.Version);
            // TestServer handles one request at a time and waits Delay before each, so the two
            // concurrent checks are answered about 300 ms apart.
            this.server.Delay = TimeSpan.FromMilliseconds(300);

            // LongRunning gives the task its own thread, so it starts without waiting for the
            // thread pool.
            var b = Task.Factory.StartNew(() => LatestAppInstaller.DownloadLatestInfo(this.server.Url + "b.json", this.clientInfo, this.app), TaskCreationOptions.LongRunning);
            var a = LatestAppInstaller.DownloadLatestInfo(this.server.Url + "a.json", this.clientInfo, this.app);

            // Each caller must get its own version, not the other check's reply.
            Assert.Equal(new Version(2, 0), a?.Version);
            Assert.Equal(new Version(3, 0), (await b)?.Version);
        }

        [Fact]
        public void AnAddressThatAnswersNothingGivesNullAndOneError()
        {
            var url = $"http://127.0.0.1:{TestServer.FreePort()}/update.json";

            // A refused connection gives null and logs exactly one error.
            Assert.Null(LatestAppInstaller.DownloadLatestInfo(url, this.clientInfo, this.app));
            Assert.Single(this.app.Errors);
        }

        [Fact]
        public void SavedMetadataLoadsBack()
        {
            var installer = this.server.Add("setup.exe", Encoding.ASCII.GetBytes("abc"));
            var md5 = LatestAppInstaller.CalculateMD5(Path.Combine(this.server.Folder, "setup.exe"));
            // This is the standard MD5 of "abc", in lowercase hex.
            Assert.Equal("900150983cd24fb0d6963f7d28e17f72", md5);

            // This metadata also lists 2.1 as a version from which a downgrade is offered.
            var saved = new LatestAppInstaller(new Version(2, 0, 1), ReleaseDate, md5, new[] { installer }, new[] { new Version(2, 1) });
            var path = Path.Combine(this.server.Folder, "update.json");
            saved.SaveTo(path);

            // ToString is compared as a proxy for all saved values.
            Assert.Equal(saved.ToString(), LatestAppInstaller.LoadFromFile(path).ToString());

            var json = JObject.Parse(File.ReadAllText(path));
            json["regex_match"] = JArray.Parse(@"[ { ""match"": { ""version"": ""^1\\."" }, ""url"": ""beta.json"" } ]");
            File.WriteAllText(path, json.ToString());
            // With the default URL given, the rule's relative "beta.json" is resolved against that
            // URL's folder and gets the client info query, starting with is64os.
            var loaded = LatestAppInstaller.LoadFromFile(path, "https://files.vendor.example/dynatree/update.json", this.clientInfo, this.app, out var regexMatchUrl);

            Assert.Equal(saved.ToString(), loaded.ToString());
            Assert.StartsWith("https://files.vendor.example/dynatree/beta.json?is64os=", regexMatchUrl);
        }

        [Fact]
        public void DateWithoutOffsetAndFourPartVersionAreRefused()
        {
            var root = Metadata("2.0");
            root["releaseDate"] = "2026-12-01T10:00:00";

            // A date without an offset makes Parse throw ArgumentException, and so does a
            // four-part version in the constructor.
            Assert.Throws<ArgumentException>(() => LatestAppInstaller.Parse(root.ToString()));
            Assert.Throws<ArgumentException>(() => new LatestAppInstaller(new Version(2, 0, 0, 1), ReleaseDate, "0123abcd", Mirrors));
        }

        [Fact]
        public void OfferDowngradeOnlyForListedVersions()
        {
            // The metadata passes through ToJson and Parse, so the downgrade list has to survive
            // the round trip.
            var latest = LatestAppInstaller.Parse(new LatestAppInstaller(new Version(2, 0), ReleaseDate, "0123abcd", Mirrors, new[] { new Version(2, 1) }).ToJson());

            Assert.True(latest.OfferDowngrade(new Version(2, 1)));
            Assert.False(latest.OfferDowngrade(new Version(2, 2)));
            // Metadata without a downgrade list offers none.
            Assert.False(LatestAppInstaller.Parse(Metadata("2.0")).OfferDowngrade(new Version(2, 1)));
        }

        [Fact]
        public void DynaTreeAddressCarriesTheEncodedClientInfo()
        {
            // The default URL's query carries is64os first, then uid, version and the URL-encoded
            // OS string.
            var url = LatestAppInstaller.MetadataFileUrl.GetDynaTree(this.clientInfo);

            Assert.StartsWith("https://files.vendor.example/dynatree/update.json?is64os=", url);
            Assert.Contains($"&uid={ZennorioUtils.TryGetSystemUUID()}&version=1.2.3&", url);
            Assert.Contains($"&os={WebUtility.UrlEncode(Environment.OSVersion.VersionString)}&", url);
        }
    }
}
