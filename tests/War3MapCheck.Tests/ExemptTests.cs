/*
 * Exercises exemption profiles from end to end. One group runs the executable against a script
 * whose label names the profile, and against its local web server, where the page adds and removes
 * rules over api/exempt. Another group calls Exempt.Apply, AddRule, DelRule, DelKind and KindOf
 * directly. Each test uses a label with a random suffix and deletes its profile files in finally,
 * so runs do not share state.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

namespace War3MapCheck.Tests
{
    // 豁免档案与报告页上的豁免（本机服务）
    public class ExemptTests
    {
        /// <summary>
        /// Builds the same path as Exempt.ProfilePath but does not create the folder. That is why
        /// the first test creates the directory itself.
        /// </summary>
        static string Profile(string name) { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "豁免", name + ".txt"); }

        static string WriteScript(string dir, string label)
        {
            string j = Path.Combine(dir, label + ".j");
            File.WriteAllText(j, JobTests.Script);
            return j;
        }

        [Fact]
        public void ProfileJob_MovesMatchedFindingToExemptedSection()
        {
            // The script is written as <label>.j, so a default run picks the profile named label
            // without any flag.
            string dir = H.TempDir(), label = "豁免图" + Guid.NewGuid().ToString("N").Substring(0, 6), j = WriteScript(dir, label);
            Directory.CreateDirectory(Path.GetDirectoryName(Profile(label)));
            // The only rule matches the crash finding by function and title. The 别名 profile's
            // single category rule is meant to match leak findings.
            File.WriteAllText(Profile(label), "# 注释\n函数 = Trig_Cast_Actions | 标题 = loop 里没有 exitwhen（死循环） | 理由 = 故意的 | 报告页ID = 0a0b0c0d\n", new UTF8Encoding(true));
            File.WriteAllText(Profile(label + "别名"), "分类 = 泄露 | 理由 = 全部忽略\n", new UTF8Encoding(true));
            try
            {
                string o, outDir = Path.Combine(dir, "a");
                Assert.Equal(0, H.Run(out o, j, "--noopen", "--nopause", "--out", outDir));
                Assert.Contains("豁免档案: " + label + "（规则 1 条，命中 1 条结论，已从报警里忽略）", o);
                Assert.DoesNotContain("[高危][崩图] loop 里没有 exitwhen", o);
                string html = H.OnlyReport(outDir);
                Assert.Contains("本次已忽略 1 条", html);
                Assert.Contains("<h2>八、已豁免（1）</h2>", html);
                // The rule is shown with its 报告页ID field stripped, as Apply stores it in
                // ExemptRule.
                Assert.Contains("命中规则：函数 = Trig_Cast_Actions | 标题 = loop 里没有 exitwhen（死循环） | 理由 = 故意的</div>", html);

                outDir = Path.Combine(dir, "b");
                // --无豁免 turns the profile off, so the crash finding is reported again and the
                // report has no exempted section.
                Assert.Equal(0, H.Run(out o, j, "--noopen", "--nopause", "--无豁免", "--out", outDir));
                Assert.Contains("[高危][崩图] loop 里没有 exitwhen", o);
                Assert.DoesNotContain("<h2>八、已豁免", H.OnlyReport(outDir));

                outDir = Path.Combine(dir, "c");
                Assert.Equal(0, H.Run(out o, j, "--noopen", "--nopause", "--豁免=" + label + "别名", "--out", outDir));
                // The alias rule matches by category alone. It hits 2 leak findings and leaves the
                // crash finding in the alarms.
                Assert.Contains("豁免档案: " + label + "别名（规则 1 条，命中 2 条结论", o);
                Assert.Contains("[高危][崩图] loop 里没有 exitwhen", o);
            }
            finally { File.Delete(Profile(label)); File.Delete(Profile(label + "别名")); }
        }

        static string Http(string url, string body = null, string origin = null)
        {
            var wc = new WebClient { Encoding = Encoding.UTF8 };
            wc.Proxy = null;
            if (origin != null) wc.Headers["Origin"] = origin;                    // 浏览器发 POST 时带上页面所在的源
            if (body == null) return wc.DownloadString(url);
            // A body turns the request into a form POST, the form api/exempt reads.
            wc.Headers[HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";
            return wc.UploadString(url, body);
        }

        [Fact]
        public void WebJob_PageWritesAndRemovesExemptions()
        {
            string dir = H.TempDir(), label = "网页图" + Guid.NewGuid().ToString("N").Substring(0, 6), j = WriteScript(dir, label);
            Process p = H.Start(new[] { j, "--web", "--noopen", "--nopause", "--out", Path.Combine(dir, "out") });
            try
            {
                string line, page = null;
                // Reads stdout until the line announcing the interactive URL. The capture keeps
                // only the server root, which ends in a slash.
                while ((line = p.StandardOutput.ReadLine()) != null)
                {
                    Match mt = Regex.Match(line, @"报告页互交: (http://127\.0\.0\.1:\d+/)r/0/");
                    if (mt.Success) { page = mt.Groups[1].Value; break; }
                }
                Assert.NotNull(page);
                string root = Http(page), r0 = Http(page + "r/0/");
                Assert.Contains("window.__EXAPI", root);                              // 只有一份报告：根地址跳到 /r/0/
                // The count of exbar elements is the baseline that later checks compare against
                // after an add and a delete.
                int bars = Regex.Matches(r0, "class=\"exbar\"").Count;
                Assert.True(bars > 0);
                string api = page + "api/exempt";
                Assert.Contains("\"ok\":false", Http(api, "s=0&op=add&idx=999&rsn=x"));      // 越界的卡片
                Assert.Contains("\"ok\":false", Http(api, "s=0&op=addkind&kind=" + Uri.EscapeDataString("乱写") + "&rsn=x"));
                Assert.False(File.Exists(Profile(label)));
                // A POST whose Origin is another site gets 403, and the profile file still does
                // not exist.
                var denied = Assert.Throws<WebException>(() => Http(api, "s=0&op=add&idx=0&rsn=x", "http://other-site.example"));
                Assert.Equal(HttpStatusCode.Forbidden, ((HttpWebResponse)denied.Response).StatusCode);   // 别的网页借浏览器发来的
                Assert.False(File.Exists(Profile(label)));

                // The Origin is the page URL without its trailing slash, the form a browser sends
                // for a page on this server.
                Assert.Contains("\"ok\":true", Http(api, "s=0&op=add&idx=0&rsn=" + Uri.EscapeDataString("页面上勾的"), page.TrimEnd('/')));
                byte[] after = File.ReadAllBytes(Profile(label));
                string r1 = Http(page + "r/0/");
                // The exempted card loses its bar, and the page now shows the exempted section
                // with one entry.
                Assert.Equal(bars - 1, Regex.Matches(r1, "class=\"exbar\"").Count);
                Assert.Contains("<h2>八、已豁免（1）</h2>", r1);
                Assert.Contains("理由 = 页面上勾的", Encoding.UTF8.GetString(after));
                // The exempted card's data-exid holds the rule's 8-hex-digit 报告页ID, which the del
                // operation takes.
                string id = Regex.Match(r1, "data-exid=\"([0-9a-f]{8})\"").Groups[1].Value;

                Assert.Contains("\"ok\":true", Http(api, "s=0&op=del&exid=" + id));
                string r2 = Http(page + "r/0/");
                Assert.Equal(bars, Regex.Matches(r2, "class=\"exbar\"").Count);
                Assert.DoesNotContain("<h2>八、已豁免", r2);
                Assert.DoesNotContain("页面上勾的", File.ReadAllText(Profile(label)));
                Assert.Contains("\"ok\":false", Http(api, "s=0&op=del&exid=" + id));       // 已经删掉了
            }
            finally
            {
                try { p.Kill(); } catch { }
                File.Delete(Profile(label));
            }
        }

        [Fact]
        public void SelfTestOnMapPackage_Passes()
        {
            // Runs --selftest on a generated map package and expects exit code 0 with the
            // interactive self-test marked as passed.
            string map = MapTests.WriteMap(H.TempDir(), false, false), o;
            Assert.Equal(0, H.Run(out o, "--selftest", map));
            Assert.Contains("交互自测 PASS", o);
        }

        static Finding F(string func, string trig, string cat, string title, string kind = "")
        {
            // The severity is fixed at 中危, so CanExempt accepts every finding built here.
            return new Finding { FuncName = func, TriggerKey = trig, Category = cat, Severity = "中危", Title = title, Kind = kind };
        }

        [Fact]
        public void Apply_MatchesEveryKeyItHas()
        {
            string name = "匹配" + Guid.NewGuid().ToString("N").Substring(0, 6);
            // The lines are a comment, a blank line and then 5 rules. Because a rule needs every
            // key it names to match, f3 and f9 should stay and f2 should go.
            File.WriteAllText(Exempt.ProfilePath(name),
                "# 说明\n\n函数 = f1\n触发器 = T2 | 分类 = 泄露 | 报告页ID = 11111111\n标题 = 只看标题\n写法 = 周期计时 | 理由 = 整类\n函数 = f9 | 分类 = 卡顿\n", new UTF8Encoding(true));
            try
            {
                var all = new List<Finding> {
                    F("f1", "T1", "崩图", "a"),                       // 函数
                    F("f2", "T2", "泄露", "b"),                       // 触发器 + 分类
                    F("f3", "T2", "卡顿", "c"),                       // 触发器对但分类不对 → 不中
                    F("f4", "T4", "卡顿", "只看标题"),                 // 标题
                    F("f5", "T5", "泄露", "d", "周期计时"),            // 写法
                    F("f9", "T9", "泄露", "e"),                       // 函数对但分类不对 → 不中
                    new Finding { Category = "泄露", Severity = "提示", Title = "累积热点榜：2 条泄露结论按增长排序", FuncName = "f1" },
                };
                var list = new List<Finding>(all);
                string prof; int rules; List<string> ids;
                List<Finding> ex = Exempt.Apply(new Model(), "x.j", name, list, out prof, out rules, out ids);
                Assert.Equal(name, prof);
                Assert.Equal(5, rules);
                // Hits keep input order: f1 by function, f2 by trigger and category, f4 by title,
                // and f5 by kind.
                Assert.Equal(new[] { all[0], all[1], all[3], all[4] }, ex.ToArray());
                Assert.Equal(new[] { all[2], all[5], all[6] }, list.ToArray());
                // Only the trigger-and-category rule has a 报告页ID, so the other hits get "".
                Assert.Equal(new[] { "", "11111111", "", "" }, ids.ToArray());
                Assert.Equal("触发器 = T2 | 分类 = 泄露", all[1].ExemptRule);
                Assert.Equal(new[] { "周期计时" }, new List<string>(Exempt.KindsOfProfile(name)).ToArray());

                list = new List<Finding>(all);
                // "!none" turns exemptions off even though the profile exists. Apply returns
                // nothing and reports profile as "".
                Assert.Empty(Exempt.Apply(new Model(), "x.j", "!none", list, out prof, out rules, out ids));
                Assert.Equal("", prof);
            }
            finally { File.Delete(Exempt.ProfilePath(name)); }
        }

        [Fact]
        public void AddThenDelete_GivesTheFileBackByteForByte()
        {
            string name = "字节" + Guid.NewGuid().ToString("N").Substring(0, 6), pf = Exempt.ProfilePath(name), err;
            // The file starts with a BOM, uses CRLF line endings and ends in CRLF. AddRule
            // therefore appends without a separator, and removing the added lines gives back
            // exactly these bytes.
            byte[] orig = new UTF8Encoding(true).GetBytes("# 手写的注释\r\n\r\n标题 = 旧规则 | 理由 = 手写\r\n");
            File.WriteAllBytes(pf, orig);
            try
            {
                Finding f = F("f1", "T1", "泄露", "坐标点创建 1 处 / 清理 0 处");
                string id = Exempt.UiIdOf(null, f);
                Assert.Matches("^[0-9a-f]{8}$", id);
                // The same title with a different function gives a different id, since the
                // function name is part of the hashed key.
                Assert.NotEqual(id, Exempt.UiIdOf(null, F("f2", "T1", "泄露", f.Title)));
                Assert.True(Exempt.AddRule(name, id, Exempt.BuildLine(null, f, "理由|带竖线\n换行", id), out err), err);
                // The id is already in the file, so the second add fails even though its reason
                // differs.
                Assert.False(Exempt.AddRule(name, id, Exempt.BuildLine(null, f, "再来", id), out err));     // 同一条不重复写
                string kindId = Exempt.UiIdOfKind("事件触发");
                Assert.True(Exempt.AddRule(name, kindId, Exempt.BuildKindLine("事件触发", "整类"), out err), err);
                string text = File.ReadAllText(pf, Encoding.UTF8);
                Assert.Contains("函数 = f1 | 触发器 = T1 | 分类 = 泄露 | 标题 = 坐标点创建 1 处 / 清理 0 处 | 理由 = 理由｜带竖线 换行 | 报告页ID = " + id + "\r\n", text);
                Assert.Contains("写法 = 事件触发 | 理由 = 整类 | 报告页ID = " + kindId + "\r\n", text);

                Assert.True(Exempt.DelRule(name, id, out err), err);
                // Fails because no 周期计时 line exists, and the file is left unchanged.
                Assert.False(Exempt.DelKind(name, "周期计时", out err));
                Assert.True(Exempt.DelKind(name, "事件触发", out err), err);
                Assert.Equal(orig, File.ReadAllBytes(pf));
                Assert.False(Exempt.DelRule(name, id, out err));
            }
            finally { File.Delete(pf); }
        }

        [Fact]
        public void KindOf_FollowsHowTheFunctionIsReached()
        {
            // The sample script's findings are classified by how their functions are reached in
            // the parsed model.
            Model m = H.Parse(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "示例", "示例脚本.j")));
            var kinds = new Dictionary<string, string>();
            var F0 = new List<Finding>();
            Analyzer.Run(m, F0);
            foreach (Finding f in F0) kinds[f.FuncName + "|" + f.Title] = Exempt.KindOf(m, f);
            Assert.Equal("初始放置", kinds["main|坐标点创建 1 处 / 清理 0 处"]);
            Assert.Equal("周期计时", kinds["Spell_Tick|坐标点创建 1 处 / 清理 0 处"]);
            Assert.Equal("事件触发", kinds["Trig_Pickup_Actions|飘字创建 1 处 / 清理 0 处"]);
            Assert.Equal("", kinds["Trig_Setup_Actions|坐标点创建 1 处 / 清理 0 处"]);
            Assert.Equal("", kinds["Trig_Setup_Actions|loop 里没有 exitwhen（死循环）"]);    // 崩图不归类

            // Attaches two wtg triggers. Findings with no function name then resolve by
            // TriggerKey: Run = 1 gives 初始放置 and the other gives 编辑器触发器.
            var wtg = new WtgFile { Ok = true };
            wtg.Triggers.Add(new WtgTrigger { Name = "开局", Run = 1 });
            wtg.Triggers.Add(new WtgTrigger { Name = "刷怪" });
            m.Wtg = wtg;
            Assert.Equal("初始放置", Exempt.KindOf(m, new Finding { Category = "泄露", TriggerKey = "开局", Title = "x" }));
            Assert.Equal("编辑器触发器", Exempt.KindOf(m, new Finding { Category = "泄露", TriggerKey = "刷怪", Title = "x" }));
        }
    }
}
