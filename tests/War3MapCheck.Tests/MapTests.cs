/*
 * Covers the bridge between editor trigger data (war3map.wtg) and the J script, the rules that
 * need both sides, and loading maps from an MPQ package or a project folder. Fixtures are built in
 * memory. WeScript gives two J triggers, A and B, that run each other. PairWtg encodes matching
 * editor triggers plus one that exists only in the editor. MapFiles adds strings, unit data and a
 * noise file before WriteMap packs them. The rule tests go through Rules, which parses WeScript,
 * loads the wtg, builds the bridge and runs only TriggerRules.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Xunit;

namespace War3MapCheck.Tests
{
    // 地图包 / w3x2lni 工程 / 编辑器触发器（war3map.wtg）与 J 脚本的桥接
    public class MapTests
    {
        // World Editor 生成的样子：// Trigger: 头注释分块，A 与 B 互相「运行触发器」
        internal const string WeScript =
            "globals\n" +
            "    trigger gg_trg_A = null\n" +
            "    trigger gg_trg_B = null\n" +
            "endglobals\n" +
            "//===========================================================================\n" +
            "// Trigger: A\n" +
            "//===========================================================================\n" +
            "function Trig_A_Actions takes nothing returns nothing\n" +
            "    if ( GetLocalPlayer() == Player(0) ) then\n" +
            "        call CreateUnit(Player(0), 'h000', 0., 0., 0.)\n" +
            "    endif\n" +
            "    call TriggerExecute(gg_trg_B)\n" +
            "endfunction\n" +
            "function InitTrig_A takes nothing returns nothing\n" +
            "    set gg_trg_A = CreateTrigger()\n" +
            "    call TriggerRegisterAnyUnitEventBJ(gg_trg_A, EVENT_PLAYER_UNIT_DEATH)\n" +
            "    call TriggerAddAction(gg_trg_A, function Trig_A_Actions)\n" +
            "endfunction\n" +
            "//===========================================================================\n" +
            "// Trigger: B\n" +
            "//===========================================================================\n" +
            "function Trig_B_Actions takes nothing returns nothing\n" +
            "    local location p = Location(0., 0.)\n" +
            "    call TriggerExecute(gg_trg_A)\n" +
            "endfunction\n" +
            "function InitTrig_B takes nothing returns nothing\n" +
            "    set gg_trg_B = CreateTrigger()\n" +
            "    call TriggerRegisterAnyUnitEventBJ(gg_trg_B, EVENT_PLAYER_UNIT_ATTACKED)\n" +
            "    call TriggerAddAction(gg_trg_B, function Trig_B_Actions)\n" +
            "endfunction\n" +
            "//***************************************************************************\n" +
            "function main takes nothing returns nothing\n" +
            "    call InitTrig_A()\n" +
            "    call InitTrig_B()\n" +
            "endfunction\n";

        /// <summary>
        /// Editor counterpart of one WeScript trigger: a death event, an item drop at udg_Point and
        /// a run-trigger action on gg_trg_&lt;target&gt;, whose child slot 0 sets local n to 1.
        /// That makes four ECA nodes per trigger, which count toward the 10 action nodes asserted
        /// later.
        /// </summary>
        static H.Trig Runs(string name, string target)
        {
            return new H.Trig
            {
                Name = name,
                Roots = new[] {
                    H.Ev("TriggerRegisterAnyUnitEventBJ", "EVENT_PLAYER_UNIT_DEATH"),
                    H.Act("CreateItemLoc", "phea", "udg_Point"),
                    H.Act("YDWEExecuteTriggerMultiple", "gg_trg_" + target, "tirggerexecute_notcondition")
                        .In(0, H.Act("YDWESetAnyTypeLocalVariable", "integer", "n", "1")),
                }
            };
        }

        internal static byte[] PairWtg()
        {
            // A third trigger, with Run = 1, that has no J block, so only 2 of the 3 editor
            // triggers are matched. Its event and its self-disabling action add two nodes, giving
            // 4 + 4 + 2 = 10.
            var only = new H.Trig { Name = "只在编辑器里", Run = 1, Roots = new[] { H.Ev("MapInitializationEvent"), H.Act("DisableTrigger", H.Call("GetTriggeringTrigger")) } };
            return H.Wtg(Runs("A", "B"), Runs("B", "A"), only);
        }

        [Fact]
        public void ScriptWithWtgJob_BridgesTriggersAndReportsCycle()
        {
            string dir = H.TempDir(), outDir = Path.Combine(dir, "out");
            File.WriteAllText(Path.Combine(dir, "war3map.j"), WeScript);
            File.WriteAllBytes(Path.Combine(dir, "war3map.wtg"), PairWtg());
            string o;
            Assert.Equal(0, H.Run(out o, Path.Combine(dir, "war3map.j"), "--noopen", "--nopause", "--out", outDir));
            // The 10 action nodes are the 4 + 4 + 2 ECA nodes built by Runs and PairWtg, events
            // included.
            Assert.Contains("触发器(编辑器): 3 个（分类 1，变量 1，动作节点 10）", o);
            // Only A and B have both a J block and an editor trigger, so 2 of the 3 editor
            // triggers are matched.
            Assert.Contains("触发器桥接: J 侧 2 个触发器块，与编辑器对上 2 / 3", o);
            string html = H.OnlyReport(outDir);
            Assert.Contains("单一路径循环调用（2 环节）：A → B → A", html);
            Assert.Contains("<h2>七、编辑器触发器</h2>", html);
            // Editor actions are rendered with readable names followed by their raw arguments; the
            // YDWE marker and the self reference are shown as 当前触发器.
            Assert.Contains("- 运行触发器 [YDWE] (gg_trg_B, tirggerexecute_notcondition)", html);
            Assert.Contains("- 触发器 - 关闭触发 (当前触发器)", html);
        }

        [Fact]
        public void CrossFilter_DowngradesLeakOfSelfClosingTriggerAndTrimsRate()
        {
            string dir = H.TempDir(), wtg = Path.Combine(dir, "war3map.wtg");
            File.WriteAllBytes(wtg, H.Wtg(new H.Trig { Name = "开局", Roots = new[] {
                H.Ev("TriggerRegisterTimerEventPeriodic", "1.00"), H.Act("DisableTrigger", H.Call("GetTriggeringTrigger")) } }));
            // The J block's header name 开局 matches the editor trigger, although its variable is
            // gg_trg_Start.
            Model m = H.Parse(
                "// Trigger: 开局\n" +
                "function Trig_Start_Actions takes nothing returns nothing\n    local location p = Location(0., 0.)\n    call DisableTrigger(GetTriggeringTrigger())\nendfunction\n" +
                "function InitTrig_Start takes nothing returns nothing\n    set gg_trg_Start = CreateTrigger()\n" +
                "    call TriggerRegisterTimerEventPeriodic(gg_trg_Start, 1.00)\n    call TriggerAddAction(gg_trg_Start, function Trig_Start_Actions)\nendfunction\n");
            // Both Wtg and Bridge are set on the model before any rule runs.
            m.Wtg = WtgLoader.Load(wtg);
            Assert.True(m.Wtg.Ok, m.Wtg.Error);
            m.Bridge = TriggerBridge.Build(m.L, m.Wtg);
            var F = new List<Finding>();
            Analyzer.Run(m, F);
            // Judged from J alone, the location leak is medium at 60 per minute: one leak per
            // firing of the 1.00 s periodic event.
            Finding f = F.Find(x => x.Title == "坐标点创建 1 处 / 清理 0 处");
            Assert.Equal("中危", f.Severity);
            Assert.Contains("预计增长约 60 个/分钟", f.Advice);
            TriggerRules.Run(m, F);
            // CrossFilter changes the same Finding object in place. Because the editor trigger
            // disables itself when it first fires, the leak cannot accumulate: severity drops to
            // 提示, Rate becomes 0 and the advice is rewritten.
            TriggerRules.CrossFilter(m, F);
            Assert.Equal("提示", f.Severity);
            Assert.Equal(0, f.Rate);
            Assert.Equal("创建的坐标点用完后调用 RemoveLocation 释放（触发器只跑一次，不会累积）", f.Advice);
        }

        /// <summary>
        /// Shared setup for the editor-rule tests: writes the given triggers to a fresh wtg, pairs
        /// them with WeScript's A and B blocks, and returns only TriggerRules findings, so Analyzer
        /// findings never appear.
        /// </summary>
        static List<Finding> Rules(params H.Trig[] trigs)
        {
            string wtg = Path.Combine(H.TempDir(), "war3map.wtg");
            File.WriteAllBytes(wtg, H.Wtg(trigs));
            Model m = H.Parse(WeScript);
            m.Wtg = WtgLoader.Load(wtg);
            Assert.True(m.Wtg.Ok, m.Wtg.Error);
            m.Bridge = TriggerBridge.Build(m.L, m.Wtg);
            var F = new List<Finding>();
            TriggerRules.Run(m, F);
            return F;
        }

        /// <summary>
        /// IfThenElseMultiple holds the condition in child slot 0 and the then-actions in slot 1.
        /// </summary>
        static H.Eca If(H.Eca cond, params H.Eca[] then) { return H.Act("IfThenElseMultiple").In(0, cond).In(1, then); }
        /// <summary>
        /// Compares a YDWE local integer for equality with a literal value.
        /// </summary>
        static H.Eca LocalIs(string name, string v) { return H.Cond("OperatorCompareInteger", H.Call("YDWEGetAnyTypeLocalVariable", name), "OperatorEqual", v); }
        static H.Eca SetLocal(string name, string v) { return H.Act("YDWESetAnyTypeLocalVariable", "integer", name, v); }

        [Fact]
        public void PairRules_AddSiblingIfsAndSeeRemovalsInOtherTriggers()
        {
            H.Eca death = H.Ev("TriggerRegisterAnyUnitEventBJ", "EVENT_PLAYER_UNIT_DEATH");
            H.Eca drop = H.Act("CreateItemLoc", "phea", "udg_P");
            // The two sibling ifs test different locals, so they are not mutually exclusive and
            // both drops can run. Even after taking the maximum over exclusive branches, the net
            // stays at 2.
            var two = new H.Trig { Name = "甲", Roots = new[] { death, If(LocalIs("n", "1"), drop), If(LocalIs("k", "2"), drop) } };
            var one = new H.Trig { Name = "乙", Roots = new[] { death, drop } };
            List<Finding> F = Rules(two, one);
            Assert.Contains(F, f => f.Title == "创建 2 处物品 / 清理 0 处（按互斥分支取最大后仍净余 2）");   // 并列的两个 if 都会跑
            Assert.Contains(F, f => f.Title == "对象 ID phea 多处创建、从不删除（疑似持续增长）");

            var remove = new H.Trig { Name = "丙", Roots = new[] { death, H.Act("RemoveItem", "udg_I") } };
            // A RemoveItem on udg_I in a third trigger is enough to clear the phea finding,
            // although nothing in the fixture links udg_I to phea.
            Assert.DoesNotContain(Rules(two, one, remove), f => f.Title.StartsWith("对象 ID phea"));      // 别的触发器里有删除
        }

        [Fact]
        public void CycleGate_SettledByAssignmentInTheBranchNoLongerApplies()
        {
            // A 把 n = 2 传给 B；B 在分支里先把 n 设成 1，再在「n == 1」下运行 A → 真的成环
            var a = new H.Trig { Name = "A", Roots = new[] { H.Ev("TriggerRegisterAnyUnitEventBJ", "EVENT_PLAYER_UNIT_DEATH"),
                H.Act("YDWEExecuteTriggerMultiple", "gg_trg_B", "tirggerexecute_notcondition").In(0, SetLocal("n", "2")) } };
            // B's gate n == 1 is met because the same branch first sets n to 1, overriding the 2
            // that A passes in. The cycle is therefore reported as a plain cycle, not as one whose
            // arguments fail to match.
            var b = new H.Trig { Name = "B", Roots = new[] { H.Ev("TriggerRegisterAnyUnitEventBJ", "EVENT_PLAYER_UNIT_DEATH"),
                If(LocalIs("x", "5"), SetLocal("n", "1"), If(LocalIs("n", "1"), H.Act("YDWEExecuteTriggerMultiple", "gg_trg_A", "tirggerexecute_notcondition"))) } };
            List<Finding> F = Rules(a, b);
            Assert.Contains(F, f => f.Title == "单一路径循环调用（2 环节）：A → B → A");
            Assert.DoesNotContain(F, f => f.Title.StartsWith("参数对不上的调用环"));
        }

        [Fact]
        public void UnknownEcaName_FailsWtgButJAnalysisGoesOn()
        {
            string dir = H.TempDir(), outDir = Path.Combine(dir, "out");
            File.WriteAllText(Path.Combine(dir, "war3map.j"), WeScript);
            // A single action with an undefined name makes the whole wtg load fail.
            File.WriteAllBytes(Path.Combine(dir, "war3map.wtg"), H.Wtg(new H.Trig { Name = "A", Roots = new[] { H.Act("NoSuchAction") } }));
            string o;
            Assert.Equal(0, H.Run(out o, Path.Combine(dir, "war3map.j"), "--noopen", "--nopause", "--out", outDir));
            // The run still exits 0. Without editor data, the leak in B keeps its J-side medium
            // severity.
            Assert.Contains("[警告] 触发器解析失败: 未定义的触发器动作: type=action name=NoSuchAction（本次只做 J 分析）", o);
            Assert.Contains("[中危][泄露] 坐标点创建 1 处 / 清理 0 处  | 触发器: B", o);
        }

        /// <summary>
        /// Contents of the test map. STRING 1 in the string table names a unit. Of the three custom
        /// units, h000 derives from hfoo and takes its name from TRIGSTR_001, h001 derives from
        /// h000 with no name, and h002 derives from hpea with no name.
        /// </summary>
        static Dictionary<string, byte[]> MapFiles()
        {
            var files = new Dictionary<string, byte[]>();
            files["war3map.j"] = Encoding.UTF8.GetBytes(WeScript);
            files["war3map.wtg"] = PairWtg();
            files["war3map.wts"] = Encoding.UTF8.GetBytes("STRING 1\n// 单位名\n{\n火焰步兵\n}\n\nSTRING 2\n{\n第一行\n第二行\n}\n");
            files["war3map.w3u"] = H.W3u(new[] { "h000", "hfoo", "TRIGSTR_001" }, new[] { "h001", "h000", null }, new[] { "h002", "hpea", null });
            var noise = new byte[5000];                                  // 压不小：扇区原样存；带目录的名字
            new Random(7).NextBytes(noise);
            files["ui\\noise.bin"] = noise;
            return files;
        }

        /// <summary>
        /// Packs MapFiles into 测试图.w3x with the given encryption and zlib flags and returns its
        /// path. Each call rebuilds the files, and the fixed seed makes the noise bytes identical
        /// every time.
        /// </summary>
        internal static string WriteMap(string dir, bool encrypt, bool zlib)
        {
            string p = Path.Combine(dir, "测试图.w3x");
            File.WriteAllBytes(p, H.Mpq(MapFiles(), 16, encrypt, zlib));
            return p;
        }

        [Fact]
        public void MapPackageJob_ReadsCollidingEntriesAndNamesCustomUnits()
        {
            string dir = H.TempDir(), outDir = Path.Combine(dir, "out");
            string map = WriteMap(dir, false, false);
            string o;
            Assert.Equal(0, H.Run(out o, map, "--noopen", "--nopause", "--out", outDir));
            // war3map.j must be unpacked, and the output must show no rename note because the wtg
            // keeps its standard name.
            Assert.Contains("已解出 : war3map.j ", o);
            Assert.Contains("war3map.w3u ", o);                        // wtg 与 w3u 抢同一个哈希格
            Assert.DoesNotContain("改名", o);
            // All three custom units from w3u are loaded.
            Assert.Contains("物体数据: 单位 3 /", o);
            Assert.Contains("触发器桥接: J 侧 2 个触发器块，与编辑器对上 2 / 3", o);
            string html = H.OnlyReport(outDir);
            // h000 gets its custom name from the string table, and phea gets its standard item
            // name.
            Assert.Contains("h000「火焰步兵」", html);
            Assert.Contains("phea「治疗药水」", html);
            Assert.DoesNotContain("「治疗药水」「治疗药水」", html);      // 编辑器触发器的证据已带名字，报告不再补一遍
            Assert.Contains("地图包（.w3x/.w3m）", html);
        }

        [Fact]
        public void MapPackage_EncryptedTablesFilesAndZlibSectors()
        {
            // The second archive passes one more flag to H.Mpq. Both archives must read back
            // identically.
            string map = WriteMap(H.TempDir(), true, true), single = Path.Combine(H.TempDir(), "单块.w3x");
            File.WriteAllBytes(single, H.Mpq(MapFiles(), 16, true, false, true));
            foreach (string p in new[] { map, single })
                using (MpqArchive mpq = MpqArchive.Open(p))
                {
                    // Both the hash table and the block table must be flagged as encrypted.
                    Assert.True(mpq.HashEncrypted && mpq.BlockEncrypted);
                    string err;
                    foreach (var kv in MapFiles()) Assert.Equal(kv.Value, mpq.Read(kv.Key, out err));   // 加密扇区长度不是 4 的倍数，尾巴也要原样读回
                    Assert.NotNull(mpq.Read("War3Map.W3U", out err));           // 名字不分大小写
                    Assert.Null(mpq.Read("war3map.w3a", out err));
                }

            var renamed = MapFiles();                                         // 触发器表改了名：按开头的 WTG! 认回来
            renamed["x\\t.dat"] = renamed["war3map.wtg"];
            renamed.Remove("war3map.wtg");
            string rmap = Path.Combine(H.TempDir(), "改名.w3x");
            File.WriteAllBytes(rmap, H.Mpq(renamed));
            // Import of the renamed entry still yields a WtgPath whose bytes equal PairWtg, plus a
            // note about the rename.
            MapPackResult rr = MapPack.Import(rmap, H.TempDir(), true);
            Assert.Contains("war3map.wtg 被改名，已按内容识别并提取", rr.Notes);
            Assert.Equal(PairWtg(), File.ReadAllBytes(rr.WtgPath));

            MapPackResult r = MapPack.Import(map, H.TempDir(), true);
            Assert.True(r.Ok, r.Error);
            Assert.Equal("火焰步兵", r.Obj.Unit["h000"].Name);                // TRIGSTR_001 → wts
            Assert.Equal("火焰步兵", r.Obj.Unit["h001"].Name);                // 没改名 → 借本图父物体的名字
            Assert.Equal("农民", r.Obj.Unit["h002"].Name);                    // 父物体是标准单位 → 标准名称表
            // NameFromBase records that h001's name was borrowed from its parent.
            Assert.True(r.Obj.Unit["h001"].NameFromBase);
        }

        [Fact]
        public void WtsTable_ResolvesTrigstr()
        {
            string p = Path.Combine(H.TempDir(), "war3map.wts");
            // The file starts with a BOM, and STRING 12 has a comment line before its braces.
            File.WriteAllText(p, "\uFEFFSTRING 12\n// 注释\n{\n第一行\n第二行\n}\nSTRING 3\n{\n}\n", new UTF8Encoding(false));
            Dictionary<int, string> wts = WtsTable.Load(p);
            // TRIGSTR_012 finds id 12, so leading zeros do not matter, and the text between the
            // braces keeps its inner line break.
            Assert.Equal("第一行\n第二行", WtsTable.Resolve(wts, "TRIGSTR_012"));
            Assert.Equal("", WtsTable.Resolve(wts, "TRIGSTR_3"));
            // An unknown id or a plain name comes back unchanged, and a missing file loads as an
            // empty table.
            Assert.Equal("TRIGSTR_099", WtsTable.Resolve(wts, "TRIGSTR_099"));
            Assert.Equal("步兵", WtsTable.Resolve(wts, "步兵"));
            Assert.Empty(WtsTable.Load(p + ".缺"));
        }

        [Fact]
        public void W2lJob_ChecksTheLniProjectWithIniNames()
        {
            string dir = H.TempDir(), outDir = Path.Combine(dir, "out"), proj = Path.Combine(dir, "冰封");
            Directory.CreateDirectory(Path.Combine(proj, "map"));
            Directory.CreateDirectory(Path.Combine(proj, "table"));
            File.WriteAllText(Path.Combine(proj, "map", "war3map.j"), WeScript);
            File.WriteAllText(Path.Combine(proj, "table", "unit.ini"), "[h000]\n_parent = \"hfoo\"\n-- 名字\nName = \"寒冰步兵\"\n" +
                "[h001]\n_parent = \"h000\"\n[h002]\n_parent = \"h001\"\n");
            // The .w3x here is only a short stub, not an MPQ. The run reaches the sibling 冰封
            // folder, which holds map/war3map.j and table/unit.ini.
            File.WriteAllBytes(Path.Combine(dir, "冰封.w3x"), Encoding.ASCII.GetBytes("HM3W\0\0\0\0W2L\0"));
            string o;
            Assert.Equal(0, H.Run(out o, Path.Combine(dir, "冰封.w3x"), "--noopen", "--nopause", "--out", outDir));
            Assert.Contains("w3x2lni 工程里的 .w3x 链接文件", o);
            string html = H.OnlyReport(outDir);
            Assert.Contains("h000「寒冰步兵」", html);
            // The project has no wtg, so the report states that trigger-side filtering did not
            // apply.
            Assert.Contains("没读到 war3map.wtg：触发器侧过滤没生效", html);
            // The report file name starts with the project name.
            Assert.StartsWith("冰封_", Path.GetFileName(Directory.GetFiles(outDir, "*.html")[0]));
            Assert.Equal("寒冰步兵", ObjTable.LoadFromNear(Path.Combine(proj, "map", "war3map.j")).NameOf("h002"));   // 名字隔两层继承
        }
    }
}
