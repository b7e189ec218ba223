/*
 * Runs the built executable as a separate process for two desktop-facing paths. The first is the
 * update self-test, checked against manifests and a zip package served by an HttpListener inside
 * the test on a loopback port. The second is a launch with no target, where a script under
 * xvfb-run uses xdotool to type a script path into the file dialog. Each case asserts on the exit
 * code and on text in the console output or the single generated report.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Xunit;

namespace War3MapCheck.Tests
{
    // 更新自测（清单与更新包由测试自己在 127.0.0.1 上提供）与不带目标启动时的选文件对话框（Xvfb + xdotool）
    public class DesktopTests
    {
        [Fact]
        public void UpdateSelfTest_DownloadsChecksShaAndVersion()
        {
            // The package holds one small entry. Its SHA-256, as lowercase hex without dashes,
            // goes into the manifests that should pass.
            var zipMs = new MemoryStream();
            using (var za = new ZipArchive(zipMs, ZipArchiveMode.Create, true))
                using (var s = za.CreateEntry("新版/War3MapChecker.exe").Open()) s.Write(new byte[] { 77, 90 }, 0, 2);
            byte[] zip = zipMs.ToArray();
            string sha = BitConverter.ToString(SHA256.Create().ComputeHash(zip)).Replace("-", "").ToLowerInvariant();

            // Binding to port 0 and stopping right away yields a free port number, which the
            // HttpListener then reuses.
            var l0 = new TcpListener(IPAddress.Loopback, 0); l0.Start();
            int port = ((IPEndPoint)l0.LocalEndpoint).Port; l0.Stop();
            string root = "http://127.0.0.1:" + port + "/";
            var files = new Dictionary<string, byte[]>();
            files["/pkg.zip"] = zip;
            // The manifests are: new, a higher version with the right digest; bad, with a digest
            // that is not the package's; and old, a lower version with the right digest.
            foreach (var m in new[] { new[] { "new", "99.0.0", sha }, new[] { "bad", "99.0.0", new string('0', 64) }, new[] { "old", "0.0.1", sha } })
                files["/" + m[0] + ".json"] = Encoding.UTF8.GetBytes("{\"version\":\"" + m[1] + "\",\"url\":\"" + root + "pkg.zip\",\"sha256\":\"" + m[2] + "\",\"notes\":\"测试\",\"date\":\"2026-12-01\"}");
            // This manifest omits sha256, so the self-test has nothing to check the download
            // against.
            files["/nosha.json"] = Encoding.UTF8.GetBytes("{\"version\":\"99.0.0\",\"url\":\"" + root + "pkg.zip\"}");
            var http = new HttpListener();
            http.Prefixes.Add(root);
            http.Start();
            // Serves exact paths from the dictionary and answers anything else with a 404 and an
            // empty body. When http.Stop runs in finally, GetContext throws and the catch ends the
            // loop. The thread is a background thread, so it never keeps the test host alive.
            new Thread(() =>
            {
                try
                {
                    while (http.IsListening)
                    {
                        HttpListenerContext c = http.GetContext();
                        byte[] b;
                        if (!files.TryGetValue(c.Request.Url.AbsolutePath, out b)) { c.Response.StatusCode = 404; b = new byte[0]; }
                        c.Response.OutputStream.Write(b, 0, b.Length);
                        c.Response.Close();
                    }
                }
                catch { }
            }) { IsBackground = true }.Start();
            try
            {
                string o;
                // The first case passes the manifest URL through the WAR3MAP_UPDATE_URL variable.
                // The later cases pass it as a command-line argument.
                Assert.Equal(0, H.RunEnv(new Dictionary<string, string> { { "WAR3MAP_UPDATE_URL", root + "new.json" } }, out o, "--update-selftest"));
                Assert.Contains("清单版本 99.0.0 / 当前 1.0.0", o);
                Assert.Contains("OK  SHA256 一致", o);
                Assert.Contains("== 更新自测 PASS（未写盘）==", o);

                Assert.Equal(1, H.Run(out o, "--update-selftest", root + "bad.json"));
                Assert.Contains("FAIL SHA256 不一致", o);

                Assert.Equal(1, H.Run(out o, "--update-selftest", root + "nosha.json"));   // 没给 sha256 的清单校验不了，不能算通过
                Assert.Contains("FAIL 清单未给 sha256", o);

                // A valid but older manifest still exits 0. The output only notes that a real
                // update would skip it.
                Assert.Equal(0, H.Run(out o, "--update-selftest", root + "old.json"));
                Assert.Contains("(不比当前版本高，正式流程会跳过)", o);
            }
            finally { http.Stop(); }
        }

        [Fact]
        public void NoTarget_FileDialogPicksTheScript()
        {
            // The script file is named picked.j, so the report and the "检查脚本:" line can be tied to
            // the path typed into the dialog.
            string dir = H.TempDir(), outDir = Path.Combine(dir, "out"), j = Path.Combine(dir, "picked.j");
            File.WriteAllText(j, JobTests.Script);
            string sh = Path.Combine(dir, "pick.sh");
            // The script starts the checker with no target in the background. It polls up to 60
            // times at 0.5 s, about 30 s in all, for a window whose name matches JASS, types the
            // path, presses Return and waits for the checker to exit.
            File.WriteAllText(sh,
                "export LANG=C.UTF-8\n" +
                "mono '" + H.Exe + "' --noopen --nopause --out '" + outDir + "' > '" + dir + "/out.txt' 2>&1 &\n" +
                "pid=$!\n" +
                "for i in $(seq 1 60); do sleep 0.5; w=$(xdotool search --name 'JASS' | head -1); [ -n \"$w\" ] && break; done\n" +
                "sleep 1; xdotool windowfocus --sync $w; xdotool type --delay 30 '" + j + "'; xdotool key Return\n" +
                "wait $pid\n");
            // xvfb-run -a picks a free display number, so runs of this test do not clash over one
            // display.
            var psi = new ProcessStartInfo("xvfb-run", "-a bash '" + sh + "'") { UseShellExecute = false };
            using (Process p = Process.Start(psi))
                Assert.True(p.WaitForExit(120000));
            string o = File.ReadAllText(Path.Combine(dir, "out.txt"));
            Assert.Contains("检查脚本: " + j, o);
            Assert.Contains("全部完成。", o);
            Assert.Contains("<span class=\"ttl\">loop 里没有 exitwhen（死循环）</span>", H.OnlyReport(outDir));
        }
    }
}
