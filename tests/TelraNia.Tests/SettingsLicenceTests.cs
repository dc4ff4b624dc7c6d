/*
 * Covers the settings file, the JSON codec, the licence gate, the update check and a few shared
 * helpers. Each test works in its own temporary folder, installed as AppSettings.DirOverride. The
 * update tests run a one-shot HTTP server on the loopback interface, store its address in the
 * settings and read it back for UpdateChecker, then wait for the callback. The licence tests feed
 * a made-up code through activation and check that every gate member still refuses.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Licensing;
using Xunit;

namespace TelraNia.Tests
{
    /// <summary>Settings store, JSON codec and licence gate. AppSettings points at a temporary folder.</summary>
    [Collection("AppSettings")]
    public class SettingsLicenceTests : IDisposable
    {
        private readonly string _dir;

        public SettingsLicenceTests()
        {
            // A GUID per instance keeps each test's settings file separate.
            _dir = Path.Combine(Path.GetTempPath(), "telrania-p4-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(_dir);
            AppSettings.DirOverride = _dir;
        }

        public void Dispose()
        {
            AppSettings.DirOverride = null;
            try { Directory.Delete(_dir, true); } catch { }
        }

        // ----- settings -----

        [Fact]
        public void SettingIsWrittenAndReadBack()
        {
            string err;
            // Mutate writes the settings file and returns false with an error text on failure; the
            // watermark value holds quotes and a newline to exercise escaping and flattening.
            Assert.True(AppSettings.Mutate(s => { s["ui_language"] = "en"; s["wm_text"] = "草稿 \"A\"\nB"; }, out err), err);
            Assert.True(File.Exists(Path.Combine(_dir, "app_settings.json")));
            var map = AppSettings.Load();
            // The key is given in capitals and still finds ui_language, so Get matches keys
            // regardless of case.
            Assert.Equal("en", AppSettings.Get(map, "UI_LANGUAGE", null));
            // Line breaks are flattened on write; quotes survive the JSON escape.
            Assert.Equal("草稿 \"A\" B", AppSettings.Get(map, "wm_text", null));
        }

        [Fact]
        public void BrokenSettingsFileIsMovedAsideAndReadAsEmpty()
        {
            // Two commas in a row make the document invalid.
            File.WriteAllText(Path.Combine(_dir, "app_settings.json"), "{\"a\": \"1\",, }");
            bool committed;
            // Reading a broken file still reports committed, returns an empty map and moves the
            // file aside under a .bad- name.
            var map = AppSettings.ReadAll(out committed);
            Assert.True(committed);
            Assert.Empty(map);
            Assert.Single(Directory.GetFiles(_dir, "app_settings.json.bad-*"));
        }

        // ----- JSON -----

        [Fact]
        public void JsonRoundTripKeepsValuesAndTypes()
        {
            string src = "{\"s\":\"a\\\"b\\\\c\\n\\u4e2d\\t\", \"n\": -12.5e1, \"i\": 3, \"t\": true, \"f\": false, \"z\": null,"
                       + " \"arr\": [1, [], {}, \"x\"], \"o\": {\"k\": [0.25]}}";
            var root = JsonCodec.AsObject(JsonCodec.Parse(src), "root");
            Assert.Equal("a\"b\\c\n中\t", JsonCodec.AsText(JsonCodec.GetValue(root, "s"), "s", null));
            Assert.Equal(-125d, JsonCodec.AsNumber(JsonCodec.GetValue(root, "n"), "n", 0));
            Assert.Equal(3, JsonCodec.AsInt(JsonCodec.GetValue(root, "i"), "i", 0));
            // A key whose value is null still counts as present, and its value reads as null.
            Assert.True(JsonCodec.HasKey(root, "z"));
            Assert.Null(JsonCodec.GetValue(root, "z"));
            Assert.IsType<List<object>>(JsonCodec.AsArray(JsonCodec.GetValue(root, "arr"), "arr")[1]);

            // Indented and compact output must both parse back to the same compact text, so
            // indentation adds only whitespace.
            foreach (bool indented in new[] { true, false })
            {
                string text = JsonCodec.SerializeFormatted(root, indented);
                Assert.Equal(JsonCodec.SerializeFormatted(root, false),
                             JsonCodec.SerializeFormatted(JsonCodec.Parse(text), false));
            }
            // Integers written from int stay integers; order of keys is kept.
            Assert.Equal("{\"b\":2,\"a\":[1.5,\"x\"]}",
                JsonCodec.SerializeFormatted(new Dictionary<string, object> { { "b", 2 }, { "a", new List<object> { 1.5, "x" } } }, false));
        }

        /// <summary>
        /// Each case breaks one rule: empty input, a trailing comma, a missing comma, a missing
        /// colon, single quotes, an unterminated string, a leading zero, no digit after the point,
        /// a truncated literal, trailing text and an unknown escape.
        /// </summary>
        [Theory]
        [InlineData("")]
        [InlineData("{\"a\":1,}")]
        [InlineData("[1 2]")]
        [InlineData("{\"a\" 1}")]
        [InlineData("{'a':1}")]
        [InlineData("\"open")]
        [InlineData("012")]
        [InlineData("1.")]
        [InlineData("tru")]
        [InlineData("{} x")]
        [InlineData("\"a\\qb\"")]
        public void MalformedDocumentThrowsFormatErr(string text)
        {
            Assert.Throws<JsonCodec.FormatErr>(() => JsonCodec.Parse(text));
        }

        [Fact]
        public void TypedAccessGivesDefaultForMissingAndFormatErrForWrongType()
        {
            var o = JsonCodec.AsObject(JsonCodec.Parse("{\"n\": 2.5, \"s\": \"x\"}"), "o");
            Assert.Equal(7, JsonCodec.AsInt(JsonCodec.GetValue(o, "missing"), "missing", 7));
            Assert.Equal("d", JsonCodec.AsText(null, "t", "d"));
            // A fractional number is not truncated to an int; reading it as one is a format error.
            Assert.Throws<JsonCodec.FormatErr>(() => JsonCodec.AsInt(JsonCodec.GetValue(o, "n"), "n", 0));
            Assert.Throws<JsonCodec.FormatErr>(() => JsonCodec.AsNumber(JsonCodec.GetValue(o, "s"), "s", 0));
            Assert.Throws<JsonCodec.FormatErr>(() => JsonCodec.AsBool(JsonCodec.GetValue(o, "s"), "s", false));
            // AsArray takes no default, so a missing list is an error rather than an empty list.
            Assert.Throws<JsonCodec.FormatErr>(() => JsonCodec.AsArray(JsonCodec.GetValue(o, "missing"), "list"));
            Assert.Throws<JsonCodec.FormatErr>(() => JsonCodec.AsObject("x", "root"));
        }

        // ----- licence -----

        private static void AssertEveryGateRefuses()
        {
            Assert.Null(FeatureGate.Current);
            Assert.Equal(0, FeatureGate.FeatureBits);
            Assert.Null(FeatureGate.SignerName);
            // bit runs 1, 2, 4 and so on up to 1024, eleven single-bit values, and every gate
            // member must refuse each one.
            for (int bit = 1; bit <= 1024; bit <<= 1)
            {
                Assert.False(FeatureGate.B(bit));
                Assert.False(FeatureGate.Has(bit));
                Assert.False(FeatureGate.Is(bit));
                Assert.False(FeatureGate.IsEnabled(bit));
                Assert.False(FeatureGate.HasFeature(bit));
                Assert.False(FeatureGate.CheckSilent(bit));
                Assert.False(FeatureGate.IsLicensed(bit));
                Assert.False(FeatureGate.a(bit));
                Assert.False(FeatureGate.EnsurePaid(bit));
                Assert.False(FeatureGate.Authorize(bit));
                Assert.False(FeatureGate.AssertAcquisitionForExport(bit));
            }
        }

        [Fact]
        public void WithoutActivationEveryGateRefuses()
        {
            AssertEveryGateRefuses();
        }

        [Fact]
        public void MadeUpCodeIsRefusedAndOpensNothing()
        {
            const string code = "TN1-ALICE-EXAMPLE-FFFF-FFFF-0000-2047";
            string err;
            Assert.True(AppSettings.Mutate(s => s[AppSettings.KeyLicenseCode] = code, out err), err);
            string reason;
            // Activation returns null and a non-empty reason for a code it does not accept;
            // whitespace alone is refused as well.
            Assert.Null(FeatureGate.TryActivate(code, out reason));
            Assert.False(string.IsNullOrEmpty(reason));
            Assert.Null(FeatureGate.TryActivate("   ", out reason));
            AssertEveryGateRefuses();
            // The masked form keeps the tail of the code and drops its middle part.
            string masked = FeatureGate.MaskCode(code);
            Assert.EndsWith("0-2047", masked);
            Assert.DoesNotContain("ALICE", masked);
            // Normalising removes spaces and line breaks: " AB-\r\n CD " becomes AB-CD.
            Assert.Equal("AB-CD", FeatureGate.NormalizeCode(" AB-\r\n CD "));
        }

        // ----- update check -----

        /// <summary>Serves <paramref name="body"/> as the answer to one HTTP request on 127.0.0.1; returns the address.</summary>
        private static string ServeOnce(string body, out Task served)
        {
            // Port 0 lets the system choose a free port, which is read back from LocalEndpoint.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            // Accepts exactly one connection; the finally block then stops the listener.
            served = Task.Run(() =>
            {
                try
                {
                    using (var client = listener.AcceptTcpClient())
                    using (var stream = client.GetStream())
                    {
                        var reader = new StreamReader(stream, Encoding.ASCII);
                        string line;
                        // Reads request lines up to the blank line that ends the headers, without
                        // examining the request.
                        while (!string.IsNullOrEmpty(line = reader.ReadLine())) { }
                        byte[] payload = Encoding.UTF8.GetBytes(body);
                        // Content-Length must be the UTF-8 byte count, which differs from the
                        // character count when the notes hold Chinese text.
                        byte[] head = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Type: application/json\r\nContent-Length: "
                            + payload.Length + "\r\nConnection: close\r\n\r\n");
                        stream.Write(head, 0, head.Length);
                        stream.Write(payload, 0, payload.Length);
                    }
                }
                finally { listener.Stop(); }
            });
            return "http://127.0.0.1:" + port + "/version.json";
        }

        private static UpdateInfo CheckViaSetting(string body, out string error)
        {
            Task served;
            string url = ServeOnce(body, out served);
            string err;
            // The URL is stored and then reloaded through AppSettings, so the check also covers
            // the settings round trip.
            Assert.True(AppSettings.Mutate(s => s[AppSettings.KeyUpdateUrl] = url, out err), err);
            UpdateInfo got = null;
            string gotErr = null;
            using (var done = new ManualResetEventSlim())
            {
                UpdateChecker.CheckAsync(AppSettings.Get(AppSettings.Load(), AppSettings.KeyUpdateUrl, null),
                    (info, e) => { got = info; gotErr = e; done.Set(); });
                // The callback may run on another thread; the event blocks the test until it fires
                // and fails the test after 20 seconds.
                Assert.True(done.Wait(TimeSpan.FromSeconds(20)), "no callback");
            }
            served.Wait(TimeSpan.FromSeconds(5));
            error = gotErr;
            return got;
        }

        [Fact]
        public void UpdateCheckReportsNewerAndOlderVersion()
        {
            string err;
            // The notes hold a U+202E right-to-left override between the two lines.
            var newer = CheckViaSetting("{\"version\": \"v99.0.1\", \"url\": \"https://example.invalid/dl\", \"sha256\": \"ab\", \"notes\": \"修复\\n\\u202e新增\"}", out err);
            Assert.Null(err);
            Assert.True(AppVersion.IsNewer(newer.Version));
            Assert.Contains("发现新版本 v99.0.1", UpdateChecker.DescribeStatus(newer, true));
            Assert.Equal("https://example.invalid/dl", newer.Url);
            // NotesForUi strips that control character and keeps the newline.
            Assert.Equal("修复\n新增", UpdateChecker.NotesForUi(newer));

            var older = CheckViaSetting("{\"version\": \"0.9\"}", out err);
            Assert.Null(err);
            Assert.False(AppVersion.IsNewer(older.Version));
            Assert.StartsWith("已是最新版本", UpdateChecker.DescribeStatus(older, false));
        }

        [Fact]
        public void UpdateCheckWithoutUsableVersionReportsAnError()
        {
            string err;
            // A version string with no digits gives a null result and an error, and so does a body
            // that is not JSON.
            Assert.Null(CheckViaSetting("{\"version\": \"soon\"}", out err));
            Assert.False(string.IsNullOrEmpty(err));
            Assert.Null(CheckViaSetting("<html>", out err));
            Assert.False(string.IsNullOrEmpty(err));
            // A non-HTTP scheme normalises to an empty string, and text with no scheme is not
            // treated as plain HTTP.
            Assert.Equal("", UpdateChecker.NormalizeUrl("ftp://127.0.0.1/v.json"));
            Assert.True(UpdateChecker.IsPlainHttp("http://127.0.0.1/v.json"));
            Assert.False(UpdateChecker.IsPlainHttp("127.0.0.1/v.json"));
        }

        // ----- small shared helpers -----

        [Fact]
        public void BrandingBackupIsRestoredAndANewFileIsRemovedOnRollback()
        {
            string logo = BrandingFiles.GetBrandingPath("report_logo.png");
            Assert.StartsWith(Path.Combine(_dir, "branding"), logo);
            string backup;
            // No file yet: nothing to back up, and a rollback removes what the apply wrote.
            Assert.True(BrandingFiles.TryBackupFile(logo, out backup));
            Assert.Null(backup);
            Directory.CreateDirectory(Path.GetDirectoryName(logo));
            File.WriteAllText(logo, "new");
            BrandingFiles.RestoreFile(logo, backup);
            Assert.False(File.Exists(logo));
            // An existing file comes back as it was.
            File.WriteAllText(logo, "old");
            Assert.True(BrandingFiles.TryBackupFile(logo, out backup));
            File.WriteAllText(logo, "new");
            BrandingFiles.RestoreFile(logo, backup);
            Assert.Equal("old", File.ReadAllText(logo));
        }

        [Fact]
        public void NumberTextReadsInvariantFiniteNumbersOnly()
        {
            double v;
            // Surrounding spaces are trimmed and exponents are accepted: -1.25e2 gives -125.
            Assert.True(Licensing.NumberText.TryParseFinite(" -1.25e2 ", out v));
            Assert.Equal(-125, v);
            // Refused: empty text, a comma decimal, NaN and Infinity, 1e999 because it overflows
            // to infinity, and trailing units.
            foreach (string bad in new[] { "", "1,5", "NaN", "Infinity", "1e999", "12px" })
                Assert.False(Licensing.NumberText.TryParseFinite(bad, out v), bad);
            // Formatting uses the invariant culture, so the separator is a point whatever the
            // machine's culture.
            Assert.Equal("0.5", Licensing.NumberText.FormatInvariant(0.5, "0.##"));
        }
    }
}
