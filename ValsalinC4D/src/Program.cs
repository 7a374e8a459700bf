/*
 * Reads commands from standard input and acts on them for the host number given as the first
 * argument. On "check", NativeUpdates is asked for a release. UpdateNoticeCache then decides
 * whether that release may be downloaded now. The outcome is printed. On "reload", the cache is
 * cleared so the same release can be delivered again.
 */
using System;

namespace ValsalinC4D {
    internal static class Program {
        internal static void Main(string[] args) {
            int host;
            // A missing or non-numeric argument leaves host at 0; the tests expect Check(0) to
            // answer null.
            Int32.TryParse(args.Length > 0 ? args[0] : "", out host);
            UpdateNoticeCache notices = new UpdateNoticeCache();
            string line;
            while ((line = Console.ReadLine()) != null) {
                if (line.Trim() == "check") Check(host, notices);
                else if (line.Trim() == "reload") notices.Reset();
            }
        }

        static void Check(int host, UpdateNoticeCache notices) {
            try {
                NativeUpdateRelease release = NativeUpdates.Check(host).GetAwaiter().GetResult();
                long revision;
                if (release == null) Console.WriteLine("没有可用更新");
                else if (notices.TryBegin(release.Version, out revision)) {
                    try {
                        string path = NativeUpdates.Download(release).GetAwaiter().GetResult();
                        Console.WriteLine("更新 " + release.Version + " 已下载：" + path);
                        notices.Complete(revision, release.Version, true);
                    } catch (Exception e) {
                        Console.WriteLine(e.Message);
                        notices.Complete(revision, release.Version, false);
                    }
                }
            } catch (Exception e) {
                Console.WriteLine(e.Message);
            }
        }
    }
}
