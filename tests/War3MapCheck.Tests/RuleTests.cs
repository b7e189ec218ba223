/*
 * Unit tests for the J-side rules, trigger-block bridging and report marking. Scripts are
 * assembled from Trig and Fn, parsed by H.Parse and passed to Analyzer.Run. Cases pairs each
 * script with a finding title and an expected severity, where null means the finding must not
 * appear. Later tests feed the same findings through CheckHotspots, Exempt and Reporter.Html,
 * setting Reporter's static settings before each render.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Xunit;

namespace War3MapCheck.Tests
{
    // J 侧规则（Analyzer）、触发器块桥接（TriggerBridge）与报告标记（Reporter）
    public class RuleTests
    {
        /// <summary>
        /// Event lines for trigger T: a repeatable unit event, a one-shot timer at 0 s, and a
        /// periodic timer every 2 s, which fires 30 times per minute.
        /// </summary>
        const string ATTACKED = "call TriggerRegisterAnyUnitEventBJ(gg_trg_T, EVENT_PLAYER_UNIT_ATTACKED)";
        const string ONCE = "call TriggerRegisterTimerEventSingle(gg_trg_T, 0.00)";
        const string EVERY2 = "call TriggerRegisterTimerEventPeriodic(gg_trg_T, 2.00)";

        // 触发器 T 的动作函数 + 其他函数
        static string Trig(string actions, string ev = ATTACKED, string funcs = "")
        {
            return "globals\n    trigger gg_trg_T = null\n    integer array udg_A\nendglobals\n" + funcs +
                   "function Trig_T_Actions takes nothing returns nothing\n" + actions + "\nendfunction\n" +
                   "function InitTrig_T takes nothing returns nothing\n    set gg_trg_T = CreateTrigger()\n    " + ev +
                   "\n    call TriggerAddAction(gg_trg_T, function Trig_T_Actions)\nendfunction\n";
        }

        static string Fn(string name, string body) { return "function " + name + " takes nothing returns nothing\n" + body + "\nendfunction\n"; }

        static List<Finding> Run(string script, out Model m)
        {
            m = H.Parse(script);
            var F = new List<Finding>();
            Analyzer.Run(m, F);
            return F;
        }

        /// <summary>
        /// Returns the first finding with exactly this title, or null when the rule did not fire.
        /// </summary>
        static Finding Find(string script, string title)
        {
            Model m;
            foreach (Finding f in Run(script, out m)) if (f.Title == title) return f;
            return null;
        }

        public static IEnumerable<object[]> Cases()
        {
            const string loc = "    local location p = Location(0., 0.)";
            // 句柄配对，按可达性定严重度
            yield return new object[] { Trig(loc), "坐标点创建 1 处 / 清理 0 处", "中危" };
            // With one removal, the title no longer reads "0 cleaned up", so no finding with this
            // title exists.
            yield return new object[] { Trig(loc + "\n    call RemoveLocation(p)"), "坐标点创建 1 处 / 清理 0 处", null };
            // The same leak is low under a one-shot timer event, only a hint inside main, and high
            // under a 0.05 s repeating timer started from a repeatable event.
            yield return new object[] { Trig(loc, ONCE), "坐标点创建 1 处 / 清理 0 处", "低危" };
            yield return new object[] { Trig("    call TimerStart(CreateTimer(), 0.05, true, function Cb)", ATTACKED, Fn("Cb", loc)), "坐标点创建 1 处 / 清理 0 处", "高危" };
            yield return new object[] { Fn("main", loc), "坐标点创建 1 处 / 清理 0 处", "提示" };
            // A trigger created in main is not reported as a leak.
            yield return new object[] { Fn("main", "    local trigger t = CreateTrigger()"), "触发器创建 1 处 / 清理 0 处", null };
            // A one-shot timer whose callback never destroys it leaks; destroying GetExpiredTimer
            // in the callback clears the finding.
            yield return new object[] { Trig("    call TimerStart(CreateTimer(), 1., false, function Cb)", ATTACKED, Fn("Cb", "    call DoNothing()")), "计时器创建 1 处 / 清理 0 处", "中危" };
            yield return new object[] { Trig("    call TimerStart(CreateTimer(), 1., false, function Cb)", ATTACKED, Fn("Cb", "    call DestroyTimer(GetExpiredTimer())")), "计时器创建 1 处 / 清理 0 处", null };
            // A text tag with a lifespan set counts as cleaned up.
            yield return new object[] { Trig("    local texttag t = CreateTextTag()\n    call SetTextTagLifespan(t, 2.)"), "飘字创建 1 处 / 清理 0 处", null };
            // 周期里刷单位
            yield return new object[] { Trig("    call CreateUnit(Player(0), 'hfoo', 0., 0., 0.)", EVERY2), "周期里创建单位且没有限时生命", "中危" };
            // Wrapping the created unit in UnitApplyTimedLife clears the periodic-spawn finding.
            yield return new object[] { Trig("    call UnitApplyTimedLife(CreateUnit(Player(0), 'hfoo', 0., 0., 0.), 'BTLF', 5.)", EVERY2), "周期里创建单位且没有限时生命", null };
            // 死循环 / 递归
            yield return new object[] { Trig("    loop\n        call DoNothing()\n    endloop"), "loop 里没有 exitwhen（死循环）", "高危" };
            // A single exitwhen, even exitwhen true, is enough to clear the finding.
            yield return new object[] { Trig("    loop\n        exitwhen true\n    endloop"), "loop 里没有 exitwhen（死循环）", null };
            yield return new object[] { Fn("R", "    call R()"), "函数直接调用自身（递归）", "中危" };
            // Only a function calling itself directly counts; R calling S does not.
            yield return new object[] { Fn("R", "    call S()") + Fn("S", ""), "函数直接调用自身（递归）", null };
            // 高频遍历
            yield return new object[] { Trig("    call TimerStart(CreateTimer(), 0.05, true, function Cb)", ONCE, Fn("Cb", "    call GroupEnumUnitsInRange(udg_G, 0., 0., 500., null)")), "高频周期里遍历单位组", "中危" };
            // The 0.5 s period is not frequent enough for this rule, while 0.05 s is.
            yield return new object[] { Trig("    call TimerStart(CreateTimer(), 0.5, true, function Cb)", ONCE, Fn("Cb", "    call GroupEnumUnitsInRange(udg_G, 0., 0., 500., null)")), "高频周期里遍历单位组", null };
            // 事件里起循环计时器
            yield return new object[] { Trig("    call TimerStart(udg_T, 1., true, function Cb)", ATTACKED, Fn("Cb", "    call DoNothing()")), "每次触发都启动一个永不销毁的循环计时器", "高危" };
            yield return new object[] { Trig("    call TimerStart(udg_T, 1., true, function Cb)", ATTACKED, Fn("Cb", "    call DestroyTimer(GetExpiredTimer())")), "每次触发都启动一个永不销毁的循环计时器", null };
            // 回调里等待
            yield return new object[] { Trig("    call ForGroup(udg_G, function Cb)", ATTACKED, Fn("Cb", "    call TriggerSleepAction(1.)")), "回调函数里等待（线程在此直接结束）", "中危" };
            // Waiting directly in the actions function is not a callback wait.
            yield return new object[] { Trig("    call TriggerSleepAction(1.)"), "回调函数里等待（线程在此直接结束）", null };
            // 逐行规则
            yield return new object[] { Trig("    set udg_A[GetHandleId(GetTriggerUnit())] = 1"), "用 GetHandleId 直接当数组下标", "高危" };
            yield return new object[] { Trig("    set udg_A[0] = GetHandleId(GetTriggerUnit())"), "用 GetHandleId 直接当数组下标", null };
            // 8191 is the largest allowed index: 8192 fires the rule, and 8191 does not.
            yield return new object[] { Trig("    set udg_A[8192] = 1"), "数组下标超过 8191", "高危" };
            yield return new object[] { Trig("    set udg_A[8191] = 1"), "数组下标超过 8191", null };
            // Only a literal 0 divisor counts; 0.5 is not zero.
            yield return new object[] { Trig("    set udg_A[1] = udg_A[2] / 0"), "除数是常数 0", "高危" };
            yield return new object[] { Trig("    set udg_A[1] = udg_A[2] / 0.5"), "除数是常数 0", null };
            // 不同步
            yield return new object[] { Trig("    if ( GetLocalPlayer() == Player(0) ) then\n        call KillUnit(GetTriggerUnit())\n    endif"), "异步判断（GetLocalPlayer）的分支里改了同步状态", "高危" };
            // A local-only display call inside the branch is allowed, and the KillUnit after endif
            // lies outside the branch.
            yield return new object[] { Trig("    if ( GetLocalPlayer() == Player(0) ) then\n        call DisplayTextToPlayer(Player(0), 0., 0., \"hi\")\n    endif\n    call KillUnit(GetTriggerUnit())"), "异步判断（GetLocalPlayer）的分支里改了同步状态", null };
            // The condition is matched with or without parentheses.
            yield return new object[] { Trig("    if GetLocalPlayer() == Player(0) then\n        call KillUnit(GetTriggerUnit())\n    endif"), "异步判断（GetLocalPlayer）的分支里改了同步状态", "高危" };
            // A TimerGetRemaining condition rates medium, not high. The sync change in the else
            // branch still counts, even after a nested if.
            yield return new object[] { Trig("    if ( TimerGetRemaining(udg_T) > 1. ) then\n        if ( true ) then\n        endif\n    else\n        call KillUnit(GetTriggerUnit())\n    endif"), "异步判断（TimerGetRemaining）的分支里改了同步状态", "中危" };
            // ExecuteFunc
            yield return new object[] { Trig("    call ExecuteFunc(\"Nope\")"), "ExecuteFunc 找不到函数 Nope", "高危" };
            // Only a name that matches no function is reported.
            yield return new object[] { Trig("    call ExecuteFunc(\"Trig_T_Actions\")"), "ExecuteFunc 找不到函数 Trig_T_Actions", null };
        }

        [Theory, MemberData(nameof(Cases))]
        public void RuleFiresOnlyWhenItShould(string script, string title, string severity)
        {
            Finding f = Find(script, title);
            // Besides checking severity, any finding that fires must have a title free of HTML
            // special characters and evidence starting with 行 followed by its own line number.
            if (severity == null) { Assert.Null(f); return; }
            Assert.NotNull(f);
            Assert.Equal(severity, f.Severity);
            Assert.DoesNotMatch("[<>&\"]", f.Title);
            Assert.StartsWith("行 " + f.Line + ": ", f.Evidence);
        }

        [Fact]
        public void LeakFinding_CarriesTriggerEventsRateAndAdvice()
        {
            Finding f = Find(Trig("    call AddSpecialEffect(\"x.mdl\", 0., 0.)", EVERY2), "特效创建 1 处 / 清理 0 处");
            Assert.Equal("中危", f.Severity);
            Assert.Equal("gg_trg_T", f.TriggerVar);
            Assert.Equal("T", f.TriggerKey);
            Assert.Equal("Trig_T_Actions", f.FuncName);
            Assert.EndsWith("；每当时间逝去 2.00 秒", f.Events);
            // Rate 30 follows from the 2.00 s period: 60 / 2 = 30 per minute.
            Assert.Equal(30, f.Rate);
            Assert.Equal("行 6: call AddSpecialEffect(\"x.mdl\", 0., 0.)", f.Evidence);
            Assert.EndsWith("DestroyEffect 释放（所在触发器可被反复触发，句柄会持续累积）；预计增长约 30 个/分钟", f.Advice);

            // 回调没挂在触发器上时沿调用方找最近的触发器
            Finding cb = Find(Trig("    call TimerStart(CreateTimer(), 0.05, true, function Cb)", ATTACKED, Fn("Cb", "    call AddSpecialEffect(\"x.mdl\", 0., 0.)")), "特效创建 1 处 / 清理 0 处");
            // The effect in Cb has no trigger of its own, so it is charged to T, which starts Cb's
            // timer. The 0.05 s period gives 60 / 0.05 = 1200.
            Assert.Equal("T", cb.TriggerKey);
            Assert.Equal(1200, cb.Rate);
        }

        [Fact]
        public void Hotspots_NeedTwoLeaksAndRankByRate()
        {
            Model m;
            // The leak in main is only a hint, so just one non-hint leak remains.
            List<Finding> F = Run(Trig("    call AddSpecialEffect(\"x.mdl\", 0., 0.)", EVERY2, Fn("main", "    local location p = Location(0., 0.)")), out m);
            Analyzer.CheckHotspots(m, F);
            Assert.DoesNotContain(F, x => x.Title.StartsWith("累积热点榜"));          // 只有 1 条非提示泄露

            F = Run(Trig("    call AddSpecialEffect(\"x.mdl\", 0., 0.)\n    call TimerStart(CreateTimer(), 0.05, true, function Cb)", EVERY2,
                         Fn("Cb", "    local location p = Location(0., 0.)")), out m);
            Analyzer.CheckHotspots(m, F);
            Finding h = F.Find(x => x.Title.StartsWith("累积热点榜"));
            // Three leak findings are summed. Rows are sorted by rate, 1200 before 30, and each
            // row shows severity, title, trigger and function.
            Assert.Equal("累积热点榜：3 条泄露结论按增长排序", h.Title);
            Assert.Equal("提示", h.Severity);
            string[] rows = h.Evidence.Split('\n');
            Assert.Equal("[高危] 坐标点创建 1 处 / 清理 0 处 — T / Cb（约 1200 个/分钟）", rows[0]);
            Assert.Equal("[中危] 特效创建 1 处 / 清理 0 处 — T / Trig_T_Actions（约 30 个/分钟）", rows[1]);
            // The summary itself is a hint and cannot be exempted.
            Assert.False(Exempt.CanExempt(h));
        }

        [Fact]
        public void Bridge_SplitsBlocksAndMatchesByNameOrVar()
        {
            string[] lines = (
                "globals\nendglobals\n" +
                "// Trigger: Alpha\n" +
                "function Trig_Alpha_Actions takes nothing returns nothing\nendfunction\n" +
                "function InitTrig_Alpha takes nothing returns nothing\n    set gg_trg_Alpha = CreateTrigger()\nendfunction\n" +
                "// Trigger: 旧名字\n" +
                "function InitTrig_Hero takes nothing returns nothing\n    set gg_trg_Hero_Spawn = CreateTrigger()\nendfunction\n" +
                "//***************************************************************************\n" +
                "function main takes nothing returns nothing\nendfunction\n").Split('\n');
            // Gamma has no J block. Hero Spawn differs from its header name 旧名字 but matches the
            // variable gg_trg_Hero_Spawn. Alpha matches by name.
            var wtg = new WtgFile { Ok = true };
            foreach (string n in new[] { "Gamma", "Hero Spawn", "Alpha" }) wtg.Triggers.Add(new WtgTrigger { Name = n });
            TriggerBridge br = TriggerBridge.Build(lines, wtg);
            Assert.Equal(2, br.Sections.Count);
            Assert.Equal(2, br.Matched);
            Assert.Equal(3, br.WtgTotal);
            TriggerBridge.Section a = br.Sections[0], b = br.Sections[1];
            Assert.Equal(new[] { 3, 8 }, new[] { a.Start, a.End });
            Assert.Equal(new[] { "Trig_Alpha_Actions", "InitTrig_Alpha" }, a.Funcs.ToArray());
            Assert.Same(wtg.Triggers[2], a.Wtg);                                      // 同名
            Assert.Same(wtg.Triggers[1], b.Wtg);                                      // 名字不同，变量名对得上
            Assert.Same(b, br.ByWtg[wtg.Triggers[1]]);
            // B is indexed under both its header name and the name taken from its variable.
            Assert.Same(b, br.ByName["旧名字"]);
            Assert.Same(b, br.ByName["Hero_Spawn"]);
            Assert.Same(b, br.OfVar("gg_trg_Hero_Spawn"));
            Assert.Same(a, br.OfFunc("InitTrig_Alpha"));
            Assert.Same(b, br.OfLine(12));
            Assert.Null(br.OfLine(13));                                                // 横幅行之后不属于任何块
            Assert.Null(br.OfFunc("main"));
            // Without a wtg, the bridge still builds, with a total of 0.
            Assert.Equal(0, TriggerBridge.Build(lines, null).WtgTotal);
        }

        [Fact]
        public void Report_CountsKeptFindingsAndMarksTheSummaryCard()
        {
            Model m;
            // The script yields a location leak, a group leak and a loop without exitwhen.
            List<Finding> F = Run(Trig("    local location p = Location(0., 0.)\n    local group g = CreateGroup()\n    loop\n    endloop"), out m);
            // Kind feeds the data-kind filter checkboxes in the report.
            foreach (Finding f in F) f.Kind = Exempt.KindOf(m, f);
            Finding gone = F.Find(x => x.Title.StartsWith("单位组"));
            F.Remove(gone);
            Analyzer.CheckHotspots(m, F);                                              // 只剩 1 条泄露 → 没有热点榜
            // Reporter's settings are static fields, so each one is set here; values left by
            // another test would change the output.
            Reporter.Exempted = new List<Finding>(); Reporter.ExemptIds = new List<string>();
            Reporter.ExemptProfile = ""; Reporter.ServeUrl = "";
            string plain = Reporter.Html(m, F);
            Assert.DoesNotContain("<h2>八、", plain);
            Assert.DoesNotContain("class=\"exbar\"", plain);
            Assert.DoesNotContain("累积热点榜", plain);

            F.Add(gone);
            Analyzer.CheckHotspots(m, F);
            Program.SortFindings(F);
            // After sorting, the first finding is the single high one. It moves to
            // Reporter.Exempted with id 0123abcd and is removed from F, the way an exemption would
            // be applied.
            Reporter.Exempted = new List<Finding> { F[0] }; Reporter.ExemptIds = new List<string> { "0123abcd" };
            F.RemoveAt(0);
            Reporter.ExemptProfile = "档案"; Reporter.ServeUrl = "http://127.0.0.1:1/api/exempt"; Reporter.SessionIndex = 3; Reporter.ExemptTarget = "档案";
            Reporter.ExemptKinds = new HashSet<string> { "周期计时" };
            string html = Reporter.Html(m, F);
            Assert.Matches("<div class=\"card[^\"]*\"><b>0</b><span>高危</span></div>", html);     // 豁免掉的高危不计数
            Assert.Matches("<div class=\"card[^\"]*\"><b>2</b><span>中危</span></div>", html);
            Assert.Matches("<div class=\"card[^\"]*\"><b>1</b><span>提示</span></div>", html);
            Assert.Contains("本次已忽略 1 条", html);
            Assert.Equal(2, Regex.Matches(html, "class=\"exbar\"").Count);                        // 热点榜卡没有豁免条
            Assert.Equal(F, Reporter.LastOrder);
            // The hotspot card comes third, at data-idx 2, after the two medium leaks; the match
            // runs up to the next <h2>.
            string hot = Regex.Match(html, "<div class=\"fd [^\"]*\" data-cat=\"泄露\" data-idx=\"2\">.*?(?=<h2>)", RegexOptions.Singleline).Value;
            Assert.Contains("累积热点榜", hot);
            Assert.Contains("汇总项：", hot);
            Assert.Contains("<div class=\"fd ex\" data-cat=\"豁免\">", html);
            Assert.Contains("data-exid=\"0123abcd\"", html);
            Assert.Contains("data-kind=\"事件触发\"> 事件触发（2 条）", html.Replace(" checked", ""));
            Assert.True(html.IndexOf("data-kind=\"事件触发\"") < html.IndexOf("data-kind=\"周期计时\" checked"));   // 有命中的在前
            Assert.Single(Regex.Matches(html, "data-f=\"豁免\""));
            Assert.Single(Regex.Matches(html, "data-cat=\"豁免\""));
            // With ServeUrl set, the API URL and SessionIndex 3 are embedded; the plain render
            // above had neither.
            Assert.Contains("window.__EXAPI={url:\"http://127.0.0.1:1/api/exempt\",s:3}", html);
        }
    }
}
