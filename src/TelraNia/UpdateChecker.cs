using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Licensing;

namespace TelraNia
{
    /// <summary>What the server's version.json says about the latest release.</summary>
    public sealed class UpdateInfo
    {
        public string Version { get; set; } = "";
        /// <summary>Download page as given by the server (shown only when it is http/https).</summary>
        public string Url { get; set; } = "";
        public string Sha256 { get; set; } = "";
        public string Notes { get; set; } = "";
    }

    /// <summary>
    /// The update check: reads a static version.json over http/https, e.g.
    /// <c>{"version": "1.0.5", "url": "https://…", "sha256": "…", "notes": "…"}</c>.
    /// This is the program's only network access; nothing is sent but the request itself.
    /// </summary>
    public static class UpdateChecker
    {
        private const int TimeoutSeconds = 10;

        private static readonly HttpClient Http = CreateClient();

        private static HttpClient CreateClient()
        {
            var c = new HttpClient { Timeout = TimeSpan.FromSeconds(TimeoutSeconds) };
            c.DefaultRequestHeaders.UserAgent.ParseAdd("TelraNia/" + AppVersion.Text);
            return c;
        }

        /// <summary>An absolute http or https address with a host.</summary>
        public static bool IsHttpUrl(string url)
        {
            Uri u;
            if (string.IsNullOrWhiteSpace(url) || !Uri.TryCreate(url.Trim(), UriKind.Absolute, out u)) return false;
            return (u.Scheme == Uri.UriSchemeHttp || u.Scheme == Uri.UriSchemeHttps) && !string.IsNullOrEmpty(u.Host);
        }

        /// <summary>The address (as it will be fetched) goes over unencrypted http.</summary>
        public static bool IsPlainHttp(string url)
        {
            return NormalizeUrl(url).StartsWith("http://", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The address that will be fetched: trimmed, https:// added when no scheme was typed.
        /// Empty when it is not a usable http/https address.
        /// </summary>
        public static string NormalizeUrl(string url)
        {
            string s = (url ?? "").Trim();
            if (s.Length == 0) return "";
            if (s.IndexOf("://", StringComparison.Ordinal) < 0) s = "https://" + s;
            return IsHttpUrl(s) ? new Uri(s).AbsoluteUri : "";
        }

        /// <summary>
        /// Fetches and reads version.json in the background. The callback gets the result or an
        /// error text (never both) and runs on the caller's synchronization context, which on the
        /// WPF UI thread is the UI thread.
        /// </summary>
        public static void CheckAsync(string url, Action<UpdateInfo, string> callback)
        {
            SynchronizationContext ctx = SynchronizationContext.Current;
            Task.Run(() => FetchAsync(url)).ContinueWith(t =>
            {
                UpdateInfo info = null;
                string err;
                if (t.IsFaulted) err = Describe(t.Exception.GetBaseException());
                else { info = t.Result.Item1; err = t.Result.Item2; }
                if (callback == null) return;
                if (ctx != null) ctx.Post(_ => callback(info, err), null);
                else callback(info, err);
            }, TaskScheduler.Default);
        }

        /// <summary>Fetches and reads version.json: (info, null) or (null, error text).</summary>
        internal static async Task<Tuple<UpdateInfo, string>> FetchAsync(string url)
        {
            string target = NormalizeUrl(url);
            if (target.Length == 0) return Tuple.Create((UpdateInfo)null, "服务器地址不是有效的 http/https 地址");
            try
            {
                using (var resp = await Http.GetAsync(target).ConfigureAwait(false))
                {
                    if (!resp.IsSuccessStatusCode)
                        return Tuple.Create((UpdateInfo)null, "服务器回答 " + (int)resp.StatusCode + " " + SanitizeLine(resp.ReasonPhrase));
                    byte[] body = await resp.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                    string err;
                    var info = Parse(Encoding.UTF8.GetString(body), out err);
                    return Tuple.Create(info, err);
                }
            }
            catch (Exception ex)
            {
                return Tuple.Create((UpdateInfo)null, Describe(ex));
            }
        }

        /// <summary>Reads a version.json text. Null (with err) when it has no usable version.</summary>
        internal static UpdateInfo Parse(string json, out string err)
        {
            err = null;
            try
            {
                var root = JsonCodec.AsObject(JsonCodec.Parse(json), "version.json");
                var info = new UpdateInfo
                {
                    Version = JsonCodec.AsText(JsonCodec.GetValue(root, "version"), "version", "").Trim(),
                    Url = JsonCodec.AsText(JsonCodec.GetValue(root, "url"), "url", "").Trim(),
                    Sha256 = JsonCodec.AsText(JsonCodec.GetValue(root, "sha256"), "sha256", "").Trim(),
                    Notes = JsonCodec.AsText(JsonCodec.GetValue(root, "notes"), "notes", ""),
                };
                Version unused;
                if (!AppVersion.TryParse(info.Version, out unused))
                {
                    err = "版本文件里没有可用的版本号（version）";
                    return null;
                }
                return info;
            }
            catch (JsonCodec.FormatErr ex)
            {
                err = "版本文件读不懂：" + ex.Message;
                return null;
            }
        }

        /// <summary>One line for the result banner; the caller translates it.</summary>
        public static string DescribeStatus(UpdateInfo info, bool newer)
        {
            if (info == null) return "";
            string v = SanitizeLine(info.Version);
            string remote = v.StartsWith("v", StringComparison.OrdinalIgnoreCase) ? v : "v" + v;
            return newer
                ? "发现新版本 " + remote + "（当前 " + AppVersion.Display + "）"
                : "已是最新版本（当前 " + AppVersion.Display + "，服务器上是 " + remote + "）";
        }

        /// <summary>The server's release notes, line by line made safe to show.</summary>
        public static string NotesForUi(UpdateInfo info)
        {
            if (info == null || string.IsNullOrEmpty(info.Notes)) return "";
            var lines = new List<string>();
            foreach (string line in info.Notes.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n'))
                lines.Add(SanitizeLine(line));
            return string.Join("\n", lines).Trim('\n');
        }

        /// <summary>
        /// Text from the server as one display line: control and direction-override characters
        /// are dropped (tabs become spaces) and surrounding spaces trimmed.
        /// </summary>
        public static string SanitizeLine(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            var sb = new StringBuilder(s.Length);
            foreach (char c in s)
            {
                if (c == '\t') { sb.Append(' '); continue; }
                if (char.IsControl(c)) continue;
                if ((c >= '\u202A' && c <= '\u202E') || (c >= '\u2066' && c <= '\u2069') || c == '\u200E' || c == '\u200F') continue;
                sb.Append(c);
            }
            return sb.ToString().Trim();
        }

        private static string Describe(Exception ex)
        {
            if (ex is TaskCanceledException || ex is OperationCanceledException) return "连接超时";
            var inner = ex.InnerException;
            return SanitizeLine(inner != null && !(ex is JsonCodec.FormatErr) ? ex.Message + "（" + inner.Message + "）" : ex.Message);
        }
    }
}
