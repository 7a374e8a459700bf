/*
 * Unit tests for manifest validation, archive verification and the notice cache. The Releases
 * helpers build in-memory zips and manifest JSON so each case changes one detail from a good
 * baseline. Zip always adds a .pyp entry whose PLUGIN_VERSION line lets VerifyArchive compare the
 * packaged version. Release derives the expected hash and size from the exact bytes it is given.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using Xunit;

namespace ValsalinC4D.Tests {
    internal static class Releases {
        internal const string Zip0136 = "https://updates.example/downloads/c4d/valsalin-c4d-0.1.36.zip";

        internal static readonly string[] Parts = { "valsalin_c4d/plugin_ids.py", "valsalin_c4d/native/C4DCanvasHostHotReload-0.1.36.exe" };

        internal static byte[] Zip(string pluginVersion, params string[] names) {
            using (MemoryStream stream = new MemoryStream()) {
                using (ZipArchive zip = new ZipArchive(stream, ZipArchiveMode.Create)) {
                    using (StreamWriter text = new StreamWriter(zip.CreateEntry("valsalin_c4d/valsalin_c4d.pyp").Open()))
                        text.Write("PLUGIN_VERSION = \"" + pluginVersion + "\"\n");
                    foreach (string name in names)
                        if (name.StartsWith("@")) zip.CreateEntry(name.Substring(1)).ExternalAttributes = 0xA1FF << 16;
                        else zip.CreateEntry(name);
                }
                return stream.ToArray();
            }
        }

        internal static string Sha256(byte[] bytes) {
            // Produces lowercase hex without dashes, the only form Validate accepts, since an
            // upper-cased hash is rejected below.
            using (SHA256 sha = SHA256.Create()) { return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant(); }
        }

        internal static NativeUpdateRelease Release(byte[] zip) {
            return new NativeUpdateRelease { Version = "0.1.36", Url = Zip0136, Sha256 = Sha256(zip), Size = zip.LongLength, MinHost = 2023, MaxHost = 2025 };
        }

        /// <summary>
        /// Built by plain concatenation with no escaping; minC4D and maxC4D become MinHost and
        /// MaxHost, as the 2025 read back from MaxHost shows.
        /// </summary>
        internal static string Manifest(string version, string url, string sha256, long size, int min = 2023, int max = 2025, string channel = "online-test") {
            return "{\"product\":\"valsalin-c4d\",\"platform\":\"windows-x64\",\"channel\":\"" + channel + "\",\"version\":\"" + version +
                "\",\"url\":\"" + url + "\",\"sha256\":\"" + sha256 + "\",\"size\":" + size + ",\"minC4D\":" + min + ",\"maxC4D\":" + max + "}";
        }
    }

    public class RuleTests {
        /// <summary>
        /// A well-formed lowercase hash that matches none of the generated zips.
        /// </summary>
        static readonly string Sha = new string('a', 64);

        [Fact]
        public void ValidateRefusesBadManifests() {
            // The unmodified manifest must pass, so every failure below comes from the one field
            // it changes.
            Assert.Equal(2025, NativeUpdates.Validate(Releases.Manifest("0.1.36", Releases.Zip0136, Sha, 10)).MaxHost);
            // In order: wrong channel, prerelease version, look-alike host, URL not pointing at
            // the zip, upper-case hash, size above MaxBytes, and min above max.
            string[] bad = {
                Releases.Manifest("0.1.36", Releases.Zip0136, Sha, 10, channel: "beta"),
                Releases.Manifest("0.1.36-beta", Releases.Zip0136, Sha, 10),
                Releases.Manifest("0.1.36", "https://updates.example.evil/downloads/c4d/valsalin-c4d-0.1.36.zip", Sha, 10),
                Releases.Manifest("0.1.36", "https://updates.example/downloads/c4d/online-test.json", Sha, 10),
                Releases.Manifest("0.1.36", Releases.Zip0136, Sha.ToUpperInvariant(), 10),
                Releases.Manifest("0.1.36", Releases.Zip0136, Sha, NativeUpdates.MaxBytes + 1),
                Releases.Manifest("0.1.36", Releases.Zip0136, Sha, 10, 2025, 2023)
            };
            foreach (string json in bad) Assert.Throws<InvalidDataException>(() => NativeUpdates.Validate(json));
        }

        [Fact]
        public void VerifyArchiveRefusesBadZips() {
            byte[] good = Releases.Zip("0.1.36", Releases.Parts);
            NativeUpdates.VerifyArchive(good, Releases.Release(good));
            NativeUpdateRelease other = Releases.Release(good);
            other.Size++;
            // A size mismatch and a hash mismatch give the same message.
            Assert.Equal("更新包校验失败", Assert.Throws<InvalidDataException>(() => NativeUpdates.VerifyArchive(good, other)).Message);
            other = Releases.Release(good);
            other.Sha256 = Sha;
            Assert.Equal("更新包校验失败", Assert.Throws<InvalidDataException>(() => NativeUpdates.VerifyArchive(good, other)).Message);
            // Each pair is the expected message and one extra entry name: parent traversal,
            // absolute path, backslash separator, reserved device name, link, and a file outside
            // valsalin_c4d.
            string[][] cases = {
                new[] { "安装包路径无效", "valsalin_c4d/../evil.py" }, new[] { "安装包路径无效", "/valsalin_c4d/a.py" },
                new[] { "安装包路径无效", "valsalin_c4d\\a.py" }, new[] { "安装包路径无效", "valsalin_c4d/CON.txt" },
                new[] { "安装包包含链接", "@valsalin_c4d/link" }, new[] { "安装包内容无效", "other/a.py" }
            };
            foreach (string[] c in cases) {
                byte[] zip = Releases.Zip("0.1.36", Releases.Parts.Concat(new[] { c[1] }).ToArray());
                Assert.Equal(c[0], Assert.Throws<InvalidDataException>(() => NativeUpdates.VerifyArchive(zip, Releases.Release(zip))).Message);
            }
            // missing lacks the native executable; older declares 0.1.35 inside a release that
            // claims 0.1.36.
            byte[] missing = Releases.Zip("0.1.36", Releases.Parts[0]), older = Releases.Zip("0.1.35", Releases.Parts);
            Assert.Equal("安装包缺少必要组件", Assert.Throws<InvalidDataException>(() => NativeUpdates.VerifyArchive(missing, Releases.Release(missing))).Message);
            Assert.Equal("安装包实际版本不符", Assert.Throws<InvalidDataException>(() => NativeUpdates.VerifyArchive(older, Releases.Release(older))).Message);
        }

        [Fact]
        public void NoticeCacheDeliversOnceUntilReset() {
            UpdateNoticeCache cache = new UpdateNoticeCache();
            long first, second, unused;
            Assert.True(cache.TryBegin("0.1.36", out first));
            Assert.False(cache.TryBegin("0.1.36", out unused));
            // A failed completion reopens the version, while a successful one blocks it until
            // Reset.
            cache.Complete(first, "0.1.36", false);
            Assert.True(cache.TryBegin("0.1.36", out second));
            cache.Complete(second, "0.1.36", true);
            Assert.False(cache.TryBegin("0.1.36", out unused));
            cache.Reset();
            Assert.True(cache.TryBegin("0.1.36", out first));
            // Completing with a revision taken before Reset must not block the version again, so
            // the stale success is ignored.
            cache.Reset();
            cache.Complete(first, "0.1.36", true);
            Assert.True(cache.TryBegin("0.1.36", out second));
        }
    }
}
