/*
 * Fetches a JSON release manifest from a fixed HTTPS host and validates it into a
 * NativeUpdateRelease. When that release is newer than the running build and fits the host number,
 * it downloads the zip package, checks it, and stores it under local app data. Check calls Read
 * and then Validate; Download calls Read and then VerifyArchive, and must be given a release that
 * Validate produced, because the size, hash and version it carries drive the archive checks. All
 * requests share one HttpClient, which does not follow redirects.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace ValsalinC4D {
    /// <summary>
    /// Release description built only by Validate; MinHost and MaxHost are an inclusive range of
    /// host numbers taken from the manifest's minC4D and maxC4D.
    /// </summary>
    internal sealed class NativeUpdateRelease {
        internal string Version;
        internal string Url;
        internal string Sha256;
        internal long Size;
        internal int MinHost;
        internal int MaxHost;
    }

    internal static class NativeUpdates {
        internal const string CurrentVersion = "0.1.35";
        internal const string ManifestUrl = "https://updates.example/downloads/c4d/online-test.json";
        /// <summary>
        /// 64 MiB cap on a package download; the manifest itself is read with a separate 32 KiB cap
        /// in Check.
        /// </summary>
        internal const long MaxBytes = 64L * 1024L * 1024L;
        static readonly HttpClient client;

        static NativeUpdates() {
            // Redirects are off, so a 3xx reply reaches EnsureSuccessStatusCode in Read and throws
            // instead of leading away from the checked URL.
            client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(30) };
            // This sets TLS 1.2 for the whole process, not just this client.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        }

        /// <summary>
        /// Accepts only an absolute https URL on the default port of the fixed host, with no user
        /// info, query or fragment, naming a single .zip or .json file directly under
        /// /downloads/c4d/. The raw string is also searched for "%" and "/../" because Uri
        /// unescapes and collapses dot segments before AbsolutePath is matched.
        /// </summary>
        internal static bool OfficialUrl(string value) {
            Uri uri;
            return Uri.TryCreate(value, UriKind.Absolute, out uri) && uri.Scheme == "https" &&
                uri.Host == "updates.example" && uri.IsDefaultPort && String.IsNullOrEmpty(uri.UserInfo) &&
                String.IsNullOrEmpty(uri.Query) && String.IsNullOrEmpty(uri.Fragment) &&
                Regex.IsMatch(uri.AbsolutePath, @"^/downloads/c4d/[A-Za-z0-9._-]+\.(zip|json)$") &&
                value.IndexOf("%", StringComparison.Ordinal) < 0 && value.IndexOf("/../", StringComparison.Ordinal) < 0;
        }

        internal static NativeUpdateRelease Validate(string json) {
            Dictionary<string, object> root = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(json);
            if (root == null || !root.ContainsKey("product") || Convert.ToString(root["product"]) != "valsalin-c4d" ||
                Convert.ToString(root["platform"]) != "windows-x64" || Convert.ToString(root["channel"]) != "online-test")
                throw new InvalidDataException("更新资料产品或渠道不匹配");
            NativeUpdateRelease r = new NativeUpdateRelease {
                Version = Convert.ToString(root["version"]), Url = Convert.ToString(root["url"]),
                Sha256 = Convert.ToString(root["sha256"])
            };
            // JavaScriptSerializer yields int or long for whole numbers and decimal otherwise, so
            // a fractional or quoted size or host bound fails here; && binds before ||.
            if (!(root["size"] is int) && !(root["size"] is long) || !(root["minC4D"] is int) || !(root["maxC4D"] is int))
                throw new InvalidDataException("更新大小或兼容范围无效");
            r.Size = Convert.ToInt64(root["size"]); r.MinHost = Convert.ToInt32(root["minC4D"]); r.MaxHost = Convert.ToInt32(root["maxC4D"]);
            // Version must be three dot-separated groups of 1 to 4 digits, e.g. 1.2.3, which new
            // Version in Check then parses; the hash must be 64 lowercase hex characters to
            // compare equal with the output of Hash.
            if (!Regex.IsMatch(r.Version ?? "", @"^\d{1,4}\.\d{1,4}\.\d{1,4}$") || !OfficialUrl(r.Url) ||
                !r.Url.EndsWith(".zip", StringComparison.Ordinal) || !Regex.IsMatch(r.Sha256 ?? "", "^[a-f0-9]{64}$") ||
                r.Size <= 0 || r.Size > MaxBytes || r.MinHost <= 0 || r.MaxHost < r.MinHost)
                throw new InvalidDataException("更新包资料无效");
            return r;
        }
        internal static bool Compatible(NativeUpdateRelease r, int host) { return host >= r.MinHost && host <= r.MaxHost; }
        /// <summary>
        /// Lowercase hex with the dashes removed, the same form the manifest must use.
        /// </summary>
        static string Hash(byte[] bytes) { using (SHA256 sha = SHA256.Create()) { return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant(); } }

        static async Task<byte[]> Read(string url, long limit) {
            if (!OfficialUrl(url)) throw new InvalidDataException("更新地址不属于官网");
            // This 60-second token covers both sending the request and reading the body.
            using (CancellationTokenSource timeout = new CancellationTokenSource(TimeSpan.FromSeconds(60)))
            using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, url)) {
                request.Headers.TryAddWithoutValidation("Cache-Control", "no-cache");
                using (HttpResponseMessage response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, timeout.Token).ConfigureAwait(false)) {
                    response.EnsureSuccessStatusCode();
                    long? length = response.Content.Headers.ContentLength;
                    // Content-Length may be absent, in which case this comparison with null is
                    // false and only the per-chunk check in the loop enforces the limit.
                    if (length > limit) throw new InvalidDataException("更新文件过大");
                    using (Stream stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                    using (MemoryStream memory = new MemoryStream()) {
                        byte[] buffer = new byte[16384];
                        int read;
                        while ((read = await stream.ReadAsync(buffer, 0, buffer.Length, timeout.Token).ConfigureAwait(false)) > 0) {
                            if (memory.Length + read > limit) throw new InvalidDataException("更新文件过大");
                            memory.Write(buffer, 0, read);
                        }
                        return memory.ToArray();
                    }
                }
            }
        }

        /// <summary>
        /// Returns null for a nonpositive host, a release outside the host range, or a version not
        /// newer than CurrentVersion. Versions compare numerically: 0.1.100 beats 0.1.35, though it
        /// would sort lower as text.
        /// </summary>
        internal static async Task<NativeUpdateRelease> Check(int host) {
            if (host <= 0) return null;
            byte[] bytes = await Read(ManifestUrl, 32 * 1024).ConfigureAwait(false);
            NativeUpdateRelease release = Validate(Encoding.UTF8.GetString(bytes));
            return Compatible(release, host) && new Version(release.Version) > new Version(CurrentVersion) ? release : null;
        }

        internal static void VerifyArchive(byte[] bytes, NativeUpdateRelease r) {
            // Length and hash are checked before the zip is parsed, so only the exact bytes the
            // manifest described are ever opened.
            if (bytes.LongLength != r.Size || Hash(bytes) != r.Sha256) throw new InvalidDataException("更新包校验失败");
            using (MemoryStream stream = new MemoryStream(bytes))
            using (ZipArchive zip = new ZipArchive(stream, ZipArchiveMode.Read)) {
                // Case-insensitive, so two entries that differ only by case count as duplicates,
                // as they would collide as Windows file names.
                HashSet<string> names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                long total = 0;
                if (zip.Entries.Count > 2000) throw new InvalidDataException("安装包条目过多");
                foreach (ZipArchiveEntry entry in zip.Entries) {
                    string name = entry.FullName;
                    if (name.StartsWith("/") || name.IndexOf('\\') >= 0 || name.IndexOf(':') >= 0 || !names.Add(name) || name.Contains("//"))
                        throw new InvalidDataException("安装包路径无效");
                    // TrimEnd drops the trailing slash of directory entries. Each segment is then
                    // refused if it is empty, a dot segment, ends in a space or dot, or is a
                    // reserved device name such as NUL or com1.txt.
                    foreach (string part in name.TrimEnd('/').Split('/'))
                        if (part == "." || part == ".." || part.Length == 0 || part != part.TrimEnd(' ', '.') ||
                            Regex.IsMatch(part, @"^(CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])(\..*)?$", RegexOptions.IgnoreCase)) throw new InvalidDataException("安装包路径无效");
                    // The high 16 bits hold Unix mode bits; 0xA000 under the 0xF000 type mask
                    // marks a symbolic link.
                    if (((entry.ExternalAttributes >> 16) & 0xF000) == 0xA000) throw new InvalidDataException("安装包包含链接");
                    if (!name.StartsWith("valsalin_c4d/", StringComparison.Ordinal) && name != "INSTALL.txt" && name != "SHA256SUMS.txt")
                        throw new InvalidDataException("安装包内容无效");
                    // Sums the declared uncompressed sizes; a total over 256 MiB is refused.
                    total += entry.Length;
                    if (total > 256L * 1024L * 1024L) throw new InvalidDataException("安装包展开过大");
                }
                // The host executable's name embeds the release version, so a package built for
                // another version fails here.
                foreach (string required in new[] { "valsalin_c4d/valsalin_c4d.pyp", "valsalin_c4d/plugin_ids.py",
                    "valsalin_c4d/native/C4DCanvasHostHotReload-" + r.Version + ".exe" })
                    if (!names.Contains(required)) throw new InvalidDataException("安装包缺少必要组件");
                ZipArchiveEntry plugin = zip.GetEntry("valsalin_c4d/valsalin_c4d.pyp");
                // The plugin file must assign PLUGIN_VERSION the same version in quotes, e.g.
                // PLUGIN_VERSION = "1.2.3".
                using (StreamReader text = new StreamReader(plugin.Open(), Encoding.UTF8))
                    if (!Regex.IsMatch(text.ReadToEnd(), "PLUGIN_VERSION\\s*=\\s*[\"']" + Regex.Escape(r.Version) + "[\"']"))
                        throw new InvalidDataException("安装包实际版本不符");
            }
        }

        internal static async Task<string> Download(NativeUpdateRelease r) {
            byte[] bytes = await Read(r.Url, MaxBytes).ConfigureAwait(false);
            VerifyArchive(bytes, r);
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ValsalinC4D", "updates");
            Directory.CreateDirectory(dir);
            string final = Path.Combine(dir, "valsalin-c4d-" + r.Version + ".zip");
            // A unique temp name keeps concurrent downloads from writing the same file; the
            // package only appears under its final name through File.Move.
            string temp = final + "." + Guid.NewGuid().ToString("N") + ".download";
            File.WriteAllBytes(temp, bytes);
            // An existing file with the expected hash is reused; any other file is deleted first,
            // because File.Move does not overwrite.
            if (File.Exists(final)) {
                if (Hash(File.ReadAllBytes(final)) == r.Sha256) { File.Delete(temp); return final; }
                File.Delete(final);
            }
            File.Move(temp, final);
            return final;
        }
    }
}
