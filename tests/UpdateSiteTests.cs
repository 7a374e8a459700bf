/*
 * Integration tests that run Program.Main and NativeUpdates.Check against files written to a temp
 * folder served by the stub server. Publish writes the zip and the matching manifest. Run swaps
 * the console input and output around one Main call and returns the printed lines.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Xunit;

namespace ValsalinC4D.Tests {
    // Needs stubs/update-server: it serves this folder as https://updates.example/.
    public class UpdateSiteTests {
        static readonly string Site = Path.Combine(Path.GetTempPath(), "valsalin-updates", "downloads", "c4d");
        /// <summary>
        /// Where a successful download is expected to land.
        /// </summary>
        static readonly string Saved = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ValsalinC4D", "updates", "valsalin-c4d-0.1.36.zip");

        sealed class Input : TextReader {
            readonly IEnumerator<string> lines;
            internal Input(IEnumerable<string> lines) { this.lines = lines.GetEnumerator(); }
            /// <summary>
            /// Returning null ends Main's read loop.
            /// </summary>
            public override string ReadLine() { return lines.MoveNext() ? lines.Current : null; }
        }

        static void Publish(string version, byte[] zip, byte[] served, string channel = "online-test") {
            Directory.CreateDirectory(Site);
            // The served bytes may differ from the zip whose hash and size the manifest carries,
            // which simulates a damaged download.
            File.WriteAllBytes(Path.Combine(Site, "valsalin-c4d-0.1.36.zip"), served);
            File.WriteAllText(Path.Combine(Site, "online-test.json"), Releases.Manifest(version, Releases.Zip0136, Releases.Sha256(zip), zip.Length, channel: channel));
        }

        static string[] Run(IEnumerable<string> input) {
            TextReader oldIn = Console.In;
            TextWriter oldOut = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetIn(new Input(input));
            Console.SetOut(output);
            // Host 2024 lies inside the manifest's 2023 to 2025 range; finally restores the
            // console even if Main throws.
            try { Program.Main(new[] { "2024" }); } finally { Console.SetIn(oldIn); Console.SetOut(oldOut); }
            return output.ToString().Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
        }

        [Fact]
        public void ProgramDeliversEachReleaseOnceUntilReload() {
            byte[] zip = Releases.Zip("0.1.36", Releases.Parts);
            Publish("0.1.36", zip, zip);
            // First check downloads, second is suppressed by the cache, reload clears it, third
            // downloads again: two lines.
            string[] lines = Run(new[] { "check", "check", "reload", "check" });
            Assert.Equal(2, lines.Length);
            Assert.All(lines, line => Assert.EndsWith(Saved, line));
            Assert.Equal(zip, File.ReadAllBytes(Saved));
        }

        [Fact]
        public void ProgramRetriesAfterFailedVerification() {
            byte[] zip = Releases.Zip("0.1.36", Releases.Parts), damaged = (byte[])zip.Clone();
            damaged[0] ^= 1;
            Publish("0.1.36", zip, damaged);
            // Main pulls lines lazily, so the good zip is republished only after the first check
            // has failed.
            IEnumerable<string> input() {
                yield return "check";
                Publish("0.1.36", zip, zip);
                yield return "check";
            }
            string[] lines = Run(input());
            Assert.Equal("更新包校验失败", lines[0]);
            Assert.EndsWith(Saved, lines[1]);
        }

        [Fact]
        public async Task CheckAnswersNullOrThrows() {
            byte[] zip = Releases.Zip("0.1.36", Releases.Parts);
            // Expected answers: null for host 0, for a 0.1.35 manifest and for host 2026; a throw
            // for the beta channel.
            Assert.Null(await NativeUpdates.Check(0));
            Publish("0.1.35", zip, zip);
            Assert.Null(await NativeUpdates.Check(2024));
            Publish("0.1.36", zip, zip);
            Assert.Null(await NativeUpdates.Check(2026));
            Publish("0.1.36", zip, zip, "beta");
            await Assert.ThrowsAsync<InvalidDataException>(() => NativeUpdates.Check(2024));
        }
    }
}
