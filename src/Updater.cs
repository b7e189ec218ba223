/*
 * Runs a self-update against a small JSON manifest fetched over HTTP. Fetch tries each manifest
 * source in turn, Parse reads it into UpdateInfo, and IsNewer compares the result with the running
 * assembly version. On startup a background thread fills _pending, and the UI thread later calls
 * ShowPendingIfAny to prompt; the command-line entry points call Fetch directly instead. Apply
 * then downloads the package, checks its SHA-256, extracts it, renames the running exe to .old,
 * copies the package files over the program folder and restarts with the original arguments.
 * CleanupOldFiles removes those .old files on a later start.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

namespace War3MapCheck
{
    // 自动更新。清单来源：
    //   UpdateUrls     编译进来的检查清单地址，依次尝试
    //   WAR3MAP_UPDATE_URL 环境变量（临时覆盖，排查时用）
    //   update.json version/url/urlAlt/sha256/notes/date
    //
    // 拿不到清单不报错，静默跳过。
    // 后台检查（不拖慢主流程），发现新版 -> 主线程弹窗 -> 下载 -> 校验 -> 覆盖 -> 自拉起。
    internal sealed class UpdateInfo
    {
        /// <summary>
        /// Every field defaults to an empty string, not null, so callers can test Length directly.
        /// Parse fills all six, and any key missing from the manifest stays empty.
        /// </summary>
        public string VersionText = "";
        public string Url = "";
        public string UrlAlt = "";
        public string Sha256 = "";
        public string Notes = "";
        public string Date = "";
    }

    static class Updater
    {
        // 编译进来的清单地址，依次尝试，不走代理
        // （走临时环境里的 WAR3MAP_UPDATE_URL 做本机自测）
        public static readonly string[] UpdateUrls = {
            "https://updates.example/war3map/update.json",
            "https://updates-mirror.example/war3map/update.json",
        };
        /// <summary>
        /// TimeoutMs limits each manifest request and DownloadTimeoutMs each package request.
        /// ReadWriteTimeout applies to each read, not the whole transfer, so a large download that
        /// keeps making progress is not cut off at 20 s.
        /// </summary>
        const int TimeoutMs = 4000;
        const int DownloadTimeoutMs = 20000;

        public static string CurrentVersion
        {
            get
            {
                Version v = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
                return v != null ? v.ToString(3) : "0.0.0";
            }
        }

        /// <summary>
        /// Written by the background thread and read on the UI thread in ShowPendingIfAny; volatile
        /// makes the finished UpdateInfo visible across threads without a lock.
        /// </summary>
        static volatile UpdateInfo _pending;
        static Thread _thread;
        static string[] _args = new string[0];

        // 后台拉清单。拿不到/超时/解析失败都静默。
        public static void StartBackgroundCheck(string[] args)
        {
            // The arguments are stored even when a check is already running, so RestartArgs uses
            // the latest call's arguments. The null test on _thread starts at most one checker
            // thread.
            _args = args;
            if (_thread != null) return;
            Thread t = new Thread(BackgroundWork);
            t.IsBackground = true;
            _thread = t;
            t.Start();
        }

        static void BackgroundWork()
        {
            try
            {
                // Only a manifest that parses and is strictly newer is stored. Errors and
                // same-or-older versions leave _pending null, so ShowPendingIfAny shows nothing.
                UpdateInfo info = Fetch();
                if (info != null && IsNewer(info.VersionText, CurrentVersion))
                    _pending = info;
            }
            catch { /* 静默 */ }
        }

        // 等一下后台线程，有新版就问。
        public static void ShowPendingIfAny()
        {
            // Each manifest URL can take up to 4 s, so with two URLs the check can outlast the 2 s
            // wait. In that case _pending is still null and no prompt appears on this call.
            Thread t = _thread;
            if (t != null && t.IsAlive) t.Join(2000);            // 2 秒拿不到清单就放弃，别拖住弹窗
            UpdateInfo info = _pending;
            if (info == null) return;
            PromptAndApply(info);
        }

        // --检查更新 命令行入口（控制台已存在）：检查 -> 提示 -> 更新。
        public static int CheckInteractively()
        {
            // Exit codes: 2 when no manifest could be read, 0 when already current, and otherwise
            // whatever PromptAndApply returns (0 updated, 1 skipped, 2 failed).
            Console.WriteLine("正在检查更新…  " + String.Join("  /  ", UpdateUrls));
            UpdateInfo info = Fetch();
            if (info == null)
            {
                Console.WriteLine("检查失败：拿不到更新清单（网络不通 / 该地址还没部署）。当前版本 " + CurrentVersion + "。");
                return 2;
            }
            if (!IsNewer(info.VersionText, CurrentVersion))
            {
                Console.WriteLine("已是最新版本 " + CurrentVersion + "。");
                return 0;
            }
            Console.WriteLine("发现新版本 " + info.VersionText + "（当前 " + CurrentVersion + "）。");
            return PromptAndApply(info);
        }

        // --更新自测 入口。url 为空用 SourceUrl（环境变量优先，否则编译进来的）。
        // apply=false：下载+校验+解压到临时目录，不动工具自己（更新机制自检用）；
        // apply=true：写盘，但不弹窗、不重启，旧 exe 退役为 .old（固化机制验证用）。
        public static int SelfTestUpdate(string url, bool apply)
        {
            // Both a null and an empty url fall back to SourceUrl. That is the environment
            // override if set, otherwise the first compiled URL; here only that one URL is tried,
            // not the fallback list.
            string u = (url != null) ? url : SourceUrl;
            if (u.Length == 0) u = SourceUrl;
            Console.WriteLine("== 更新自测 ==  " + u);
            UpdateInfo info = FetchFrom(u);
            if (info == null)
            {
                Console.WriteLine("FAIL 拿不到或解析不了更新清单");
                return 1;
            }
            Console.WriteLine("   清单版本 " + info.VersionText + " / 当前 " + CurrentVersion + (info.Date.Length > 0 ? " / " + info.Date : ""));
            if (info.Notes.Length > 0) Console.WriteLine("   说明: " + info.Notes);
            if (!IsNewer(info.VersionText, CurrentVersion))
                Console.WriteLine("   (不比当前版本高，正式流程会跳过)");

            // A fixed folder name is used and wiped before each run, so leftovers from an earlier
            // self-test never mix into the extracted package.
            string tmp = Path.Combine(Path.GetTempPath(), "War3MapChecker_updselftest");
            try
            {
                if (Directory.Exists(tmp)) Directory.Delete(tmp, true);
                Directory.CreateDirectory(tmp);
                string zip = Path.Combine(tmp, "pkg.zip");
                DownloadOrFallback(info, zip);
                Console.WriteLine("   OK  下载 " + new FileInfo(zip).Length + " 字节");

                // A missing sha256 fails the self-test as well, because Apply refuses such a
                // manifest. Passing here therefore means the real update would get past the hash
                // check.
                if (info.Sha256.Length > 0)
                {
                    string got = Sha256OfFile(zip);
                    if (!String.Equals(got, info.Sha256, StringComparison.OrdinalIgnoreCase))
                    {
                        Console.WriteLine("FAIL SHA256 不一致（期望 " + info.Sha256 + " / 实际 " + got + "）");
                        return 1;
                    }
                    Console.WriteLine("   OK  SHA256 一致");
                }
                else
                {
                    Console.WriteLine("FAIL 清单未给 sha256（正式流程会拒绝更新）");
                    return 1;
                }

                string x = Path.Combine(tmp, "x");
                ZipFile.ExtractToDirectory(zip, x);
                string exe = FindExe(x);
                if (exe == null)
                {
                    Console.WriteLine("FAIL 包里没找到 exe");
                    return 1;
                }
                Console.WriteLine("   OK  解压出 " + Path.GetFileName(exe));

                if (!apply)
                {
                    Console.WriteLine("== 更新自测 PASS（未写盘）==");
                    return 0;
                }

                // With apply set, this follows the same rename-then-copy steps as Apply, but it
                // never starts a new process or exits.
                string me = AppDomain.CurrentDomain.BaseDirectory;
                string cur = CurrentExePath();
                if (cur.Length > 0 && File.Exists(cur))
                {
                    try { File.Delete(cur + ".old"); File.Move(cur, cur + ".old"); Console.WriteLine("   OK  旧 exe 退役为 " + Path.GetFileName(cur) + ".old"); }
                    catch (Exception e) { Console.WriteLine("FAIL 旧 exe 改名失败: " + e.Message); return 1; }
                }
                // Only the folder that holds the chosen exe is copied. If the exe sits in a
                // subfolder of the zip, files outside that subfolder are not installed.
                int n = CopyTree(Path.GetDirectoryName(exe) ?? x, me);
                Console.WriteLine("   OK  覆盖 " + n + " 个文件到 " + me);
                Console.WriteLine("== 更新自测 PASS（已写盘；自测模式不重启）==");
                return 0;
            }
            catch (Exception e)
            {
                Console.WriteLine("FAIL " + e.Message);
                return 1;
            }
        }

        // 启动时清掉上次留下的 .old
        public static void CleanupOldFiles()
        {
            try
            {
                // Matches only *.exe.old directly in the program folder, which is the name Apply
                // gives the retired exe. Any file that cannot be deleted is skipped silently.
                foreach (string f in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory, "*.exe.old"))
                    try { File.Delete(f); } catch { }
            }
            catch { }
        }

        // ---------------------------------------------------------------- 提示 + 更新

        // 提示一次；返回 0=已更新，1=跳过，2=失败。
        static int PromptAndApply(UpdateInfo info)
        {
            // The dialog lists version, date and notes. The date and notes lines are left out when
            // the manifest leaves them empty.
            string body = "发现新版本 " + info.VersionText + "（当前 " + CurrentVersion + "）";
            if (info.Date.Length > 0) body += "\n发布日期：" + info.Date;
            if (info.Notes.Length > 0) body += "\n\n更新说明：\n" + info.Notes;
            body += "\n\n现在自动下载并更新吗？（更新完工具会自动重启）";

            DialogResult r = MessageBox.Show(body, "War3Map 检查器 · 检查更新",
                MessageBoxButtons.YesNo, MessageBoxIcon.Information, MessageBoxDefaultButton.Button1);
            if (r != DialogResult.Yes)
            {
                Console.WriteLine("已跳过更新（当前 " + CurrentVersion + "）。");
                return 1;
            }
            // On success Apply ends the process through Environment.Exit, so reaching the lines
            // below means it failed and has already shown its own message.
            if (!Apply(info))
            {
                // Apply 自己已经提示过怎么办；这里不再弹第二遍。
                return 2;
            }
            return 0;
        }

        static bool Apply(UpdateInfo info)
        {
            string me = AppDomain.CurrentDomain.BaseDirectory;
            // The temp folder name carries the sanitized version text, so different versions do
            // not share a folder, and a stale folder for the same version is deleted first.
            string tmp = Path.Combine(Path.GetTempPath(), "War3MapChecker_update_" + Sanitize(info.VersionText));
            try
            {
                if (Directory.Exists(tmp)) Directory.Delete(tmp, true);
                Directory.CreateDirectory(tmp);
                string zip = Path.Combine(tmp, "pkg.zip");

                Console.WriteLine("正在下载更新包…  " + info.Url);
                DownloadOrFallback(info, zip);

                // The hash is checked only after the download, so a manifest without sha256 still
                // downloads the package before the update is refused.
                if (info.Sha256.Length == 0)
                {
                    Fail("更新清单没给 sha256，无法校验更新包，已取消更新。");
                    return false;
                }
                string got = Sha256OfFile(zip);
                if (!String.Equals(got, info.Sha256, StringComparison.OrdinalIgnoreCase))
                {
                    Fail("更新包校验失败（SHA256 不一致），已取消更新。\n期望 " + info.Sha256 + "\n实际 " + got);
                    return false;
                }

                string x = Path.Combine(tmp, "x");
                ZipFile.ExtractToDirectory(zip, x);
                string exe = FindExe(x);
                if (exe == null)
                {
                    Fail("更新包里没找到 .exe，已取消更新。");
                    return false;
                }
                // 运行中的 exe Windows 允许改名（不许覆盖）：把自己退役成 .old（下次启动清掉；上次留下的先删）
                string cur = CurrentExePath();
                if (cur.Length > 0 && File.Exists(cur))
                    try { File.Delete(cur + ".old"); File.Move(cur, cur + ".old"); }
                    catch (Exception e) { Fail("旧版程序改不了名（" + e.Message + "），覆盖不了，已取消更新。"); return false; }
                // Copy errors on single files are swallowed inside CopyTree, so n can be smaller
                // than the package file count without this step failing.
                int n = CopyTree(Path.GetDirectoryName(exe) ?? x, me);
                Console.WriteLine("已写入 " + n + " 个文件。");

                Console.WriteLine("更新完成，正在重启…");

                // 自拉起：新进程沿用原参数
                string launch = Path.Combine(me, Path.GetFileName(exe));
                try
                {
                    // The new exe is started by the package's file name inside the program folder,
                    // which can differ from the current exe's name. The working directory is that
                    // folder, and the arguments are the original ones filtered by RestartArgs.
                    ProcessStartInfo psi = new ProcessStartInfo(launch);
                    psi.UseShellExecute = true;
                    psi.WorkingDirectory = me;
                    psi.Arguments = RestartArgs();
                    Process.Start(psi);
                }
                catch (Exception e)
                {
                    Fail("新版已就位，但自动启动失败，请手动打开：\n" + launch + "\n" + e.Message);
                    return false;
                }
                // Exit happens only after Process.Start returned without throwing. The return
                // below is never reached at runtime.
                Environment.Exit(0);
                return true;
            }
            catch (Exception e)
            {
                Fail("更新失败：" + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Every failure is printed to the console first. If the message box itself throws, that
        /// exception is ignored and the console line is the only report.
        /// </summary>
        static void Fail(string msg)
        {
            Console.WriteLine("[更新] " + msg);
            try { MessageBox.Show(msg, "War3Map 检查器 · 更新", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
            catch { }
        }

        // ---------------------------------------------------------------- 网络/清单

        static UpdateInfo Fetch()
        {
            // 环境变量优先（临时验证）；否则编译进来的清单地址，进程内逐个兜底
            string overrideUrl = Environment.GetEnvironmentVariable("WAR3MAP_UPDATE_URL");
            // A non-empty WAR3MAP_UPDATE_URL replaces the compiled list completely; if it fails,
            // the compiled URLs are not tried. Otherwise the compiled URLs are tried in order and
            // the first parsable manifest wins.
            if (!String.IsNullOrEmpty(overrideUrl)) return FetchFrom(overrideUrl);
            foreach (string u in UpdateUrls)
            {
                UpdateInfo got = FetchFrom(u);
                if (got != null) return got;
            }
            return null;
        }

        static string SourceUrl
        {
            get
            {
                string overrideUrl = Environment.GetEnvironmentVariable("WAR3MAP_UPDATE_URL");
                // Same override rule as Fetch, but it yields a single URL, so without the variable
                // it is always the first compiled address.
                return String.IsNullOrEmpty(overrideUrl) ? UpdateUrls[0] : overrideUrl;
            }
        }

        static UpdateInfo FetchFrom(string url)
        {
            try
            {
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
                req.UserAgent = "War3MapChecker/" + CurrentVersion;
                // Setting Proxy to null sends the request directly and skips any system proxy. The
                // no-cache policy asks for a fresh manifest on every check.
                req.Proxy = null;                          // 不走系统代理
                req.Timeout = TimeoutMs;
                req.ReadWriteTimeout = TimeoutMs;
                req.CachePolicy = new System.Net.Cache.RequestCachePolicy(
                    System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
                // GetResponse throws on timeouts and on error status codes. The catch below turns
                // those, and any parse problem, into null, so callers never see an exception from
                // here.
                using (WebResponse resp = req.GetResponse())
                using (Stream s = resp.GetResponseStream())
                using (StreamReader sr = new StreamReader(s, Encoding.UTF8))
                    return Parse(sr.ReadToEnd());
            }
            catch { return null; }
        }

        // 主地址下载；拿不到再切备用地址（清单里没配 urlAlt 就直接失败）
        static void DownloadOrFallback(UpdateInfo info, string dst)
        {
            // Builds the ordered list of download addresses: Url first, then UrlAlt when it is set
            // and different, so the same address is never tried twice.
            List<string> urls = new List<string>();
            if (info.Url.Length > 0) urls.Add(info.Url);
            if (info.UrlAlt.Length > 0 && info.UrlAlt != info.Url) urls.Add(info.UrlAlt);
            Exception last = null;
            for (int i = 0; i < urls.Count; i++)
            {
                try { Download(urls[i], dst); return; }
                catch (Exception e)
                {
                    last = e;
                    if (i + 1 < urls.Count)
                        Console.WriteLine("   下载失败（" + e.Message + "），改用备用地址…");
                }
            }
            // After all addresses fail, the last error is rethrown for Apply to report. An empty
            // list gets a generic exception instead.
            throw last != null ? last : new Exception("清单里没有可用的下载地址");
        }

        static void Download(string url, string dst)
        {
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            req.UserAgent = "War3MapChecker/" + CurrentVersion;
            req.Proxy = null;
            // File.Create below truncates dst, so a retry against the backup address overwrites
            // any partial file left by the first attempt.
            req.Timeout = DownloadTimeoutMs;
            req.ReadWriteTimeout = DownloadTimeoutMs;
            req.CachePolicy = new System.Net.Cache.RequestCachePolicy(
                System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
            using (WebResponse resp = req.GetResponse())
            using (Stream s = resp.GetResponseStream())
            using (FileStream fs = File.Create(dst))
            {
                byte[] buf = new byte[81920];
                int r;
                while ((r = s.Read(buf, 0, buf.Length)) > 0) fs.Write(buf, 0, r);
            }
        }

        /// <summary>
        /// A manifest counts as valid only when it has both version and url. The other four keys
        /// are optional and stay empty when absent.
        /// </summary>
        static UpdateInfo Parse(string json)
        {
            UpdateInfo info = new UpdateInfo();
            info.VersionText = JsonStr(json, "version");
            info.Url = JsonStr(json, "url");
            info.UrlAlt = JsonStr(json, "urlAlt");
            info.Sha256 = JsonStr(json, "sha256");
            info.Notes = JsonStr(json, "notes");
            info.Date = JsonStr(json, "date");
            if (info.VersionText.Length == 0 || info.Url.Length == 0) return null;
            return info;
        }

        // 极简 JSON 取字符串字段（不引第三方库；清单自己生成，结构固定）
        static string JsonStr(string json, string key)
        {
            // Matches "key": "value" where the value may contain escaped characters. The closing
            // quote must follow the key right away, so a lookup for "url" does not match "urlAlt".
            // The first match anywhere in the text wins, and keys whose values are not strings
            // give an empty result.
            Match m = Regex.Match(json, "\"" + Regex.Escape(key) + "\"\\s*:\\s*\"((?:[^\"\\\\]|\\\\.)*)\"");
            if (!m.Success) return "";
            return Regex.Unescape(m.Groups[1].Value);
        }

        /// <summary>
        /// Strictly greater only. For example "1.2.10" against "1.2.9" is newer, since 10 &gt; 9,
        /// while an equal version returns false. Text that Version cannot parse, such as a leading
        /// "v", yields null and therefore false.
        /// </summary>
        static bool IsNewer(string remote, string current)
        {
            Version r = ParseVersion(remote);
            Version c = ParseVersion(current);
            if (r == null || c == null) return false;       // 解析不了就当没有，不乱弹
            return r.CompareTo(c) > 0;
        }

        static Version ParseVersion(string s)
        {
            Version v;
            // Whitespace around the text is trimmed first, so " 1.3.0 " parses the same as
            // "1.3.0".
            return Version.TryParse(s.Trim(), out v) ? v : null;
        }

        // ---------------------------------------------------------------- 文件操作

        static string CurrentExePath()
        {
            // Returns an empty string on failure. Callers read that as "no exe to retire" and skip
            // the rename.
            try { return System.Reflection.Assembly.GetExecutingAssembly().Location ?? ""; }
            catch { return ""; }
        }

        // 重启时沿用原命令行（去掉 --检查更新 本身，避免再问一遍）
        static string RestartArgs()
        {
            List<string> a = new List<string>();
            foreach (string s in _args)
            {
                // The update-related switches are removed from the restart command line, including
                // both the switch that runs an update and the switches that turn checking off.
                if (s == "--检查更新" || s == "--check-update" || s == "--更新" || s == "--no-update" || s == "--不检查更新")
                    continue;
                // 引号前和结尾的反斜杠要成对，引号本身转义，重启后才解析回原参数
                a.Add(s.IndexOf(' ') >= 0 || s.IndexOf('"') >= 0 ? "\"" + Regex.Replace(Regex.Replace(s, @"(\\*)""", @"$1$1\"""), @"(\\+)$", "$1$1") + "\"" : s);
            }
            // Arguments containing spaces or quotes are wrapped in quotes. Backslashes before a
            // quote are doubled and the quote is escaped, so say "hi" becomes "say \"hi\"". A
            // trailing run of backslashes is also doubled, so C:\a b\ becomes "C:\a b\\". Plain
            // arguments pass through unchanged.
            return String.Join(" ", a.ToArray());
        }

        // 覆盖写入（目标被占用的文件会跳过）。返回写入数。
        static int CopyTree(string src, string dst)
        {
            int n = 0;
            Directory.CreateDirectory(dst);
            foreach (string d in Directory.GetDirectories(src, "*", SearchOption.AllDirectories))
            {
                // The relative path is the part after src with leading separators trimmed. For
                // example src C:\t\x and C:\t\x\data\sub give data\sub.
                string rel = d.Substring(src.Length).TrimStart('\\', '/');
                Directory.CreateDirectory(Path.Combine(dst, rel));
            }
            foreach (string f in Directory.GetFiles(src, "*", SearchOption.AllDirectories))
            {
                string rel = f.Substring(src.Length).TrimStart('\\', '/');
                // Copying overwrites existing files. A file that throws, for example because it is
                // locked, is skipped, and only successful copies are counted.
                try { File.Copy(f, Path.Combine(dst, rel), true); n++; }
                catch { /* 锁住的文件跳过 */ }
            }
            return n;
        }

        // 包里 exe 允许带子目录，默认取名里有 检查器 的那个。
        static string FindExe(string root)
        {
            // Returns null when the package holds no exe at all. Otherwise it takes the first exe
            // whose name contains 检查器, and failing that the first exe in search order.
            string[] all = Directory.GetFiles(root, "*.exe", SearchOption.AllDirectories);
            if (all.Length == 0) return null;
            foreach (string f in all)
                if (Path.GetFileName(f).IndexOf("检查器", StringComparison.Ordinal) >= 0) return f;
            return all[0];
        }

        static string Sha256OfFile(string path)
        {
            using (FileStream fs = File.OpenRead(path))
            using (SHA256 sha = SHA256.Create())
            {
                byte[] h = sha.ComputeHash(fs);
                StringBuilder sb = new StringBuilder(h.Length * 2);
                // Produces 64 lowercase hex characters. The callers compare against the manifest
                // value ignoring case, so an uppercase hash in update.json still matches.
                foreach (byte b in h) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }

        static string Sanitize(string s)
        {
            StringBuilder sb = new StringBuilder();
            // Each character that is invalid in a file name becomes an underscore, so the version
            // text can be used in a folder name; for example "1.2/3" becomes "1.2_3".
            foreach (char c in s) sb.Append(Array.IndexOf(Path.GetInvalidFileNameChars(), c) >= 0 ? '_' : c);
            return sb.ToString();
        }
    }
}
