/*
 * Checks map scripts for problems by parsing a script, running analyzers over it, filtering
 * results through an exemption profile, sorting them and writing an HTML report. Main reads the
 * switches into static fields and picks the input, which can be a map package, a script file or a
 * folder. Map packages are unpacked, or redirected to an lni project folder, and then the script
 * inside goes through RunOne. When the local web service is running, each report becomes a session
 * whose callbacks re-apply the profile, re-render the page and overwrite the file on disk. The QA
 * check and both self-tests reuse the same RunOne path after overwriting the shared static
 * switches within the process.
 */
using System;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using System.Collections.Generic;

namespace War3MapCheck
{
    class Program
    {
        /// <summary>
        /// When set, Pause returns without waiting for a key, and the background update check is
        /// not started.
        /// </summary>
        static bool _noPause = false;
        static bool _qa = false;
        static bool _selfTest = false;
        static bool _noOpen = false;
        static bool _checkUpdate = false;
        static bool _noUpdate = false;
        static bool _updateSelfTest = false;
        static bool _updateApply = false;
        /// <summary>
        /// Taken either from the text after '=' in the switch or from the next argument, if that
        /// argument does not start with "--".
        /// </summary>
        static string _updateTestUrl = null;
        /// <summary>
        /// Passed to MapPack.Import; when the result reports Kept as false, RunMap deletes the
        /// unpack folder after analysis.
        /// </summary>
        static bool _keep = true;
        /// <summary>
        /// Null or empty lets ResolveOutDir fall back to the config file and then to the default
        /// folder.
        /// </summary>
        static string _outDir = null;
        /// <summary>
        /// Parsed from "--豁免", which is four characters long. "--豁免=abc" gives Substring(4) =
        /// "=abc", and TrimStart turns that into "abc". A bare "--豁免" takes the next argument
        /// instead, or "" if there is none. The value is passed as-is to Exempt.Apply and
        /// MatchProfile, and the page callbacks refuse edits when it is "!none".
        /// </summary>
        static string _exempt = "";   // 豁免档案名；空=按地图名自动找；"!none"=不用豁免
        /// <summary>
        /// Resolved after parsing: --web wins over --noweb, and with neither switch it follows
        /// !_noOpen. It is reset to false if WebUi.Start fails.
        /// </summary>
        static bool _web = false;     // 本次是否起本地交互服务（报告页上勾选豁免）
        static bool _webOn = false;   // 人明确说 --web
        static bool _webOff = false;  // 人明确说 --noweb

        // ---- QA 回归基线：仓库样本「示例\示例脚本.j」的当前可观测行为 ----
        // 改检测器后先跑 --qa 看有没有偏离这几个数；偏离了说明改动影响了这个样本或它不再编译。
        const int QA_LINES = 95;      // 行数
        /// <summary>
        /// Qa checks the function count and the trigger count together; the check passes only if
        /// both match.
        /// </summary>
        const int QA_FUNCS = 11;      // JASS 函数块数
        const int QA_TRIGGERS = 4;    // 触发器数
        /// <summary>
        /// The four severity baselines are compared exactly. Qa puts any finding whose severity is
        /// not one of the three named labels into the info bucket.
        /// </summary>
        const int QA_HI = 4;          // 高危
        const int QA_MID = 10;        // 中危
        const int QA_LOW = 2;         // 低危
        const int QA_INFO = 1;        // 提示

        // 合成自测用的第二份脚本（B）：一个触发器里建点 / 单位组不释放
        const string SELF_B = "globals\n    trigger gg_trg_SelfTestB = null\nendglobals\n\nfunction Trig_SelfTestB_Actions takes nothing returns nothing\n    local location b = Location(0., 0.)\n    local group gb = CreateGroup()\nendfunction\n\nfunction InitTrig_SelfTestB takes nothing returns nothing\n    set gg_trg_SelfTestB = CreateTrigger()\n    call TriggerRegisterAnyUnitEventBJ(gg_trg_SelfTestB, EVENT_PLAYER_UNIT_SPELL_EFFECT)\n    call TriggerAddAction(gg_trg_SelfTestB, function Trig_SelfTestB_Actions)\nendfunction\n";

        /// <summary>
        /// The STA thread is needed for the WinForms OpenFileDialog. Exit codes: 0 means done, 1
        /// means the dialog was cancelled or a test failed, and 2 means the path or the scripts are
        /// missing.
        /// </summary>
        [STAThread]
        static int Main(string[] args)
        {
            // Runs before anything is read, so that ReadSmart's GetEncoding(936) can find the code
            // page on runtimes where the provider must be registered.
            TryRegisterCodePages();
            // Makes the Chinese console text print correctly.
            Console.OutputEncoding = Encoding.UTF8;
            Console.WriteLine("=========================================");
            Console.WriteLine("  War3Map 脚本检查器 v" + Updater.CurrentVersion + "  (卡顿 / 崩图 / 泄露)");
            Console.WriteLine("=========================================");
            string target = null;
            // The first argument that matches no switch becomes the target, and later unmatched
            // arguments are ignored. Switches that take a value consume the next argument through
            // ++i, so that value is never mistaken for the target.
            for (int i = 0; i < args.Length; i++)
            {
                string a = args[i];
                if (a == "--nopause" || a == "-q") _noPause = true;
                else if (a == "--qa") _qa = true;
                else if (a == "--交互自测" || a == "--selftest") _selfTest = true;
                else if (a == "--noopen") _noOpen = true;
                else if (a == "--检查更新" || a == "--check-update" || a == "--更新") _checkUpdate = true;
                else if (a == "--no-update" || a == "--不检查更新") _noUpdate = true;
                else if (a == "--更新自测" || a == "--update-selftest" || a.StartsWith("--更新自测=", StringComparison.Ordinal))
                {
                    _updateSelfTest = true;
                    // For example, "--更新自测=ABC" has '=' at index 6, which gives "ABC". Without
                    // '=', the next argument is used instead.
                    int eq = a.IndexOf('=');
                    if (eq >= 0) _updateTestUrl = a.Substring(eq + 1);
                    else if (i + 1 < args.Length && !args[i + 1].StartsWith("--", StringComparison.Ordinal)) _updateTestUrl = args[++i];
                }
                else if (a == "--apply") _updateApply = true;
                else if (a == "--web" || a == "--交互") _webOn = true;
                else if (a == "--noweb" || a == "--无交互") _webOff = true;
                else if ((a == "--out" || a == "-o") && i + 1 < args.Length) _outDir = args[++i];
                else if (a == "--nokeep") _keep = false;
                else if (a.StartsWith("--豁免", StringComparison.Ordinal))
                    _exempt = a.Length > 4 ? a.Substring(4).TrimStart('=', ':') : (i + 1 < args.Length ? args[++i] : "");
                else if (a == "--无豁免") _exempt = "!none";
                else if (a == "--keep") _keep = true;
                else if (target == null) target = a;
            }
            // Example: passing "--noopen" alone sets _web to false, while adding "--web" switches
            // it back on.
            if (_webOn) _web = true;
            else if (_webOff) _web = false;
            else _web = !_noOpen;

            // Runs before any update mode, so the leftovers from a previous self-update are
            // removed first.
            Updater.CleanupOldFiles();
            // The update modes return their own exit code and never reach the analysis.
            if (_updateSelfTest) return Updater.SelfTestUpdate(_updateTestUrl, _updateApply);
            if (_checkUpdate) return Updater.CheckInteractively();
            // The background check starts only for a plain interactive run; any of the five
            // switches suppresses it.
            if (!_noUpdate && !_noOpen && !_noPause && !_qa && !_selfTest) Updater.StartBackgroundCheck(args);

            // A non-null target sends SelfTest into the end-to-end test on real input, and null
            // runs the synthetic test.
            if (_selfTest) return SelfTest(target);
            if (_qa)
            {
                // Without a target, the sample script next to the executable is used. Qa can
                // return 2, but the combined result is always 0 or 1.
                int qa = Qa(target != null ? target : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "示例", "示例脚本.j"));
                // The synthetic self-test also runs after QA, and either failure makes the exit
                // code 1.
                int st = SelfTest(null);
                return (qa != 0 || st != 0) ? 1 : 0;
            }

            // Starts before any analysis so that RunOne sees WebUi.Port and registers a session
            // per report. If starting fails, the run falls back to static reports.
            if (_web)
            {
                if (WebUi.Start()) Console.WriteLine("本地交互服务: " + WebUi.UrlRoot);
                else _web = false;
            }

            // With no argument the user picks a file; cancelling exits with code 1.
            if (target == null)
            {
                using (OpenFileDialog dlg = new OpenFileDialog())
                {
                    dlg.Title = "选择要检查的地图 (.w3x / .w3m) 或 JASS 脚本 (war3map.j / war3map.txt)";
                    dlg.Filter = "地图文件 *.w3x;*.w3m;*.w3n|*.w3x;*.w3m;*.w3n|JASS 脚本 war3map.j|*.j;*.txt;*.jass|所有文件|*.*";
                    if (dlg.ShowDialog() != DialogResult.OK)
                    {
                        Console.WriteLine("已取消。");
                        Pause();
                        return 1;
                    }
                    target = dlg.FileName;
                }
            }

            // The extension is lower-cased, so ".W3X" also counts as a map package. Any other
            // existing file is treated as a script.
            if (File.Exists(target))
            {
                string ext = Path.GetExtension(target).ToLowerInvariant();
                if (ext == ".w3x" || ext == ".w3m" || ext == ".w3n") RunMap(target);
                else RunOne(target);
            }
            else if (Directory.Exists(target))
            {
                List<string> scripts = new List<string>();
                // Searches recursively. Every war3map.j, war3map.txt or *.j file gets its own
                // RunOne and therefore its own report.
                foreach (string f in Directory.GetFiles(target, "*", SearchOption.AllDirectories))
                {
                    string nm = Path.GetFileName(f).ToLowerInvariant();
                    if (nm == "war3map.j" || nm == "war3map.txt" || f.ToLowerInvariant().EndsWith(".j")) scripts.Add(f);
                }
                // Zero matches exit with code 2 before any report is written.
                if (scripts.Count == 0)
                {
                    Console.WriteLine("[错误] 该文件夹里没找到 war3map.j / war3map.txt。");
                    Pause();
                    return 2;
                }
                Console.WriteLine("在文件夹中找到 " + scripts.Count + " 个脚本，逐个检查。");
                foreach (string s in scripts) RunOne(s);
            }
            else
            {
                Console.WriteLine("[错误] 路径不存在: " + target);
                Pause();
                return 2;
            }

            // Shows the background update result, if any, only after all reports are done.
            Updater.ShowPendingIfAny();
            Console.WriteLine();
            // With the web service on and at least one session registered, Main never returns. The
            // loop keeps the process, and with it the local service, alive until the window is
            // closed.
            if (_web && WebUi.Count > 0)
            {
                Console.WriteLine("【交互式豁免】报告页已在本地服务上跑着：");
                Console.WriteLine("    " + WebUi.UrlRoot);
                Console.WriteLine("  在页面上勾选结论右边的「豁免」+ 填理由 → 直接写进 豁免\\<地图>.txt，报告与磁盘上的 html 一起刷新。");
                Console.WriteLine("  不需要了就关掉本窗口（档案已经存好，下次检测照旧生效）。");
                if (!_noOpen)
                {
                    // Opens the service root, which lists every session, rather than a single
                    // report file.
                    try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(WebUi.UrlRoot) { UseShellExecute = true }); }
                    catch { Console.WriteLine("(自动打开浏览器失败，请手动打开上面的地址)"); }
                }
                while (true) Thread.Sleep(1000);
            }
            Console.WriteLine("全部完成。");
            Pause();
            return 0;
        }

        /// <summary>报告目录：--out 优先，其次程序目录下「输出目录.txt」里写的路径，都没有就用「检测结果」。</summary>
        public static string ResolveOutDir()
        {
            // Precedence is --out, then the first line of 输出目录.txt, then 检测结果 under the program
            // folder. A relative path in the file is resolved against the program folder; for
            // example "out" becomes BaseDirectory\out. A rooted path is used as-is.
            string dir = _outDir;
            if (dir == null || dir.Length == 0)
            {
                try
                {
                    string cfg = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "输出目录.txt");
                    if (File.Exists(cfg))
                    {
                        string t = File.ReadAllText(cfg, Encoding.UTF8).Trim();
                        if (t.Length > 0) dir = Path.IsPathRooted(t) ? t : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, t);
                    }
                }
                catch { }
            }
            if (dir == null || dir.Length == 0) dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "检测结果");
            // A failure to create the folder is swallowed here. RunOne catches the write failure
            // later and saves next to the input instead.
            try { Directory.CreateDirectory(dir); } catch { }
            return dir;
        }

        static void RunMap(string path)
        {
            Console.WriteLine();
            Console.WriteLine("-----------------------------------------");
            Console.WriteLine("检查地图: " + path);
            Console.WriteLine("-----------------------------------------");
            // A non-empty result means the package is the small link file of an lni project.
            // Analysis then reads the project folder and returns early, with no unpacking and no
            // cleanup.
            string lni = MapPack.FindLniProject(path);
            if (lni.Length > 0)
            {
                Console.WriteLine("[提示] 这是 w3x2lni 工程里的 .w3x 链接文件（很小），已自动改用工程目录（真源）:");
                Console.WriteLine("       " + lni);
                MapPackResult lp = MapPack.FromLniProject(lni);
                // Errors are printed and the method returns without throwing, so a folder run
                // would continue with the other inputs.
                if (!lp.Ok) { Console.WriteLine("[错误] " + lp.Error); Pause(); return; }
                RunOne(lp.JPath, lp);
                return;
            }
            // Unpacks into the resolved output folder, or into a temporary folder when _keep is
            // false.
            MapPackResult pack = MapPack.Import(path, ResolveOutDir(), _keep);
            if (!pack.Ok) { Console.WriteLine("[错误] " + pack.Error); Pause(); return; }
            Console.WriteLine("解包目录: " + pack.UnpackDir + (pack.Kept ? "" : "（临时目录，分析完自动清理）"));
            Console.WriteLine("已解出 : " + string.Join("、", pack.Extracted.ToArray()));
            foreach (string note in pack.Notes) Console.WriteLine("[警告] " + note);
            try
            {
                // 同目录下有同名 lni 工程 → 提醒它可能比包更新
                string proj = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(path)) ?? "", Path.GetFileNameWithoutExtension(path));
                // Looks for a sibling folder named after the package that contains map\war3map.j.
                // Notes is an array, so it is rebuilt with the tip appended; RunOne joins those
                // notes into SrcNote for the report.
                if (Directory.Exists(Path.Combine(proj, "map")) && File.Exists(Path.Combine(proj, "map", "war3map.j")))
                {
                    string tip = "同目录发现 lni 工程「" + Path.GetFileName(proj) + "」，它通常比 .w3x 包版本更新；";
                    tip += "想按最新源检查，把那个文件夹直接拖到本工具即可。";
                    Console.WriteLine("[提示] " + tip);
                    List<string> notes = new List<string>(pack.Notes);
                    notes.Add(tip);
                    pack.Notes = notes.ToArray();
                }
            }
            catch { }
            // The script path comes from the unpacked package, and the pack is passed along so
            // RunOne can use its wtg path, object table and label.
            RunOne(pack.JPath, pack);
            if (!pack.Kept)
            {
                // Runs after RunOne has written the report; RunOne's fallback never saves into a
                // temporary unpack folder.
                try { Directory.Delete(pack.UnpackDir, true); } catch { }
            }
        }

        /// <summary>有 System.Text.Encoding.CodePages 时注册它（GBK 等代码页要靠它）；没有就算了。</summary>
        static void TryRegisterCodePages()
        {
            try
            {
                // Found through reflection, so the program runs whether or not the code-pages
                // assembly is present. Each missing step returns quietly.
                Type t = Type.GetType("System.Text.CodePagesEncodingProvider, System.Text.Encoding.CodePages");
                if (t == null) return;
                PropertyInfo inst = t.GetProperty("Instance", BindingFlags.Static | BindingFlags.Public);
                if (inst == null) return;
                object provider = inst.GetValue(null, null);
                if (provider == null) return;
                // Finds the one-parameter RegisterProvider by scanning instead of binding it at
                // compile time.
                foreach (MethodInfo mi in typeof(Encoding).GetMethods())
                {
                    if (mi.Name == "RegisterProvider" && mi.GetParameters().Length == 1)
                    {
                        mi.Invoke(null, new object[] { provider });
                        return;
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Returns 2 when the sample is missing or unreadable, 1 on any count mismatch and 0 on a
        /// full match.
        /// </summary>
        static int Qa(string path)
        {
            Console.WriteLine("== QA 回归自检 ==");
            Console.WriteLine("样本: " + path);
            if (!File.Exists(path)) { Console.WriteLine("QA FAIL: 样本文件不存在"); return 2; }
            string text;
            try { text = ReadSmart(path); }
            catch (Exception ex) { Console.WriteLine("QA FAIL: 读取失败 " + ex.Message); return 2; }
            // CRLF and lone CR are both normalised to LF before splitting, the same way RunOne
            // does. A trailing newline therefore produces one extra empty element, and that
            // element is included in QA_LINES.
            string[] lines = text.Replace("\r\n", "\n").Replace("\r", "\n").Split('\n');
            Model m = new Model();
            m.FilePath = path;
            m.L = lines;
            Parser.Build(m);
            List<Finding> findings = new List<Finding>();
            // Only Analyzer.Run is applied. Trigger rules, exemptions and the hotspot pass are
            // not, so the baseline reflects the analyzer output for the sample alone.
            Analyzer.Run(m, findings);
            int hi = 0, mid = 0, low = 0, inf = 0;
            // Any severity other than the three named labels is counted as info.
            foreach (Finding f in findings) { if (f.Severity == "高危") hi++; else if (f.Severity == "中危") mid++; else if (f.Severity == "低危") low++; else inf++; }
            bool okLines = lines.Length == QA_LINES;
            bool okFuncs = m.Funcs.Count == QA_FUNCS && m.Triggers.Count == QA_TRIGGERS;
            bool okSev = hi == QA_HI && mid == QA_MID && low == QA_LOW && inf == QA_INFO;
            bool ok = okLines && okFuncs && okSev;
            Console.WriteLine("行数   " + lines.Length + "  (期望 " + QA_LINES + ")  " + (okLines ? "OK" : "!!"));
            Console.WriteLine("函数   " + m.Funcs.Count + "  (期望 " + QA_FUNCS + ")   触发器 " + m.Triggers.Count + "  (期望 " + QA_TRIGGERS + ")  " + (okFuncs ? "OK" : "!!"));
            Console.WriteLine("发现   高危 " + hi + " / 中危 " + mid + " / 低危 " + low + " / 提示 " + inf + "  (期望 " + QA_HI + " / " + QA_MID + " / " + QA_LOW + " / " + QA_INFO + ")  " + (okSev ? "OK" : "!!"));
            Console.WriteLine(ok ? "QA PASS" : "QA FAIL");
            return ok ? 0 : 1;
        }

        // ============================================================
        //  交互自测（报告页勾选豁免 ↔ 豁免档案）
        //  RunOne → WebUi.Add → 报告页内嵌 window.__EXAPI → 点「豁免」等于 POST /api/exempt，
        //  然后逐条断言：add 写档案 + 报告计数 -1 / 命中那条从报警移进「八、已豁免」、
        //  取消后计数回滚、档案按字节级复原。
        //  豁免档案用独立临时名，_noOpen / _noPause / _outDir 只在本进程内设，报告落到临时目录。
        // ============================================================
        private static int _stFail = 0;
        /// <summary>
        /// Prints one assertion result and adds to the shared failure counter, which each self-test
        /// resets to 0 at its start.
        /// </summary>
        private static void St(bool ok, string name, string detail)
        {
            // The detail is appended after a full-width space, and only when it is non-empty.
            Console.WriteLine((ok ? "  OK   " : "  FAIL ") + name + (detail.Length > 0 ? "\u3000[" + detail + "]" : ""));
            if (!ok) _stFail++;
        }
        /// <summary>
        /// Counts non-overlapping occurrences by jumping past each match; for example, "aaaa" with
        /// "aa" gives 2. A null or empty haystack gives 0.
        /// </summary>
        private static int Cnt(string hay, string needle)
        {
            if (hay == null || hay.Length == 0) return 0;
            int n = 0, i = 0;
            while ((i = hay.IndexOf(needle, i, StringComparison.Ordinal)) >= 0) { n++; i += needle.Length; }
            return n;
        }
        // 自测直接向本机服务发请求。
        private static string HttpRq(string url, string method, string body)
        {
            // Any exception, including the WebException that GetResponse throws for an error
            // status, comes back as a string starting with "!!HTTP错误". The assertions then fail
            // instead of the test aborting.
            try
            {
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
                req.Proxy = null;                     // 显式走直连：环境里若配了系统代理，127.0.0.1 会被转发到代理上，断言通不过
                req.Method = method;
                // Both timeouts are in milliseconds, so the limit is 180 s.
                req.Timeout = 180000; req.ReadWriteTimeout = 180000;   // 真实素材扫一遍要几十秒，给足
                if (body != null)
                {
                    req.ContentType = "application/x-www-form-urlencoded";
                    byte[] b = Encoding.UTF8.GetBytes(body);
                    req.ContentLength = b.Length;
                    // ContentLength is set before the request stream is opened and the form body
                    // is written.
                    using (Stream st = req.GetRequestStream()) st.Write(b, 0, b.Length);
                }
                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                using (Stream st = resp.GetResponseStream())
                using (StreamReader sr = new StreamReader(st, Encoding.UTF8)) return sr.ReadToEnd();
            }
            catch (Exception ex) { return "!!HTTP错误: " + ex.Message; }
        }
        private static string HttpGet(string url) { return HttpRq(url, "GET", null); }
        private static string HttpPost(string url, string body) { return HttpRq(url, "POST", body); }
        private static byte[] ReadBytes(string f)
        {
            // A missing or locked file gives an empty array, so SameBytes reports a mismatch
            // instead of throwing.
            try { return File.ReadAllBytes(f); } catch { return new byte[0]; }
        }
        private static bool SameBytes(byte[] a, byte[] b)
        {
            // Compares the lengths first, then each byte in order.
            if (a.Length != b.Length) return false;
            for (int i = 0; i < a.Length; i++) if (a[i] != b[i]) return false;
            return true;
        }
        // 报告卡片头部的计数徽章：<div class="card wk"><b>1</b><span>高危</span></div>
        private static int CardNum(string html, string label)
        {
            // Returns -1 when the badge for that label is absent. Sum4 adds the four results, so
            // each missing badge lowers the sum by 1; all four missing gives -4.
            Match m = Regex.Match(html, "<div class=\"card[^\"]*\"><b>(\\d+)</b><span>" + Regex.Escape(label) + "</span>");
            return m.Success ? int.Parse(m.Groups[1].Value) : -1;
        }
        private static int Sum4(string html) { return CardNum(html, "高危") + CardNum(html, "中危") + CardNum(html, "低危") + CardNum(html, "提示"); }
        private static int IgnoredCount(string html)
        {
            // Returns -1 when the page has no ignored line at all. Rollback checks use "<= 0" so
            // that both absent and 0 pass.
            Match m = Regex.Match(html, "本次已忽略 (\\d+) 条");
            return m.Success ? int.Parse(m.Groups[1].Value) : -1;     // -1=这页根本没出「已忽略」
        }
        private static string FirstTitle(string html)
        {
            // The lazy match takes only the first title span on the page, which is the first card
            // in page order.
            Match m = Regex.Match(html, "<span class=\"ttl\">(.*?)</span>");
            return m.Success ? m.Groups[1].Value : "";
        }
        /// <summary>
        /// Counts every card in the 泄露 category, including the hotspot card, because HotIdx finds
        /// that card under the same attribute.
        /// </summary>
        private static int LeakCards(string html) { return Regex.Matches(html, "data-cat=\"泄露\" data-idx=\"").Count; }
        // 报告页按序号取一张结论卡的整段内容（到下一张卡 / 下一节 / 文末为止）
        private static string BlockOf(string html, string idx)
        {
            // The lookahead ends a card at the next card div, the next h2 section or the end of
            // the page. Singleline lets '.' cross line breaks, and the index text is inserted
            // without escaping.
            Match m = Regex.Match(html, "<div class=\"fd [^\"]*\"[^>]*data-idx=\"" + idx + "\">(.*?)(?=<div class=\"fd |<h2>|\\z)", RegexOptions.Singleline);
            return m.Success ? m.Value : "";
        }
        /// <summary>
        /// Returns the index of the first leak card whose block contains the hotspot label, or ""
        /// when the page has none.
        /// </summary>
        private static string HotIdx(string html)     // 「累积热点榜」(汇总项)那张卡的序号
        {
            foreach (Match m in Regex.Matches(html, "data-cat=\"泄露\" data-idx=\"(\\d+)\""))
                if (BlockOf(html, m.Groups[1].Value).IndexOf("累积热点榜", StringComparison.Ordinal) >= 0) return m.Groups[1].Value;
            return "";
        }
        /// <summary>
        /// Returns the first leak card that is not the hotspot board, or "" when only the board or
        /// nothing is left.
        /// </summary>
        private static string FirstLeakIdx(string html) { foreach (Match m in Regex.Matches(html, "data-cat=\"泄露\" data-idx=\"(\\d+)\"")) { string i = m.Groups[1].Value; if (BlockOf(html, i).IndexOf("累积热点榜", StringComparison.Ordinal) < 0) return i; } return ""; }
        // 报告页折叠框里某一类 checkbox 的 data-kind 值（取第一个出现的；拿来自测整类豁免）
        private static string FirstKindOf(string html)
        {
            // 11 is the length of the text data-kind=" plus its opening quote, so i lands on the
            // first character of the value. A missing closing quote, or an empty value, gives "".
            int i = html.IndexOf("data-kind=\"", StringComparison.Ordinal);
            if (i < 0) return "";
            i += 11; int j = html.IndexOf('"', i);
            return (j > i) ? html.Substring(i, j - i) : "";
        }

        private static List<string> ExIds(string html)
        {
            var list = new List<string>();
            // Accepts exactly 8 lowercase hex characters per id attribute.
            foreach (Match m in Regex.Matches(html, "data-exid=\"([0-9a-f]{8})\"")) list.Add(m.Groups[1].Value);
            return list;
        }
        private static int RuleLines(string text)
        {
            int n = 0;
            // Counts lines that are non-empty after trimming and do not start with '#'. The
            // initial profile, which holds one comment and a blank line, counts as 0.
            foreach (string raw in text.Replace("\r\n", "\n").Split('\n'))
            {
                string l = raw.Trim();
                if (l.Length > 0 && !l.StartsWith("#")) n++;
            }
            return n;
        }

        /// <summary>
        /// 交互自测 · 真实素材端到端。
        /// 与合成样本自测（<see cref="SelfTest"/>(null)）的区别：那个只证明「代码自洽」；
        /// 这个拿指定素材真跑一遍 RunOne → 报告页内嵌脚本 → POST /api/exempt 写档案 →
        /// 重新渲染 → 新页面，断言「结论数 / 严重度 / 「已忽略 N 条」 / 八、已豁免 / 豁免筛选 / 档案」全对上。
        ///
        /// 豁免档案走独立临时名，报告目录指向临时目录，跑完清掉。
        /// </summary>
        static int SelfTestReal(string target)
        {
            Console.WriteLine();
            Console.WriteLine("== 交互自测 · 真实素材端到端 ==");
            Console.WriteLine("素材: " + target);
            // Counter reset, so failures from an earlier run in the same process are not counted
            // again.
            _stFail = 0;
            // The same temp root as the synthetic test. It is deleted and recreated, so the report
            // folder starts empty.
            string root = Path.Combine(Path.GetTempPath(), "War3MapChecker_交互自测");
            try { if (Directory.Exists(root)) Directory.Delete(root, true); } catch { }
            try { Directory.CreateDirectory(root); } catch { }
            string prof = "交互自测临时";
            string pf = Exempt.ProfilePath(prof);            // 豁免\交互自测临时.txt
            try { if (File.Exists(pf)) File.Delete(pf); } catch { }
            // 一行不剩 → 档案只剩这一行描述注释 = 字节级初始态（验收「不动注释行 / BOM」）
            byte[] EMPTY = new UTF8Encoding(true).GetBytes("# 交互自测临时档案（跑完自动删）\r\n\r\n");
            try { File.WriteAllBytes(pf, EMPTY); } catch (Exception ex) { Console.WriteLine("FAIL  建不了临时豁免档案: " + ex.Message); return 1; }
            // 只在本进程内改全局开关 → 报告页用临时豁免档案、不开浏览器、不垫「按任意键」、渲到 root\报告
            _exempt = prof; _noOpen = true; _noPause = true;
            // ResolveOutDir then returns root\报告, so the reports never touch the real output
            // folder.
            _outDir = Path.Combine(root, "报告");
            // Forced on regardless of the switches, so RunOne registers the report as session 0.
            _web = true;
            if (!WebUi.Start()) { Console.WriteLine("FAIL  本机服务起不来（端口被拦？）"); return 1; }

            string root0 = WebUi.UrlRoot;
            try
            {
                // The same dispatch by extension as in Main, but a folder contributes only one
                // script, so there is exactly one session.
                if (File.Exists(target))
                {
                    string e2 = Path.GetExtension(target).ToLowerInvariant();
                    if (e2 == ".w3x" || e2 == ".w3m" || e2 == ".w3n") RunMap(target);
                    else RunOne(target);
                }
                else if (Directory.Exists(target))
                {
                    // 文件夹 → 只挑一份脚本（war3map.j / war3map.txt 优先，否则第一个 .j）
                    string pick = null, any = null;
                    foreach (string f in Directory.GetFiles(target, "*", SearchOption.AllDirectories))
                    {
                        string nm = Path.GetFileName(f).ToLowerInvariant();
                        // war3map.j or war3map.txt ends the search at once. Otherwise the first .j
                        // file in enumeration order is kept as the fallback.
                        if (nm == "war3map.j" || nm == "war3map.txt") { pick = f; break; }
                        if (any == null && f.ToLowerInvariant().EndsWith(".j")) any = f;
                    }
                    if (pick == null) pick = any;
                    if (pick == null) { Console.WriteLine("FAIL  该文件夹里没找到 war3map.j / 脚本"); return 1; }
                    Console.WriteLine("(文件夹里只取第一个入口脚本: " + pick + ")");
                    RunOne(pick);
                }
                else { Console.WriteLine("FAIL  路径不存在: " + target); return 1; }
            }
            catch (Exception ex) { Console.WriteLine("FAIL  分析真实素材时异常: " + ex.Message); return 1; }

            Console.WriteLine("---- 断言 ----");
            // The assertions below address the report as s=0, so at least one session is required.
            St(WebUi.Count >= 1, "登记了报告（s=0 可直接访问）", "Count=" + WebUi.Count);
            if (WebUi.Count < 1) { Console.WriteLine("交互自测 FAIL"); return 1; }
            string urlR = HttpGet(root0 + "r/0/");
            // An unreachable page ends the test with code 1, because every later assertion depends
            // on the page.
            if (urlR.StartsWith("!!HTTP错误", StringComparison.Ordinal)) { Console.WriteLine("FAIL  页面取不到: " + urlR); return 1; }
            St(urlR.IndexOf("window.__EXAPI") >= 0, "报告页带交互脚本", "len=" + urlR.Length);
            int bars = Cnt(urlR, "class=\"exbar\"");
            // s0 is the starting severity total and e0 the starting ignored count. e0 must be 0,
            // because the profile was just written empty.
            int s0 = Sum4(urlR), e0 = IgnoredCount(urlR);
            St(bars > 0, "结论卡片上有「豁免」控件", "卡片=" + bars);
            St(e0 == 0, "豁免前「本次已忽略」= 0", "实际 " + e0);
            // With no exemption controls, none of the add or delete steps can run.
            if (bars == 0) { Console.WriteLine("交互自测 FAIL"); return 1; }

            // 「累积热点榜」(汇总项)那张卡：既没有豁免控件，直接 POST 豁免它也要被拒。
            // 素材里没有热点榜就跳过这几条。
            string hotIdx = HotIdx(urlR);
            // The hotspot board is derived from other findings. A direct POST for it must be
            // rejected, and the profile must still hold zero rules.
            if (hotIdx.Length > 0)
            {
                string hb = BlockOf(urlR, hotIdx);
                St(hb.IndexOf("class=\"exbar\"", StringComparison.Ordinal) < 0, "热点榜卡上没有「豁免」控件", "idx=" + hotIdx);
                St(hb.IndexOf("汇总项：", StringComparison.Ordinal) >= 0, "热点榜卡上有「汇总项」提示文案", "");
                // Form fields: s is the session index, op the operation, idx the card index and
                // rsn the reason. The reason is URL-escaped, so the Chinese text survives.
                string rHot = HttpPost(root0 + "api/exempt", "s=0&op=add&idx=" + hotIdx + "&rsn=" + Uri.EscapeDataString("试试关掉榜"));
                St(rHot.IndexOf("\"ok\":false") >= 0, "直接给热点榜发豁免被拒", rHot);
                St(RuleLines(File.Exists(pf) ? File.ReadAllText(pf, Encoding.UTF8) : "") == 0, "被拒后档案没被改动", "");
            }
            else Console.WriteLine("  (本素材没有累积热点榜，跳过汇总项断言)");

            string title0 = FirstTitle(urlR);
            // Exempts card 0. The response must contain ok:true and the title read from the page
            // before the change.
            string r1 = HttpPost(root0 + "api/exempt", "s=0&op=add&idx=0&rsn=" + Uri.EscapeDataString("真实素材自测"));
            St(r1.IndexOf("\"ok\":true") >= 0 && r1.IndexOf(title0) >= 0, "add：豁免第 1 条结论", r1);
            string txt1 = File.Exists(pf) ? File.ReadAllText(pf, Encoding.UTF8) : "";
            St(txt1.IndexOf("理由 = 真实素材自测") >= 0, "理由原样写进档案（UTF-8 往返）", "");
            // Exactly one rule line confirms that a single add wrote a single rule.
            St(RuleLines(txt1) == 1, "档案里恰好 1 条规则", "规则行=" + RuleLines(txt1));

            string url0 = HttpGet(root0 + "r/0/");
            // hotAfter is 1 only when the page had a board and it vanished after the exemption.
            // The expected severity total then drops by 2; for example, 10 becomes 8.
            int hotMain = (Cnt(urlR, "累积热点榜") >= 1) ? 1 : 0, hotAfter = (Cnt(url0, "累积热点榜") == 0) ? hotMain : 0;
            St(IgnoredCount(url0) == 1, "头部「已忽略」0 → 1", "实际 " + IgnoredCount(url0));
            // The card count drops by exactly one even when the board vanishes, because the board
            // card carries no exemption control.
            St(Cnt(url0, "class=\"exbar\"") == bars - 1, "结论卡片数 -1" + (hotAfter > 0 ? "（热点榜随之收掉，但它本来就没有勾选框）" : ""), bars + " → " + Cnt(url0, "class=\"exbar\""));
            St(Cnt(url0, "<h2>八、已豁免") == 1, "文末「八、已豁免」出现该条", "");
            St(Cnt(url0, "data-f=\"豁免\"") == 1 && Cnt(url0, "data-cat=\"豁免\"") == 1, "已豁免的结论归入顶部「豁免」筛选分类", "");
            St(Sum4(url0) == s0 - 1 - hotAfter, "严重度卡片按最终结论重排", s0 + " → " + Sum4(url0));
            List<string> ids = ExIds(url0);
            St(ids.Count == 1, "「八、已豁免」带取消按钮", "exid=" + ids.Count);
            // The delete uses the exid shown in the exempted section. Without one, the empty
            // response fails the next assertion.
            string rDel = ids.Count > 0 ? HttpPost(root0 + "api/exempt", "s=0&op=del&exid=" + ids[0]) : "";
            St(rDel.IndexOf("\"ok\":true") >= 0, "del：取消豁免", rDel);
            string urlBack = HttpGet(root0 + "r/0/");
            // "<= 0" on the ignored count accepts both an absent ignored line and a zero.
            St(Cnt(urlBack, "class=\"exbar\"") == bars && Sum4(urlBack) == s0 && IgnoredCount(urlBack) <= 0 && Cnt(urlBack, "<h2>八、已豁免") == 0, "取消后卡片数 / 严重度 / 八节全回滚", "卡片 " + Cnt(urlBack, "class=\"exbar\"") + "，已忽略=" + IgnoredCount(urlBack));
            St(Cnt(urlBack, "data-f=\"豁免\"") == 0 && Cnt(urlBack, "data-cat=\"豁免\"") == 0, "取消后「豁免」按钮/分类卡片一起收掉", "");
            St(RuleLines(File.Exists(pf) ? File.ReadAllText(pf, Encoding.UTF8) : "") == 0, "档案里那条规则已删掉", "");
            // Removing the only rule must restore the original bytes, including the BOM and the
            // trailing empty line.
            bool byteBack = SameBytes(ReadBytes(pf), EMPTY);
            St(byteBack, "档案字节级复原（BOM / 尾空行都不动）", "现在 " + ReadBytes(pf).Length + " 字节 / 原 " + EMPTY.Length + " 字节");

            // —— 整类豁免：报告页「通用豁免」折叠框 → api/exempt op=addkind / delkind ——
            string urlRk = HttpGet(root0 + "r/0/");
            // Uses the first category offered in the collapsed box. The whole-kind checks below
            // run only when the page offers at least one category.
            string kind0 = FirstKindOf(urlRk);
            St(urlRk.IndexOf("<details class=\"exkind\"") >= 0 && kind0.Length > 0, "报告页有「通用豁免」折叠框（默认不展开）", (urlRk.IndexOf("<details class=\"exkind\" open") >= 0 ? "却默认展开了/" : "") + (kind0.Length > 0 ? kind0 : "没归出任何类别"));
            if (kind0.Length > 0)
            {
                int bars0 = Cnt(urlRk, "class=\"exbar\"");
                string ra = HttpPost(root0 + "api/exempt", "s=0&op=addkind&kind=" + Uri.EscapeDataString(kind0) + "&rsn=" + Uri.EscapeDataString("自测整类"));
                St(ra.IndexOf("\"ok\":true") >= 0, "勾「" + kind0 + "」→ 写入整类豁免", ra);
                St((File.Exists(pf) ? File.ReadAllText(pf, Encoding.UTF8) : "").IndexOf("写法 = " + kind0) >= 0, "档案里出现「写法 = " + kind0 + "」行", "");
                string urlA = HttpGet(root0 + "r/0/");
                // Whole-kind exemption must remove at least one alert card, so the chosen kind
                // needs current hits.
                St(Cnt(urlA, "class=\"exbar\"") < bars0, "整类豁免后报警卡片变少", bars0 + " → " + Cnt(urlA, "class=\"exbar\""));
                St(Cnt(urlA, "data-cat=\"豁免\"") >= 1 && urlA.IndexOf("写法 = ") >= 0, "这一类结论进了「豁免」分类且写明命中规则", "");
                St(Cnt(urlA, "data-kind=\"" + kind0 + "\" checked") == 1, "该类别回显为已勾选", "");
                string rd = HttpPost(root0 + "api/exempt", "s=0&op=delkind&kind=" + Uri.EscapeDataString(kind0));
                St(rd.IndexOf("\"ok\":true") >= 0, "delkind：取消整类豁免", rd);
                string urlD = HttpGet(root0 + "r/0/");
                St(Cnt(urlD, "class=\"exbar\"") == bars0 && Cnt(urlD, "data-cat=\"豁免\"") == 0, "取消后卡片数 / 豁免分类回滚", "卡片 " + Cnt(urlD, "class=\"exbar\""));
                // The kind rule is removed with delkind, and the file must again match the initial
                // bytes.
                St(SameBytes(ReadBytes(pf), EMPTY), "整类豁免增删后档案字节级复原", "现在 " + ReadBytes(pf).Length + " 字节 / 原 " + EMPTY.Length + " 字节");
            }

            // Deletes the temporary profile and the temp root; failures are ignored.
            try { if (File.Exists(pf)) File.Delete(pf); } catch { }
            try { Directory.Delete(root, true); } catch { }
            Console.WriteLine(_stFail == 0 ? "交互自测 PASS" : ("交互自测 FAIL（" + _stFail + " 项）"));
            return _stFail == 0 ? 0 : 1;
        }

        static int SelfTest(string realTarget = null)
        {
            // 指定了真实素材(.w3x/文件夹) → 走「报告页勾选 ↔ 豁免档案」端到端交互自测（拿素材真跑一遍，而不是合成样本）。
            if (!string.IsNullOrEmpty(realTarget)) return SelfTestReal(realTarget);
            Console.WriteLine();
            Console.WriteLine("== 交互自测（报告页勾选豁免 ↔ 豁免档案）==");
            _stFail = 0;
            string root = Path.Combine(Path.GetTempPath(), "War3MapChecker_交互自测");
            try { if (Directory.Exists(root)) Directory.Delete(root, true); } catch { }
            try { Directory.CreateDirectory(root); } catch { }
            string prof = "交互自测临时";
            // The temporary profile name is shared with the real-input test, and any leftover file
            // is deleted first.
            string pf = Exempt.ProfilePath(prof);            // 豁免\交互自测临时.txt（自测档案与既有档案命名不冲突）
            try { if (File.Exists(pf)) File.Delete(pf); } catch { }
            byte[] EMPTY = new UTF8Encoding(true).GetBytes("# 交互自测临时档案（跑完自动删）\r\n\r\n");

            try { File.WriteAllBytes(pf, EMPTY); } catch (Exception ex) { Console.WriteLine("FAIL  建不了临时豁免档案: " + ex.Message); return 1; }

            // The synthetic test needs the sample script in the program folder and fails at once
            // without it.
            string sample = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "示例", "示例脚本.j");
            if (!File.Exists(sample)) { Console.WriteLine("FAIL  找不到示例脚本: " + sample); return 1; }
            string other = Path.Combine(root, "自测脚本B.j");
            // Script B is written without a BOM; RunOne reads it through ReadSmart like any other
            // input.
            File.WriteAllText(other, SELF_B, new UTF8Encoding(false));

            // 只在本进程内改全局 → 不开浏览器、不垫「按任意键」、报告渲到临时目录
            _exempt = prof; _noOpen = true; _noPause = true;
            _outDir = Path.Combine(root, "报告");
            _web = true;
            if (!WebUi.Start()) { Console.WriteLine("FAIL  本机服务起不来（端口被拦？）"); return 1; }
            string root0 = WebUi.UrlRoot;

            // This call order makes the sample session 0 and script B session 1, and every s= in
            // the assertions relies on it.
            RunOne(sample);
            RunOne(other);

            Console.WriteLine("---- 断言 ----");
            // Exactly two sessions are expected, one per RunOne.
            St(WebUi.Count == 2, "登记两份报告", "Count=" + WebUi.Count);
            if (WebUi.Count < 2) { Console.WriteLine("交互自测 FAIL"); return 1; }

            // 本机服务的根与两份报告页
            string root1 = HttpGet(root0);
            string url0 = HttpGet(root0 + "r/0/");
            string url1 = HttpGet(root0 + "r/1/");
            St(root1.IndexOf("/r/0/") >= 0 && root1.IndexOf("/r/1/") >= 0, "根地址列出两份报告", "len=" + root1.Length);
            St(url0.IndexOf("window.__EXAPI") >= 0 && url1.IndexOf("window.__EXAPI") >= 0, "报告页带交互脚本", "");
            // Checks that the page script actually shows the reason box and save button once a
            // card is ticked.
            St(url0.IndexOf("r.style.display='inline-block'") >= 0, "勾选后理由框 /「保存豁免」按钮会真正显示", "");
            // B's action function must appear only on r/1/, which shows that the session index
            // selects the right report.
            St(url1.IndexOf("Trig_SelfTestB_Actions") >= 0 && url0.IndexOf("Trig_SelfTestB_Actions") < 0, "s= 序号路由到对应报告", "");

            int bars0 = Cnt(url0, "class=\"exbar\""), bars1 = Cnt(url1, "class=\"exbar\"");
            St(bars0 > 0 && bars1 > 0, "结论卡片上有「豁免」控件", "A=" + bars0 + " B=" + bars1);
            // Unlike the real-input test, this test requires the sample to produce a hotspot
            // board.
            St(Cnt(url0, "累积热点榜") >= 1, "A 报告豁免前有热点榜", "");

            // 「累积热点榜」(汇总项)那张卡：没有勾选框、没有豁免按钮，直接 POST 豁免也要被拒。
            string hotIdx = HotIdx(url0);
            // The board card must carry no exemption control; an empty index also fails this
            // assertion.
            St(hotIdx.Length > 0 && BlockOf(url0, hotIdx).IndexOf("class=\"exbar\"", StringComparison.Ordinal) < 0, "热点榜（汇总项）卡上没有「豁免」控件", "idx=" + hotIdx);
            if (hotIdx.Length > 0)
            {
                string rHot = HttpPost(root0 + "api/exempt", "s=0&op=add&idx=" + hotIdx + "&rsn=" + Uri.EscapeDataString("试试把榜关掉"));
                St(rHot.IndexOf("\"ok\":false") >= 0, "直接给热点榜发豁免被拒（不写出没用的规则）", rHot);
                St(RuleLines(File.Exists(pf) ? File.ReadAllText(pf, Encoding.UTF8) : "") == 0, "被拒后档案没被改动", "");
            }

            // Baselines captured before any change: the severity total of B and the leak card
            // count of A.
            int s1before = Sum4(url1), l0before = LeakCards(url0);
            string title1 = FirstTitle(url1);
            // Exempts card 0 of report B; the response must echo that card's title.
            string rAdd = HttpPost(root0 + "api/exempt", "s=1&op=add&idx=0&rsn=" + Uri.EscapeDataString("自测理由"));
            St(rAdd.IndexOf("\"ok\":true") >= 0 && rAdd.IndexOf(title1) >= 0, "add 命中 B 报告第 0 条", rAdd);

            string txt = File.Exists(pf) ? File.ReadAllText(pf, Encoding.UTF8) : "";
            St(txt.IndexOf("Trig_SelfTestB_Actions") >= 0, "规则写进档案且用的是 s=1 的结论", "");
            St(txt.IndexOf("理由 = 自测理由") >= 0, "理由原样落盘（UTF-8 往返）", "");
            // The written rule must carry the report-page id marker.
            St(txt.IndexOf("报告页ID") >= 0, "规则带「报告页ID」标记", "");
            St(RuleLines(txt) == 1, "档案里恰好 1 条规则", "规则行=" + RuleLines(txt));

            string url1ex = HttpGet(root0 + "r/1/");
            // The same board-vanished adjustment as in the real test, applied to report B.
            int hotBefore = (Cnt(url1, "累积热点榜") >= 1) ? 1 : 0, hotAfter = (Cnt(url1ex, "累积热点榜") == 0) ? hotBefore : 0;
            St(Cnt(url1ex, "class=\"exbar\"") == bars1 - 1, "重渲染后卡片数 -1", bars1 + " → " + Cnt(url1ex, "class=\"exbar\""));
            // After re-rendering, the exempted title may appear as a title span only once, which
            // means inside the exempted section.
            St(Cnt(url1ex, "<span class=\"ttl\">" + title1) == 1, "被豁免的那条已从报警卡片里移走（只剩「八、已豁免」里那一张）", "标题出现次数=" + Cnt(url1ex, "<span class=\"ttl\">" + title1));
            St(IgnoredCount(url1ex) == 1, "头部「已忽略」0→1", "实际 " + IgnoredCount(url1ex));
            St(Cnt(url1ex, "<h2>八、已豁免") == 1, "文末「八、已豁免」同步出现", "");
            St(Cnt(url1ex, "data-f=\"豁免\"") == 1, "顶部出现「豁免（N）」筛选按钮", "");
            St(Cnt(url1ex, "data-cat=\"豁免\"") == 1, "已豁免的结论归到「豁免」分类卡片", "");
            St(Sum4(url1ex) == s1before - 1 - hotAfter, "严重度卡片按最终结论重排", s1before + " → " + Sum4(url1ex));

            string url0b = HttpGet(root0 + "r/0/");
            // Both runs pass the same _exempt value. The rule written for B must still match
            // nothing in A, so A's totals stay at their baseline.
            St(IgnoredCount(url0b) <= 0 && Sum4(url0b) == Sum4(url0), "另一份报告不受影响（按图豁免）", "已忽略=" + IgnoredCount(url0b));

            List<string> ids = ExIds(url1ex);
            St(ids.Count == 1, "「八、已豁免」带取消按钮", "exid=" + ids.Count);
            // Deletes B's only exemption by its exid and then checks that every count rolls back.
            string rDel = ids.Count > 0 ? HttpPost(root0 + "api/exempt", "s=1&op=del&exid=" + ids[0]) : "";
            St(rDel.IndexOf("\"ok\":true") >= 0, "del 成功", rDel);
            string url1b = HttpGet(root0 + "r/1/");
            St(Cnt(url1b, "class=\"exbar\"") == bars1, "取消后卡片数回滚", bars1 + " → " + Cnt(url1b, "class=\"exbar\""));
            St(Sum4(url1b) == s1before && IgnoredCount(url1b) <= 0 && Cnt(url1b, "<h2>八、已豁免") == 0, "取消后计数/八节回滚", "已忽略=" + IgnoredCount(url1b));
            St(Cnt(url1b, "data-f=\"豁免\"") == 0 && Cnt(url1b, "data-cat=\"豁免\"") == 0, "取消后「豁免」按钮/分类卡片一起收掉", "");
            string txt2 = File.Exists(pf) ? File.ReadAllText(pf, Encoding.UTF8) : "";
            St(RuleLines(txt2) == 0, "档案里那条规则已删掉", "规则行=" + RuleLines(txt2));
            // 档案字节级回到最初（EMPTY = 只含描述注释 + BOM，尾空行都不动）— 验收「不动注释行 / BOM」
            bool byteBack = SameBytes(ReadBytes(pf), EMPTY);
            St(byteBack, "档案字节级复原（BOM / 尾空行都不动）", "现在 " + ReadBytes(pf).Length + " 字节 / 原 " + EMPTY.Length + " 字节");

            // ---- 整类豁免：报告页折叠框「勾选 → 写进档案」走同一条 api/exempt ----
            string r2 = HttpPost(root0 + "api/exempt", "s=1&op=addkind&kind=" + Uri.EscapeDataString("初始放置") + "&rsn=" + Uri.EscapeDataString("自测整类"));
            St(r2.IndexOf("\"ok\":true") >= 0, "addkind：整类豁免写进档案", r2);
            string txt3 = File.Exists(pf) ? File.ReadAllText(pf, Encoding.UTF8) : "";
            St(txt3.IndexOf("写法 = 初始放置") >= 0 && txt3.IndexOf("报告页ID") >= 0, "档案里出现「写法 = 初始放置」行（带报告页ID）", "");
            string url1c = HttpGet(root0 + "r/1/");
            St(Cnt(url1c, "data-kind=\"初始放置\"") == 1 && url1c.IndexOf("data-kind=\"初始放置\" checked") >= 0, "折叠框里该类别回显为已勾选（即使当前 0 条命中）", "");
            St(url1c.IndexOf("<details class=\"exkind\" open") < 0 && url1c.IndexOf("<details class=\"exkind\"") >= 0, "通用豁免折叠框默认不展开", "");
            // A name outside Exempt.KINDS must be rejected by the AddKind check before any file is
            // touched.
            St(HttpPost(root0 + "api/exempt", "s=1&op=addkind&kind=" + Uri.EscapeDataString("不存在的类别")).IndexOf("\"ok\":false") >= 0, "未知写法类别被拒", "");
            string r2b = HttpPost(root0 + "api/exempt", "s=1&op=delkind&kind=" + Uri.EscapeDataString("初始放置"));
            St(r2b.IndexOf("\"ok\":true") >= 0, "delkind：取消整类豁免", r2b);
            St(SameBytes(ReadBytes(pf), EMPTY), "整类豁免增删后档案字节级复原", "现在 " + ReadBytes(pf).Length + " 字节 / 原 " + EMPTY.Length + " 字节");

            // ---- 边界：越界序号 / 未知报告序号 必须拒（不能把档案写坏） ----
            St(HttpPost(root0 + "api/exempt", "s=1&op=add&idx=999&rsn=x").IndexOf("\"ok\":false") >= 0, "越界结论下标被拒", "");
            St(HttpPost(root0 + "api/exempt", "s=9&op=add&idx=0&rsn=x").IndexOf("\"ok\":false") >= 0, "越界报告序号被拒", "");

            // 收尾：把 A 里的泄露结论逐条豁免到只剩 1 条 → 热点榜该收掉（验「按最终结论重算」），再逐条取消
            int n2 = 0, leakN0 = 0;
            // At most 12 passes. Each pass re-fetches the page, because a re-render rebuilds the
            // card order and shifts indices. The loop stops when fewer than 2 leak cards remain
            // (the count includes the board), when no non-board leak card is left, or when a POST
            // fails.
            while (n2++ < 12)
            {
                string ua = HttpGet(root0 + "r/0/");
                if (LeakCards(ua) < 2) break;
                string li = FirstLeakIdx(ua);
                if (li.Length == 0) break;
                string ra = HttpPost(root0 + "api/exempt", "s=0&op=add&idx=" + li + "&rsn=" + Uri.EscapeDataString("自测批量"));
                if (ra.IndexOf("\"ok\":true") < 0) { Console.WriteLine("  (批量豁免中断: " + ra + ")"); break; }
                leakN0++;
            }
            string url0c = HttpGet(root0 + "r/0/");
            // Exactly one leak card should remain: the board is gone, and a single finding cannot
            // form one.
            St(leakN0 > 0 && LeakCards(url0c) == 1, "A 报告泄漏项被逐个豁免到剩 1 条", "本轮豁免 " + leakN0 + " 条，剩 " + LeakCards(url0c));
            St(Cnt(url0c, "累积热点榜") == 0, "热点榜按最终保留的结论重算（只剩 1 条 → 榜消失）", "");
            int n3 = 0;
            // Deletes every exemption id on the page and counts the successful deletions.
            foreach (string id in ExIds(url0c)) if (HttpPost(root0 + "api/exempt", "s=0&op=del&exid=" + id).IndexOf("\"ok\":true") >= 0) n3++;
            string url0d = HttpGet(root0 + "r/0/");
            // After rollback, the board, the leak card count and the severity total must all match
            // their values before the loop.
            St(n3 > 0 && Cnt(url0d, "累积热点榜") >= 1 && LeakCards(url0d) == l0before && Sum4(url0d) == Sum4(url0), "A 报告取消豁免后热点榜/卡片数全恢复", "回滚 " + n3 + " 条，泄漏卡片 " + l0before + " → " + LeakCards(url0d));
            St(SameBytes(ReadBytes(pf), EMPTY), "多轮增删后档案仍与初始字节一致", "现在 " + ReadBytes(pf).Length + " 字节 / 原 " + EMPTY.Length + " 字节");

            try { if (File.Exists(pf)) File.Delete(pf); } catch { }
            try { Directory.Delete(root, true); } catch { }
            Console.WriteLine(_stFail == 0 ? "交互自测 PASS" : ("交互自测 FAIL（" + _stFail + " 项）"));
            return _stFail == 0 ? 0 : 1;
        }

        static void Pause()
        {
            // Waits only when the process is interactive and pausing is enabled. ReadKey failures,
            // such as redirected input, are swallowed.
            try { if (!_noPause && Environment.UserInteractive) { Console.WriteLine(); Console.Write("按任意键关闭..."); Console.ReadKey(true); } }
            catch { }
        }

        /// <summary>
        /// The pack is null for plain script files; for map input it supplies the source
        /// information, the wtg path, the object table and the label.
        /// </summary>
        static void RunOne(string path, MapPackResult pack = null)
        {
            Console.WriteLine();
            Console.WriteLine("-----------------------------------------");
            if (pack != null) Console.WriteLine("来源: " + pack.MapPath);
            Console.WriteLine("检查脚本: " + path);
            Console.WriteLine("-----------------------------------------");
            string text;
            try
            {
                text = ReadSmart(path);
            }
            catch (Exception ex)
            {
                // A read error prints a message and returns without writing a report.
                Console.WriteLine("[错误] 读取失败: " + ex.Message);
                return;
            }
            // The same line normalisation as Qa, so line numbers in findings match the QA counts.
            string[] lines = text.Replace("\r\n", "\n").Replace("\r", "\n").Split('\n');
            Console.WriteLine("总行数: " + lines.Length);

            Model m = new Model();
            m.FilePath = path;
            m.L = lines;
            if (pack != null)
            {
                m.SrcKind = pack.SrcKind;
                m.SrcPath = pack.MapPath;
                // The package notes are appended to SrcNote, separated by full-width spaces and a
                // bar.
                m.SrcNote = pack.SrcNote + (pack.Notes.Length > 0 ? "\u3000|\u3000" + string.Join("\u3000|\u3000", pack.Notes) : "");
            }
            Parser.Build(m);
            Console.WriteLine("函数: " + m.Funcs.Count + "  触发器(J侧): " + m.Triggers.Count);

            bool noWtg = false;
            // A non-empty pack WtgPath is preferred; otherwise the file is searched near the
            // script, and null means none was found. A failed parse sets Wtg to null but leaves
            // noWtg false, so the missing-wtg notice is added only when no file was found at all.
            string wtgPath = (pack != null && pack.WtgPath.Length > 0) ? pack.WtgPath : WtgLoader.FindWtg(path);
            if (wtgPath != null)
            {
                Console.WriteLine("读取触发器: " + wtgPath);
                m.Wtg = WtgLoader.Load(wtgPath);
                if (m.Wtg.Ok)
                {
                    int eca = 0;
                    foreach (WtgTrigger t in m.Wtg.Triggers) eca += t.EcaCount;
                    Console.WriteLine("触发器(编辑器): " + m.Wtg.Triggers.Count + " 个（分类 " + m.Wtg.Categories.Count + "，变量 " + m.Wtg.VarCount + "，动作节点 " + eca + "）");
                }
                else
                {
                    Console.WriteLine("[警告] 触发器解析失败: " + m.Wtg.Error + "（本次只做 J 分析）");
                    m.Wtg = null;
                }
            }
            else
            {
                Console.WriteLine("(同一地图下没找到 war3map.wtg，本次只做 J 分析)");
                noWtg = true;
            }

            // 物体数据表：把 'A0BL' 等数字ID 翻成名字（只为让报告更可读，不影响任何判定）
            m.Obj = (pack != null && pack.Obj != null) ? pack.Obj : ObjTable.LoadFromNear(path);
            if (m.Obj != null && pack != null && pack.ObjSource.Length > 0) m.Obj.SourceNote = pack.ObjSource;
            if (m.Obj != null && (m.Obj.Loaded || m.Obj.StdCount > 0))
            {
                Console.WriteLine("物体数据: 单位 " + m.Obj.Unit.Count + " / 技能 " + m.Obj.Ability.Count + " / 物品 " + m.Obj.Item.Count
                    + " / 魔法效果 " + m.Obj.Buff.Count + " / 科技 " + m.Obj.Upgrade.Count + "  （共 " + m.Obj.Total + " 个对象）"
                    + (m.Obj.StdCount > 0 ? "；标准对象名称表 " + m.Obj.StdCount + " 条" : ""));
                if (m.Obj.Error.Length > 0) Console.WriteLine("[警告] 物体数据: " + m.Obj.Error);
            }
            else { Console.WriteLine("(没找到 table\\*.ini 与标准名称表，本次不做名称解析)"); m.Obj = null; }

            Console.WriteLine("分析中...");
            // Built from the script lines and the Wtg, which may be null, before any rule runs.
            // The console line then reports how many sections matched.
            m.Bridge = TriggerBridge.Build(m.L, m.Wtg);
            Console.WriteLine("触发器桥接: J 侧 " + m.Bridge.Sections.Count + " 个触发器块，与编辑器对上 " + m.Bridge.Matched + " / " + m.Bridge.WtgTotal);

            List<Finding> findings = new List<Finding>();
            // Order matters: the analyzer and the trigger rules add findings first, and
            // CrossFilter then works on the combined list.
            Analyzer.Run(m, findings);
            TriggerRules.Run(m, findings);
            TriggerRules.CrossFilter(m, findings);
            string pn = path.Replace('/', '\\').ToLowerInvariant();
            // Adds the missing-wtg notice only for package input, or for a path ending in
            // \map\war3map.j, when no wtg was found. Example: "D:/x/map/war3map.j" becomes
            // "d:\x\map\war3map.j" and matches.
            if ((pack != null || pn.EndsWith("\\map\\war3map.j")) && noWtg)
            {
                Finding nw = new Finding();
                nw.Category = "泄露"; nw.Severity = "提示";
                nw.Title = "没读到 war3map.wtg：触发器侧过滤没生效，本次结论数偏高（别据此下判断）";
                nw.Evidence = "本次只做了 J 侧分析（缺 war3map.wtg）。检查器有一大半判定靠触发器内容：一次性 / 剧情 / 设计掉落 /「条件锁死单位类型」这些降级全跑不了，于是「所在触发器可被反复触发、句柄会持续累积」这类套话会留在剧情 / 掉落触发器上（它们其实是传送提示特效、BOSS 掉落、过场结算）。\n实测（终末圣典1.06）：有 wtg 时 泄露类 160 条，缺 wtg 时 311 条。\n注意：w3x2lni 把触发器转换成功后会把 map\\war3map.wtg 从工程目录删掉（换成 trigger\\ 下的 .lml），所以「直接拖 lni 工程目录」通常就是这种缺 wtg 的情形。";
                nw.Advice = "改拖同名的 .w3x 地图包（或把包里的 war3map.wtg 放回 map\\ 下）重测一次，再按报告改。";
                findings.Add(nw);
            }

            // 每条结论归到「整类豁免」用的写法类别
            foreach (Finding f in findings) f.Kind = Exempt.KindOf(m, f);

            // 豁免前的全集留给会话：每次重渲染都从它重新套一遍豁免档案
            List<Finding> allF = new List<Finding>(findings);
            // allF was copied after each Kind was set and before Apply removes exempted findings,
            // so every later Render starts again from the full list.
            string profile; int ruleCount; List<string> exIds;
            List<Finding> exempted = Exempt.Apply(m, path, _exempt, findings, out profile, out ruleCount, out exIds);   // 报告/预览里把已豁免的项去掉，省得读者重提
            // The Reporter settings are static and are overwritten by every RunOne and every
            // Render, so they must be set right before each Html call.
            Reporter.Exempted = exempted;
            Reporter.ExemptIds = exIds;
            Reporter.ExemptProfile = profile;
            Reporter.ExemptKinds = Exempt.KindsOfProfile(profile);
            if (profile.Length > 0) Console.WriteLine("豁免档案: " + profile + "（规则 " + ruleCount + " 条，命中 " + exempted.Count + " 条结论，已从报警里忽略）");
            Analyzer.CheckHotspots(m, findings);                  // 累积锁死 / 热点榜：按「最终保留下来的」泄露结论看
            // Sorted after the hotspot pass, so board findings are ordered with the rest.
            SortFindings(findings);

            int hi = 0, mid = 0, low = 0, inf = 0;
            // The same severity bucketing as Qa, here applied to the findings that remain after
            // exemptions.
            foreach (Finding f in findings) { if (f.Severity == "高危") hi++; else if (f.Severity == "中危") mid++; else if (f.Severity == "低危") low++; else inf++; }
            Console.WriteLine();
            Console.WriteLine("发现: 高危 " + hi + " / 中危 " + mid + " / 低危 " + low + " / 提示 " + inf);
            StringBuilder kc = new StringBuilder();
            // Lists each exemptable kind that has at least one remaining finding, in the order of
            // Exempt.KINDS.
            foreach (string k in Exempt.KINDS) { int n = 0; foreach (Finding f in findings) if (f.Kind == k) n++; if (n > 0) kc.Append(kc.Length > 0 ? " / " : "").Append(k).Append(" ").Append(n); }
            if (kc.Length > 0) Console.WriteLine("可整类静默的写法: " + kc);
            // Setting WMC_KIND_DEBUG=1 prints up to four sample findings per kind, along with
            // their trigger names.
            if (Environment.GetEnvironmentVariable("WMC_KIND_DEBUG") == "1")
            {
                foreach (string k in Exempt.KINDS)
                {
                    List<Finding> ofKind = new List<Finding>();
                    foreach (Finding f in findings) if (f.Kind == k) ofKind.Add(f);
                    Console.WriteLine("  [" + k + "] 共 " + ofKind.Count);
                    for (int i = 0; i < ofKind.Count && i < 4; i++)
                    {
                        string trig = Exempt.TrigOf(m, ofKind[i]);
                        if (trig.Length == 0) trig = ofKind[i].TriggerKey.Length > 0 ? ofKind[i].TriggerKey : "(未定位)";
                        Console.WriteLine("     " + trig + "  |  " + ofKind[i].Title);
                    }
                }
            }

            // Only high and mid findings are echoed to the console; all findings go into the
            // report.
            foreach (Finding f in findings)
                if (f.Severity == "高危" || f.Severity == "中危")
                    Console.WriteLine("  [" + f.Severity + "][" + f.Category + "] " + f.Title + "  | 触发器: " + (f.TriggerKey.Length > 0 ? f.TriggerKey : "(未定位)") + (f.Line > 0 ? "  | 行 " + f.Line : ""));

            string label = (pack != null && pack.Label.Length > 0) ? pack.Label : LabelOf(path);
            WebSession sess = null;
            // A session is created only when the web service is on and has a port; otherwise the
            // report is static and ServeUrl is cleared.
            if (_web && WebUi.Port > 0)
            {
                sess = new WebSession();
                sess.Title = label;
                sess.ProfileName = Exempt.MatchProfile(path, _exempt);
                WebUi.Add(sess);
                Reporter.ServeUrl = WebUi.ApiUrl; Reporter.SessionIndex = sess.Index;
                // Used as the exemption target on the page: the matched profile name, or the label
                // when no profile matched.
                Reporter.ExemptTarget = sess.ProfileName.Length > 0 ? sess.ProfileName : label;
            }
            else Reporter.ServeUrl = "";

            string html = Reporter.Html(m, findings);
            // Captured right after Html, because the card indices posted by the page refer to this
            // exact order.
            if (sess != null) sess.Cards = new List<Finding>(Reporter.LastOrder);   // WebUi 用它把「豁免」序号映回 Finding
            string outDir = ResolveOutDir();
            string stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
            string outPath = Path.Combine(outDir, label + "_" + stamp + ".html");
            // A name collision adds a counter: for example, label_stamp.html already exists, so
            // label_stamp_2.html is tried, then _3, and so on.
            int n2 = 1; while (File.Exists(outPath)) { n2++; outPath = Path.Combine(outDir, label + "_" + stamp + "_" + n2 + ".html"); }
            try
            {
                // Written as UTF-8 with a BOM.
                File.WriteAllText(outPath, html, new UTF8Encoding(true));
            }
            catch
            {
                // Falls back to the folder of the package or the script. A temporary unpack folder
                // is avoided because RunMap deletes it afterwards.
                bool byMap = pack != null && !pack.Kept;      // 临时解包目录分析完就删，不能存那里
                outDir = Path.GetDirectoryName(byMap ? pack.MapPath : path);
                outPath = Path.Combine(outDir, label + "_" + stamp + ".html");
                File.WriteAllText(outPath, html, new UTF8Encoding(true));
                Console.WriteLine("(检测结果文件夹不可写，已改存到" + (byMap ? "地图" : "脚本") + "同目录)");
            }

            Console.WriteLine();
            Console.WriteLine("报告目录: " + outDir);
            Console.WriteLine("报告已生成: " + outPath);
            // Opens the file only in static mode; with a session, Main opens the service root
            // instead.
            if (!_noOpen && sess == null)
            {
                try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(outPath) { UseShellExecute = true }); }
                catch { Console.WriteLine("(自动打开浏览器失败，请手动双击上面的 html 文件)"); }
            }

            // 交互：把重渲染与豁免增删的回调挂到会话上，报告页上的勾选经本机服务调到这里
            if (sess != null)
            {
                // Rebuilds from a copy of allF, re-applies the current profile, recomputes the
                // hotspots, sorts, renders, refreshes Cards and overwrites the same report file.
                // The returned HTML is what the service serves.
                sess.Render = () =>
                {
                    List<Finding> f2 = new List<Finding>(allF);
                    string prof; int cnt; List<string> ids;
                    List<Finding> ex = Exempt.Apply(m, path, _exempt, f2, out prof, out cnt, out ids);
                    // When no profile matched any rule, MatchProfile's name is used so the page
                    // still shows where new rules will go.
                    if (prof.Length == 0) prof = Exempt.MatchProfile(path, _exempt);
                    Reporter.Exempted = ex;
                    Reporter.ExemptIds = ids;
                    Reporter.ExemptProfile = prof;
                    Reporter.ExemptKinds = Exempt.KindsOfProfile(prof);
                    Reporter.ServeUrl = WebUi.ApiUrl; Reporter.SessionIndex = sess.Index;
                    Reporter.ExemptTarget = prof.Length > 0 ? prof : label;
                    Analyzer.CheckHotspots(m, f2);
                    SortFindings(f2);
                    string html2 = Reporter.Html(m, f2);
                    sess.Cards = new List<Finding>(Reporter.LastOrder);
                    sess.ProfileName = prof.Length > 0 ? prof : label;
                    try { File.WriteAllText(outPath, html2, new UTF8Encoding(true)); } catch { }
                    return html2;
                };
                sess.AddExempt = (cardIdx, reason) =>
                {
                    // With profiles switched off for this run, page edits are refused before any
                    // index is looked at.
                    if (_exempt == "!none") return WebUi.Fail("本次用了 --无豁免（关掉了档案），页面上改不了");
                    // A stale page can post an index outside the current Cards list, so the index
                    // is checked before use.
                    if (cardIdx < 0 || cardIdx >= sess.Cards.Count) return WebUi.Fail("找不到这条结论（页面可能过期了），刷新一下再试");
                    Finding f = sess.Cards[cardIdx];
                    // Summary findings such as the hotspot board are recomputed on every render,
                    // so they cannot be exempted.
                    if (!Exempt.CanExempt(f))
                        return WebUi.Fail("「累积热点榜」是按其它结论实时算出来的汇总项，豁免它没意义（重渲染又回来）——请直接豁免榜上列出的那几条结论");
                    string prof = Exempt.MatchProfile(path, _exempt);
                    // No matching profile means one is created from the path and label; an empty
                    // result means no usable name was found.
                    if (prof.Length == 0) prof = Exempt.EnsureProfile(path, label);
                    if (prof.Length == 0) return WebUi.Fail("确定不了豁免档案名（地图路径里没有可用作档案名的片段）");
                    string id = Exempt.UiIdOf(m, f);
                    string line = Exempt.BuildLine(m, f, reason, id);
                    string err;
                    // The rule line carries the UI id, so a later delete can find exactly this
                    // line.
                    if (!Exempt.AddRule(prof, id, line, out err)) return WebUi.Fail(err);
                    sess.ProfileName = prof;
                    // Re-rendering immediately refreshes Cards, so the next click's index maps to
                    // the new order.
                    sess.Render();                            // 重渲染 + 覆盖磁盘上的报告
                    return WebUi.Ok("已豁免并写入 豁免\\" + prof + ".txt：「" + f.Title + "」");
                };
                sess.DelExempt = (id) =>
                {
                    string prof = Exempt.MatchProfile(path, _exempt);
                    // Falls back to the profile name remembered by the session when no profile
                    // matches by path.
                    if (prof.Length == 0) prof = sess.ProfileName;  // 按地图匹配不到档案时用会话记下的档案名
                    string err;
                    if (!Exempt.DelRule(prof, id, out err)) return WebUi.Fail(err);
                    sess.Render();
                    return WebUi.Ok("已取消豁免（档案里那一行已删掉）");
                };
                // 整类豁免：报告页「通用豁免」折叠框把一类写法整体关掉
                sess.AddKind = (kind, reason) =>
                {
                    if (_exempt == "!none") return WebUi.Fail("本次用了 --无豁免（关掉了档案），页面上改不了");
                    // Only names listed in Exempt.KINDS are accepted; an empty name is rejected
                    // too.
                    if (kind.Length == 0 || Array.IndexOf(Exempt.KINDS, kind) < 0) return WebUi.Fail("未知的写法类别：" + kind);
                    string prof = Exempt.MatchProfile(path, _exempt);
                    if (prof.Length == 0) prof = Exempt.EnsureProfile(path, label);
                    if (prof.Length == 0) return WebUi.Fail("确定不了豁免档案名（地图路径里没有可用作档案名的片段）");
                    // The kind id and kind line are built from the kind alone, so one kind maps to
                    // one rule per profile.
                    string id = Exempt.UiIdOfKind(kind), line = Exempt.BuildKindLine(kind, reason);
                    string err;
                    if (!Exempt.AddRule(prof, id, line, out err)) return WebUi.Fail(err);
                    sess.ProfileName = prof;
                    sess.Render();
                    return WebUi.Ok("已整类豁免「" + kind + "」，写进 豁免\\" + prof + ".txt（这一类以后都不报）");
                };
                sess.DelKind = (kind) =>
                {
                    // The same profile lookup as DelExempt, with a fallback to the session's
                    // profile name.
                    string prof = Exempt.MatchProfile(path, _exempt);
                    if (prof.Length == 0) prof = sess.ProfileName;
                    string err;
                    if (!Exempt.DelKind(prof, kind, out err)) return WebUi.Fail(err);
                    sess.Render();
                    return WebUi.Ok("已取消整类豁免「" + kind + "」（档案里那一行已删掉）");
                };
                Console.WriteLine("报告页互交: " + WebUi.UrlFor(sess) + "\u3000（在页面上勾选「豁免」+ 填理由即可写入本图档案）");
            }
        }

        /// <summary>按严重度 → 分类 → 行号排序。</summary>
        public static void SortFindings(List<Finding> f)
        {
            f.Sort(delegate(Finding a, Finding b)
            {
                int s = SevRank(a.Severity).CompareTo(SevRank(b.Severity));
                if (s != 0) return s;
                int c = string.CompareOrdinal(a.Category, b.Category);
                if (c != 0) return c;
                return a.Line.CompareTo(b.Line);
            });
        }

        static bool IsGenericDir(string n)
        {
            if (n == null) return true;
            string l = n.ToLowerInvariant();
            // Null, empty or any of the listed folder names, compared case-insensitively, counts
            // as generic.
            return l == "" || l == "map" || l == "maps" || l == "script" || l == "scripts" || l == "war3map" || l == "地图" || l == "src" || l == "triggers" || l == "output" || l == "bin" || l == "dist" || l == "temp" || l == "tmp";
        }

        /// <summary>取输出文件名用的标签：文件名是 war3map / map 这类「泛名」时取上级目录里第一个真名，避免叫成 war3map_xxx.html。</summary>
        public static string LabelOf(string path)
        {
            // Example: for "D:\Maps\MyMap\map\war3map.j", the name war3map is generic, the folder
            // map is generic, and MyMap is returned. At most five parent folders are checked; if
            // all are generic, the sanitised file name is used.
            string n = Path.GetFileNameWithoutExtension(path);
            if (IsGenericDir(n))
            {
                string p = Path.GetDirectoryName(path);
                for (int i = 0; i < 5 && p != null; i++)   // 自底向上跳过泛名目录，取到第一个「真名」目录
                {
                    string pn = Path.GetFileName(p);
                    if (!IsGenericDir(pn)) return San(pn);
                    p = Path.GetDirectoryName(p);
                }
            }
            return San(n);
        }

        static string San(string s)
        {
            // Characters that are invalid in a file name become '_'. A result that is empty after
            // trimming becomes "脚本", and longer results are cut to 60 characters.
            if (s == null) return "脚本";
            char[] bad = Path.GetInvalidFileNameChars();
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < s.Length; i++)
            {
                bool ok = true;
                for (int j = 0; j < bad.Length; j++) if (s[i] == bad[j]) { ok = false; break; }
                sb.Append(ok ? s[i] : '_');
            }
            string r = sb.ToString().Trim();
            if (r.Length == 0) return "脚本";
            return r.Length > 60 ? r.Substring(0, 60) : r;
        }

        static int SevRank(string s)
        {
            // A lower rank sorts first; any unknown label ranks with info at 3.
            if (s == "高危") return 0;
            if (s == "中危") return 1;
            if (s == "低危") return 2;
            return 3;
        }

        public static string ReadSmart(string path)
        {
            byte[] bytes = File.ReadAllBytes(path);
            try
            {
                // Strict UTF-8 decoding throws on invalid bytes, which moves on to the next
                // encoding.
                UTF8Encoding strict = new UTF8Encoding(false, true);
                return strict.GetString(bytes);
            }
            catch { }
            // Code page 936 (GBK) is tried next; it may need the provider registered in Main, and
            // failure falls through to the last resort.
            try { return Encoding.GetEncoding(936).GetString(bytes); } catch { }
            // Code page 1252 is the last resort; decoding errors from it propagate to the caller's
            // catch.
            return Encoding.GetEncoding(1252).GetString(bytes);
        }

    }
}
