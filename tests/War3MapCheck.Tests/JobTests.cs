/*
 * Drives the checker end to end: each test passes a script file, a folder or --qa to H.Run, then
 * checks the exit code, the console text in o and, for file jobs, the HTML report under --out.
 * Script is internal so other test classes in the assembly can reuse it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

namespace War3MapCheck.Tests
{
    // 整个任务：像用户一样在 Mono 下启动 exe，读它的输出和报告。
    public class JobTests
    {
        internal const string Script =
            "globals\n" +
            "    trigger gg_trg_Cast = null\n" +
            "endglobals\n" +
            "function Cast_Tick takes nothing returns nothing\n" +
            "    call AddSpecialEffect(\"x.mdl\", 0., 0.)\n" +
            "endfunction\n" +
            "function Trig_Cast_Actions takes nothing returns nothing\n" +
            "    call TimerStart(CreateTimer(), 0.05, true, function Cast_Tick)\n" +
            "    if ( GetLocalPlayer() == GetTriggerPlayer() ) then\n" +
            "        call CreateUnit(GetTriggerPlayer(), 'hfoo', 0., 0., 0.)\n" +
            "    endif\n" +
            "    loop\n" +
            "        call DoNothing()\n" +
            "    endloop\n" +
            "endfunction\n" +
            "function InitTrig_Cast takes nothing returns nothing\n" +
            "    set gg_trg_Cast = CreateTrigger()\n" +
            "    call TriggerRegisterAnyUnitEventBJ(gg_trg_Cast, EVENT_PLAYER_UNIT_SPELL_EFFECT)\n" +
            "    call TriggerAddAction(gg_trg_Cast, function Trig_Cast_Actions)\n" +
            "endfunction\n";

        [Fact]
        public void ScriptJob_WritesReportWithFindingsAndLines()
        {
            string dir = H.TempDir(), outDir = Path.Combine(dir, "out");
            // A Chinese file name, written as UTF-8 without a BOM.
            string j = Path.Combine(dir, "施法.j");
            File.WriteAllText(j, Script, new UTF8Encoding(false));
            string o;
            Assert.Equal(0, H.Run(out o, j, "--noopen", "--nopause", "--out", outDir));
            Assert.Contains("War3Map 脚本检查器 v", o);
            Assert.Contains("[高危][卡顿] 每次触发都启动一个永不销毁的循环计时器  | 触发器: Cast  | 行 8", o);
            Assert.Contains("[高危][崩图] 异步判断（GetLocalPlayer）的分支里改了同步状态  | 触发器: Cast  | 行 9", o);
            Assert.Contains("[高危][崩图] loop 里没有 exitwhen（死循环）  | 触发器: Cast  | 行 12", o);
            Assert.Contains("[高危][泄露] 特效创建 1 处 / 清理 0 处  | 触发器: Cast  | 行 5", o);
            string html = H.OnlyReport(outDir);
            Assert.Contains("<span class=\"ttl\">特效创建 1 处 / 清理 0 处</span>", html);
            Assert.Contains("行 10: call CreateUnit(GetTriggerPlayer(), 'hfoo「步兵」'", html);   // 标准对象名（stubs/TriggerData/StdObjects.txt）
            // 1200 per minute matches the 0.05 s repeating timer: 60 / 0.05 = 1200 effects.
            Assert.Contains("预计增长约 1200 个/分钟", html);
            Assert.Contains("EVENT_PLAYER_UNIT_SPELL_EFFECT", html);
            Assert.DoesNotContain("window.__EXAPI", html);           // 没起本机服务的报告不带交互脚本
        }

        [Fact]
        public void FolderJob_ChecksEveryScript()
        {
            string dir = H.TempDir(), outDir = Path.Combine(dir, "out"), src = Path.Combine(dir, "src");
            Directory.CreateDirectory(Path.Combine(src, "b"));
            File.WriteAllText(Path.Combine(src, "a.j"), Script);
            File.WriteAllText(Path.Combine(src, "b", "war3map.j"), "function main takes nothing returns nothing\nendfunction\n");
            string o;
            // The input is a folder; both a.j and b/war3map.j in its subfolder are found, giving
            // two reports.
            Assert.Equal(0, H.Run(out o, src, "--noopen", "--nopause", "--out", outDir));
            Assert.Contains("在文件夹中找到 2 个脚本", o);
            Assert.Equal(2, Directory.GetFiles(outDir, "*.html").Length);
            Assert.Single(Directory.GetFiles(outDir, "b_*.html"));    // war3map.j 取上级目录名
        }

        [Fact]
        public void QaJob_PassesOnSampleAndSelfTest()
        {
            string o;
            // --qa takes no path or output folder, and both its sample check and its interactive
            // self-test must report PASS.
            Assert.Equal(0, H.Run(out o, "--qa"));
            Assert.Contains("QA PASS", o);
            Assert.Contains("交互自测 PASS", o);
        }
    }
}
