/*
 * Runs semantic checks over the parsed trigger-editor tree and turns them into Finding entries.
 * Run is the entry point. It first builds a ledger of run-trigger dispatches. It then walks every
 * trigger twice through Collect and NetOfList to pair creations with cleanups for each object
 * kind. After that it builds a trigger call graph, finds cycles in it and checks their parameters,
 * and finally reports object IDs that only grow, very long triggers and heavily called triggers.
 * Run also fills the static tables OBJ, ONESHOT, SELFOPEN and DEATHBOSS, which CrossFilter reads
 * afterwards, so CrossFilter only has useful data once Run has processed the same Model.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace War3MapCheck
{
    /// <summary>
    /// 触发器侧语义规则：在 J 侧“头部计数”之上再往前走一步。
    ///
    /// 这一步只回答一个问题：一段对象创建有没有可能在游戏过程中重复发生？
    ///     — 重复发生 → 真的会累积（中危）
    ///     — 只发生一次 / 会被自己关掉 → 是“一次性设置”，不构成持续泄漏
    ///
    /// 规则按 ECA 树里看得到的东西判断：
    ///     节点名里带 TurnOffTrigger / DisableTrigger
    ///     节点里写着 “关闭触发” / DisableTrigger(GetTriggeringTrigger(
    /// </summary>
    internal static class TriggerRules
    {
        /// <summary>
        /// Describes one tracked object kind. Keys are lower-case substrings tested against a
        /// node's lower-cased function name, so one key covers several real function names. Sev is
        /// the severity used for non-unit pairs when no intent, Run value or drop rule picks a
        /// different one.
        /// </summary>
        private sealed class Kind
        {
            /// <summary>
            /// Name is the key in the cre, des and net dictionaries and is also compared literally,
            /// for example against 单位 in Run, CollectEca and NetOfEca. Renaming a kind therefore
            /// changes those lookups as well.
            /// </summary>
            public string Name = "";
            public string Sev = "中危";
            /// <summary>
            /// When set, Run drops this kind for any trigger whose collected function names contain
            /// a timer start, an event registration or an any-type local variable call.
            /// </summary>
            public bool HandoffExempt;         // 看得见交接去向时按一次性处理（临时变量/组）
            /// <summary>
            /// Only kinds with this flag feed the growth table in Run. Their rows are keyed by the
            /// four-character codes found in the creating node's arguments.
            /// </summary>
            public bool GrowthRule;            // 「只增不减」：同一个对象 ID 在多个触发器里创建、全图没有删除时单独汇总
            /// <summary>
            /// Creation is tested before destruction, so a function name containing a key from both
            /// lists is counted only as a creation of this kind.
            /// </summary>
            public string[] CreateKeys = new string[0];
            public string[] DestroyKeys = new string[0];
        }

        // 一处创建：所在 ECA 节点、条件路径、写入的变量
        private sealed class Cre
        {
            /// <summary>
            /// Eca is the creating node itself. Its arguments are later scanned for object codes,
            /// and its text is printed as evidence.
            /// </summary>
            public WtgEca Eca = new WtgEca();
            /// <summary>
            /// Path is the chain of branch labels above the node, built by CollectEca, for example
            /// 若 &lt;condition&gt; 则 → 否则. It is empty at the trigger's top level.
            /// </summary>
            public string Path = "";
            /// <summary>
            /// Var holds the variable name when the creation sits directly in an assignment node's
            /// arguments (see AssignTarget), and is empty otherwise. Run uses it to detect several
            /// creations that all reuse one variable.
            /// </summary>
            public string Var = "";
        }

        /// <summary>
        /// CollectEca and NetOfEca test every kind against each node, and Run reports kinds in this
        /// order. A node name that matches keys of more than one kind counts once for each of them.
        /// </summary>
        private static readonly Kind[] KINDS = new Kind[]
        {
            // 按子串匹配 → 同时覆盖 YDWE 版与原版函数名
            new Kind { Name="特效", Sev="中危", HandoffExempt=true,
                        CreateKeys  = new[]{"addspecialeffect","ydweaddspecialeffect","createeffect"},
                        DestroyKeys = new[]{"destroyeffect"} },
            new Kind { Name="单位", Sev="中危",
                        CreateKeys  = new[]{"createunit","createpermanentunit"},
                        DestroyKeys = new[]{"removeunit","killunit","unitapplytimedlife"} },
            new Kind { Name="物品", Sev="中危", GrowthRule=true,
                        CreateKeys  = new[]{"createitem"},
                        DestroyKeys = new[]{"removeitem","killitem"} },
            new Kind { Name="可破坏物", Sev="中危", GrowthRule=true,
                        CreateKeys  = new[]{"createdestructable"},
                        DestroyKeys = new[]{"removedestructable","killdestructable"} },
            new Kind { Name="闪电", Sev="中危", GrowthRule=true,
                        CreateKeys  = new[]{"addlightning","createlightning"},
                        DestroyKeys = new[]{"destroylightning"} },
            // 飘字：除 DestroyTextTag 外，SetTextTagLifespan / FadePoint / Age 也算清理 → 只报提示
            new Kind { Name="飘字", Sev="提示", GrowthRule=true,
                        CreateKeys  = new[]{"createtexttag"},
                        DestroyKeys = new[]{"destroytexttag","settexttaglifetime","settexttagfadepoint","settexttagage"} },
            // 单位组 / 坐标点：常作参数即时用完，只报低危
            new Kind { Name="单位组", Sev="低危", HandoffExempt=true,
                        CreateKeys  = new[]{"creategroup"},
                        DestroyKeys = new[]{"destroygroup"} },
            new Kind { Name="坐标点", Sev="低危", HandoffExempt=true,
                        CreateKeys  = new[]{"location","getunitloc","getrectcenter","polarprojection","offsetlocation","getspelltargetloc"},
                        DestroyKeys = new[]{"removelocation"} },
        };

        // 「创建 X 处 / 清理 Y 处」结论最多逐条列出的条数
        private const int PAIR_CAP = 60;

        // ---------------- 意图识别（区分设计行为，不盲判） ----------------
        // 玩法类关键词命中 → 这条“累积”大概率是设计掉落/玩法，不报。
        private static readonly string[] KW_DROP  = {"掉落","掉宝","宝箱","抽奖","奖励","战利品","随机物品","出货","开箱","木桶","箱子","采集","获得","拾取","整合","合成","兑换","材料","资源"};
        /// <summary>
        /// ClassifyIntent scans these lists in a fixed order: story, drop, game, UI, hint. The
        /// first hit decides the intent, so a keyword found in two lists, such as 指引 here and in
        /// KW_HINT, resolves to the earlier list, 刷怪/玩法.
        /// </summary>
        private static readonly string[] KW_GAME  = {"怪物","刷怪","出兵","兵营","波次","刷新","野怪","BOSS","boss","副本","指引"};
        /// <summary>
        /// UI and display words. Note that 物品描述 and 设置物品 also make item-related triggers classify
        /// as 「UI/展示」 rather than as drops, unless a drop or game word is found first.
        /// </summary>
        private static readonly string[] KW_UI    = {"选择","展示","界面","图标","模型","预览","面板","列表","UI设置","UI","皮肤","物品描述","设置物品","物品栏","背包","属性面板","选项","残影","马甲","轨迹","影子","光影","嘉年华"};
        /// <summary>
        /// Checked first, so any trigger whose category, name or description mentions
        /// initialisation or story wins over every other intent.
        /// </summary>
        private static readonly string[] KW_STORY = {"主线","剧情","关卡","开场","开局","初始设置","初始化","安排","过场","导演","序章"};
        /// <summary>
        /// Checked last, so these words only decide the intent when no story, drop, game or UI word
        /// matched.
        /// </summary>
        private static readonly string[] KW_HINT  = {"提示","警告","引导","标记","指引","传送"};

        /// <summary>
        /// Set at the very start of Run, before the model is validated. HasTimedLife and Anno1 fall
        /// back to false or to the raw value while it is null.
        /// </summary>
        private static ObjTable OBJ;               // 供 HasTimedLife 取 abilList 名字
        // 一次性 / 自我开启 / 死亡 BOSS 判定表：key=触发器名，由 Run 逐触发器填写
        private static readonly Dictionary<string, bool> ONESHOT   = new Dictionary<string, bool>(StringComparer.Ordinal);
        /// <summary>
        /// True when any node in the trigger opens or enables the trigger itself. A self-open
        /// cancels the one-shot verdict stored in ONESHOT.
        /// </summary>
        private static readonly Dictionary<string, bool> SELFOPEN  = new Dictionary<string, bool>(StringComparer.Ordinal);
        /// <summary>
        /// True when the trigger contains an any-unit or player-unit death registration together
        /// with a unit-type comparison. CrossFilter treats such triggers as one-shot when they have
        /// fewer than three callers.
        /// </summary>
        private static readonly Dictionary<string, bool> DEATHBOSS = new Dictionary<string, bool>(StringComparer.Ordinal);

        // 当前正在收集的触发器变量名（用于识别「关闭/开启自己」）
        private static string CUR_VAR = "";

        // 环上含这些分类/名称的触发器 → 算全图类
        private static readonly string[] KW_GLOBAL = {"系统","全局","主循环","计时器","初始化","通用","事件","时间","任务","选择","选人","存档","商店","界面"};

        // ================================================================
        // 「执行触发器」派发台账：按目标统计「无视条件 / 检查条件」两种派发，
        // 并标出没注册条件的目标（对它们改成「检查条件」不会新增防护）
        // ================================================================
        private static void RuleRunFlag(Model m, List<Finding> F)
        {
            // Builds the run-trigger dispatch ledger as up to two hint findings. Nothing is
            // produced without a loaded editor tree. varName maps each trigger variable to its
            // trigger name for display, and the first trigger seen for a variable keeps the entry.
            if (m.Wtg == null || !m.Wtg.Ok) return;
            List<WtgTrigger> trigs = m.Wtg.Triggers;
            TriggerBridge br = m.Bridge;
            var varName = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var t in trigs)
            {
                TriggerBridge.Section sec = SectionOf(br, t);
                if (sec != null && sec.Var.Length > 0 && !varName.ContainsKey(sec.Var))
                    varName[sec.Var] = TrigName(t);
            }

            // byTarget counts call sites per callee variable. Slot 0 holds sites whose flag equals
            // the ignore-condition text exactly; slot 1 holds every other non-empty flag.
            var byTarget = new Dictionary<string, int[]>();   // 目标变量 → [无视条件, 检查条件]
            int noCond = 0, hasCond = 0, unknown = 0;
            foreach (var t in trigs)
            {
                if (t.CallSites == null) continue;
                foreach (WtgCallSite cs in t.CallSites)
                {
                    if (cs.CalleeVar == null || cs.CalleeVar.Length == 0) continue;
                    // Sites with no callee are dropped silently. Sites with a callee but no flag
                    // only add to unknown, which is reported as a side note.
                    if (cs.Flag == null || cs.Flag.Length == 0) { unknown++; continue; }
                    int[] cnt;
                    if (!byTarget.TryGetValue(cs.CalleeVar, out cnt))
                    {
                        cnt = new int[2];
                        byTarget[cs.CalleeVar] = cnt;
                    }
                    if (cs.Flag == "无视条件") { cnt[0]++; noCond++; }
                    else { cnt[1]++; hasCond++; }
                }
            }
            // With no flagged dispatches at all, neither finding is produced.
            if (noCond + hasCond == 0) return;

            // 脚本里注册过条件的触发器变量
            var withCond = new HashSet<string>();
            if (m.L != null && m.L.Length != 0)
            {
                // Collects every identifier passed as the first argument of TriggerAddCondition in
                // any entry of m.L. A target missing from this set is marked with a star below and
                // goes into the second finding.
                var rx = new Regex(@"TriggerAddCondition\(\s*([A-Za-z0-9_]+)");
                for (int i = 0; i < m.L.Length; i++)
                    foreach (Match mt in rx.Matches(m.L[i])) withCond.Add(mt.Groups[1].Value);
            }

            var sorted = new List<KeyValuePair<string, int[]>>(byTarget);
            // Sorted by ignore-condition count, highest first. This lets the listing loop stop at
            // the first zero, because every later entry is zero too.
            sorted.Sort((x, y) => y.Value[0].CompareTo(x.Value[0]));

            // Appends the trigger name in full-width brackets when the variable is known. For
            // example, a variable v1 mapped to trigger T prints as v1（T）. Unknown variables print
            // bare.
            string ShowName(string v)
            {
                string nm;
                if (!varName.TryGetValue(v, out nm)) return v;
                return v + "（" + nm + "）";
            }

            var sb = new StringBuilder();
            // The headline totals count only flagged sites. The number of targets is the number of
            // distinct callee variables that have at least one flagged site.
            sb.Append("全图「执行触发器」派发共 ").Append(noCond + hasCond).Append(" 处：无视条件 ").Append(noCond)
              .Append(" 处 / 检查条件 ").Append(hasCond).Append(" 处，覆盖 ").Append(byTarget.Count).Append(" 个目标触发器。\n");
            if (unknown > 0)
                sb.Append("（另有 ").Append(unknown).Append(" 处运行触发器节点没读到条件开关参数，未计入。）\n");
            sb.Append("\n无视条件最多的目标（无视 / 检查 / 是否注册了条件）：\n");
            int shown = 0;
            foreach (var kv in sorted)
            {
                if (kv.Value[0] == 0) break;
                // At most 18 targets are written. The overflow line points to the second finding,
                // which lists the unregistered targets separately.
                if (shown >= 18) { sb.Append("  …（其余目标见下一条）\n"); break; }
                sb.Append("  ").Append(ShowName(kv.Key)).Append("：无视 ").Append(kv.Value[0]).Append(" / 检查 ").Append(kv.Value[1])
                  .Append(" / ").Append(withCond.Contains(kv.Key) ? "已注册条件" : "★未注册条件").Append("\n");
                shown++;
            }
            var f = new Finding();
            f.Category = "崩图"; f.Severity = "提示";
            f.Title = "执行触发器派发台账：无视条件 " + noCond + " 处 / 检查条件 " + hasCond + " 处";
            f.Evidence = sb.ToString();
            f.Advice = "「无视条件」的调用会绕过目标触发器的 Disable/Enable 守卫，是‘重入/成环’类崩溃的入口；「检查条件」会先问 IsTriggerEnabled 再执行。改法：把这些派发改成「检查条件」（编辑器里“执行触发器”节点的条件开关，或直接把触发器数据里的 tirggerexecute_notcondition 换成 tirggerexecute_hascondition）；改完再跑一次检查器，这里的“无视条件”应归零。注意：标了 ★未注册条件 的目标，对它改成“检查条件”不会新增任何防护（详见下一条）。";
            F.Add(f);

            // The second finding covers every target without a registered condition, whatever its
            // flag mix, and totals both flags. For example, a target with 3 ignore and 2 check
            // calls adds 5 to bareTotal.
            var bare = new List<KeyValuePair<string, int[]>>();
            int bareTotal = 0;
            foreach (var kv in sorted)
            {
                if (withCond.Contains(kv.Key)) continue;
                bare.Add(kv);
                bareTotal += kv.Value[0] + kv.Value[1];
            }
            if (bare.Count == 0) return;
            // Re-sorted by total dispatches, so the most-called unregistered targets come first.
            bare.Sort((x, y) => (y.Value[0] + y.Value[1]).CompareTo(x.Value[0] + x.Value[1]));

            var sb2 = new StringBuilder();
            sb2.Append("合计 ").Append(bareTotal).Append(" 处派发的目标是‘没注册条件’的触发器（共 ").Append(bare.Count).Append(" 个），最热的：\n");
            int listed = 0;
            foreach (var kv in bare)
            {
                // Only the first 15 targets are written. The overflow line states how many were
                // left out, for example 20 targets gives 「其余 5 个」.
                if (listed >= 15) { sb2.Append("  …（其余 ").Append(bare.Count - 15).Append(" 个略）\n"); break; }
                sb2.Append("  ").Append(ShowName(kv.Key)).Append("：共 ").Append(kv.Value[0] + kv.Value[1])
                   .Append(" 次（无视 ").Append(kv.Value[0]).Append(" / 检查 ").Append(kv.Value[1]).Append("）\n");
                listed++;
            }
            var f2 = new Finding();
            f2.Category = "崩图"; f2.Severity = "提示";
            f2.Title = "这些目标没注册条件：「检查条件」只是等价改写（少的是防护，不是执行）×" + bare.Count;
            f2.Evidence = sb2.ToString();
            f2.Advice = "【实测】TriggerEvaluate(没有任何条件的触发器) = true，所以把调用它们的“无视条件”改成“检查条件”后：动作照样执行、行为完全等价，只是没有新增任何防护 —— 是“白改”，不是“改坏”。反过来说，若哪次改动后这些目标的功能失效了，原因一定不在这里，要去查“条件依赖事件上下文”和“触发器已启用锁”那两类（见同批新增的规则）。要真正防重入，得先给它们补一个守卫条件（例如 return ( IsTriggerEnabled(GetTriggeringTrigger()) == true )），或在动作开头加 if not IsTriggerEnabled(GetTriggeringTrigger()) then return endif。";
            F.Add(f2);
        }

        // ================================================================
        // 主入口：创建 / 清理配对、循环调用、多处创建、超长触发器、热点触发器
        // ================================================================
        public static void Run(Model m, List<Finding> F)
        {
            // OBJ is stored before the validity check, so the static helpers see this model's
            // object table. before records the current finding count, so the summary line can
            // report how many findings this call added, including RuleRunFlag's.
            OBJ = m.Obj;
            if (m.Wtg == null || !m.Wtg.Ok) return;
            ObjTable obj = m.Obj;
            TriggerBridge br = m.Bridge;
            List<WtgTrigger> trigs = m.Wtg.Triggers;
            int before = F.Count;
            RuleRunFlag(m, F);

            // growth is filled only by kinds with GrowthRule during the second pass, and is read
            // by the growth-only report near the end.
            var growth = new Dictionary<string, List<string[]>>(StringComparer.Ordinal);   // 对象 ID → [触发器, 类型, 创建行]
            var intentOf = new Dictionary<string, string>(StringComparer.Ordinal);
            // Intent is classified once per trigger name. If two triggers share a name, the later
            // one overwrites the earlier one's entry.
            foreach (var t in trigs) intentOf[t.Name] = ClassifyIntent(t);

            // 第一遍：单位 ID 由哪些触发器创建、每个触发器引用的对象 ID、一次性 / 自开 / 死亡 BOSS 标志
            var unitCreators = new Dictionary<string, List<string>>(StringComparer.Ordinal);
            var codesOfTrig = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
            var removedKinds = new HashSet<string>(StringComparer.Ordinal);   // 全图哪个触发器里有过清理的对象类型
            // The first pass produces no findings. It learns, for the whole map, which unit codes
            // each trigger creates, which kinds are ever cleaned, every code each trigger
            // mentions, and the three flag tables that CrossFilter reads later.
            foreach (var t in trigs)
            {
                var cre = new Dictionary<string, List<Cre>>(StringComparer.Ordinal);
                var des = new Dictionary<string, int>(StringComparer.Ordinal);
                var all = new HashSet<string>(StringComparer.Ordinal);
                TriggerBridge.Section sec = SectionOf(br, t);
                // CUR_VAR must be set before Collect. CollectEca uses it to recognise a node that
                // names the trigger's own variable as a self close or self open.
                CUR_VAR = sec != null && sec.Var.Length > 0 ? sec.Var : "";
                Collect(t.Roots, "", cre, des, all, "");
                // A kind counts as removed if any trigger destroys it at least once. This includes
                // timed-life unit creations, which Collect books as cleanups.
                foreach (var kv in des) if (kv.Value > 0) removedKinds.Add(kv.Key);
                List<Cre> units;
                if (cre.TryGetValue("单位", out units))
                {
                    foreach (var c in units)
                        foreach (string code in CodesOf(c.Eca))
                        {
                            List<string> lst;
                            if (!unitCreators.TryGetValue(code, out lst))
                            {
                                lst = new List<string>();
                                unitCreators[code] = lst;
                            }
                            // Each trigger name is stored once per code, so the size of a code's
                            // list is the number of distinct triggers that create that unit.
                            if (!lst.Contains(t.Name)) lst.Add(t.Name);
                        }
                }
                var codes = new HashSet<string>(StringComparer.Ordinal);
                foreach (WtgEcaList l in t.Roots)
                    foreach (WtgEca e in l.Items) AllCodes(e, codes);
                codesOfTrig[t.Name] = codes;
                // A trigger is one-shot when it has a self close and no self open anywhere in it.
                // The position of the two nodes in the tree is not considered.
                ONESHOT[t.Name] = all.Contains("!selfclose") && !all.Contains("!selfopen");
                DEATHBOSS[t.Name] = (all.Contains("triggerregisteranyuniteventbj") || all.Contains("playeruniteventdeath"))
                                    && all.Contains("operatorcompareunitcode");
                SELFOPEN[t.Name] = all.Contains("!selfopen");
            }

            // 第二遍：逐触发器做创建 / 清理配对
            int pairs = 0, skipped = 0;
            // The second pass re-collects each trigger with the same CUR_VAR setup, because cre
            // and des from the first pass were not kept.
            foreach (var t in trigs)
            {
                var cre = new Dictionary<string, List<Cre>>(StringComparer.Ordinal);
                var des = new Dictionary<string, int>(StringComparer.Ordinal);
                var all = new HashSet<string>(StringComparer.Ordinal);
                TriggerBridge.Section sec = SectionOf(br, t);
                CUR_VAR = sec != null && sec.Var.Length > 0 ? sec.Var : "";
                Collect(t.Roots, "", cre, des, all, "");
                // Triggers with no creation of any kind produce no pair findings.
                if (cre.Count == 0) continue;

                // ContainsAny tests substrings of every collected name, so for example
                // ydwetimerstart also matches timerstart. A single such node anywhere marks the
                // whole trigger as handing off.
                bool handoff = ContainsAny(all, new[]{"timerstart","ydwetimerstart","triggeraddevent","ydwesetanytypelocalvariable","ydwegetanytypelocalvariable"});
                // net is the branch-aware balance, not created minus cleaned. For example, 2
                // creations in the then-branch and 1 in the else-branch with no cleanup give net
                // 2, while created is 3.
                Dictionary<string, int> net = NetOfList(t.Roots);
                string intent;
                if (!intentOf.TryGetValue(t.Name, out intent)) intent = ClassifyIntent(t);

                foreach (Kind kd in KINDS)
                {
                    List<Cre> list;
                    if (!cre.TryGetValue(kd.Name, out list)) continue;
                    int created = list.Count;
                    // cleaned is a plain total over the whole trigger and is shown only in the
                    // text. The decision to report uses left.
                    int cleaned; des.TryGetValue(kd.Name, out cleaned);
                    int left; net.TryGetValue(kd.Name, out left);
                    // Kinds that balance out or go negative are not reported. Kinds with
                    // HandoffExempt are also dropped when the trigger hands objects off.
                    if (left <= 0 || (kd.HandoffExempt && handoff)) continue;

                    // 多处创建全写进同一变量、且有删除 → 同一时刻只存活 1 个
                    bool sameVar = false;
                    string varNm = "";
                    // For example, three creations all assigned into variable X, with at least one
                    // cleanup, collapse to left = 1. If any creation has no assignment target, or
                    // two targets differ, nothing changes.
                    if (created > 1 && left > 1)
                    {
                        var vars = new HashSet<string>(StringComparer.Ordinal);
                        bool allVar = true;
                        foreach (var c in list)
                        {
                            // One creation without a target variable is enough to rule out the
                            // single-variable case.
                            if (c.Var.Length == 0) { allVar = false; break; }
                            vars.Add(c.Var);
                        }
                        if (allVar && vars.Count == 1 && cleaned > 0)
                        {
                            varNm = First(vars);
                            sameVar = true;
                            left = 1;
                        }
                    }

                    // This uses the same rule as ONESHOT: a self close with no self open anywhere
                    // in the trigger.
                    bool selfClose = all.Contains("!selfclose") && !all.Contains("!selfopen");
                    string ev = EventText(t);
                    bool isUnit = kd.Name == "单位";
                    // spell is true when the event text contains any spell-related phrase, in
                    // Chinese or as a function name.
                    bool spell = ev.Contains("施放技能") || ev.Contains("技能效果") || ev.Contains("开始施法") || ev.Contains("单位施法")
                              || ev.Contains("使用技能") || ev.Contains("PlayerUnitEventSpell") || ev.Contains("SpellEffect")
                              || ev.Contains("SpellCast") || ev.Contains("SpellChannel") || ev.Contains("SpellFinish") || ev.Contains("SpellEndcast");
                    // Unit creations in spell-event triggers are dropped before they count toward
                    // PAIR_CAP.
                    if (isUnit && spell) continue;     // 技能召唤的单位不报
                    // Only the first PAIR_CAP reported pairs become findings; later ones only
                    // increment skipped, which AddPairCapNote reports at the end. The cap is
                    // shared across the whole map, so later triggers in list order are the ones
                    // left out.
                    if (pairs >= PAIR_CAP) { skipped++; continue; }
                    pairs++;

                    bool elsewhere = false;
                    string otherCode = "";
                    HashSet<string> codes;
                    // For unit kinds, this looks for any four-character code mentioned in this
                    // trigger that the object table types as a unit and that another trigger also
                    // creates. The first such code is kept for the evidence.
                    if (isUnit && codesOfTrig.TryGetValue(t.Name, out codes))
                    {
                        foreach (string code in codes)
                        {
                            // Without an object table, no code qualifies and elsewhere stays
                            // false.
                            ObjEntry oe = obj != null ? obj.Find(code) : null;
                            List<string> creators;
                            if (oe != null && oe.Type == "单位" && unitCreators.TryGetValue(code, out creators)
                                && (creators.Count > 1 || creators.Count == 1 && creators[0] != t.Name))
                            {
                                elsewhere = true;
                                otherCode = code;
                                break;
                            }
                        }
                    }
                    // timedLife follows the trigger's functions through the bridge section rather
                    // than the editor tree; see UnitLifeInChain.
                    bool timedLife = isUnit && UnitLifeInChain(m, sec);
                    bool killDrop = false;
                    // For non-unit kinds, a creation whose node text mentions a unit's position or
                    // coordinates is treated as a kill drop.
                    if (!isUnit)
                    {
                        foreach (var c in list)
                        {
                            string tx = WtgLoader.EcaText(c.Eca);
                            if (tx.IndexOf("单位所在", StringComparison.Ordinal) >= 0 || tx.IndexOf("单位坐标", StringComparison.Ordinal) >= 0)
                            { killDrop = true; break; }
                        }
                    }
                    // frequent is true for a keyword-matched event, or whenever the trigger's
                    // variable is a key of CalledBy, whatever its count.
                    bool frequent = IsFrequentEvent(ev) || sec != null && m.Wtg.CalledBy.ContainsKey(sec.Var);
                    // A self-closing trigger counts as bounded. Otherwise, any creation path
                    // containing a bound keyword such as 小于 or 计数器 makes it bounded.
                    bool bounded = selfClose;
                    if (!bounded)
                        foreach (var c in list) if (HasBound(c.Path)) { bounded = true; break; }

                    string sev, why;
                    // For units, the first matching reason wins, in this order: intent, self
                    // close, bound, timed life, frequent event. Only the frequent case yields 中危.
                    if (isUnit)
                    {
                        if (intent.Length > 0) { sev = "提示"; why = "意图明确（" + intent + "），属于设计行为"; }
                        else if (selfClose) { sev = "提示"; why = "触发器运行后会自己关闭（只跑一次）"; }
                        else if (bounded) { sev = "提示"; why = "创建被带界限的条件包住（看起来会停）"; }
                        else if (timedLife) { sev = "提示"; why = "创建后会给单位挂「周期生命」，到时限自己消失（召唤物 / 马甲）"; }
                        else if (frequent) { sev = "中危"; why = "看不到停止条件，且会被反复调用（高频事件 / 被其他触发器引用）"; }
                        else { sev = "提示"; why = "事件看起来不会频繁触发"; }
                    }
                    else if (intent == "设计掉落")
                    {
                        // Design drops are always a hint. The reason text prefers self close, then
                        // kill drop, then the limited-creation wording.
                        sev = "提示";
                        why = selfClose ? "触发器运行后会关闭自己，掉落只发生一次"
                            : killDrop ? "物品直接生成在（被杀）单位所在位置——击杀掉落，地面物品由玩家拾取"
                            : "全图没有反复创建这个对象，掉落只会发生有限次" + (otherCode.Length > 0 ? "（" + otherCode + "）" : "");
                    }
                    else if (killDrop)
                    {
                        // A kill drop with any intent other than a design drop also ends as a
                        // hint.
                        sev = "提示";
                        why = "物品直接生成在（被杀）单位所在位置——击杀掉落，地面物品由玩家拾取，不按累积算";
                    }
                    else
                    {
                        // Other non-unit kinds keep the kind's default severity, unless the
                        // trigger has an intent or its Run value is 1; either of these lowers it
                        // to a hint with no reason line.
                        sev = intent.Length > 0 || t.Run == 1 ? "提示" : kd.Sev;
                        why = "";
                    }
                    // Final guard: any 中危 still left on a self-closing trigger, or on one whose
                    // Run value is 1, becomes a hint, and the earlier reason is overwritten.
                    if ((selfClose || t.Run == 1) && sev == "中危")
                    {
                        sev = "提示";
                        why = "只执行一次，不会累积";
                    }

                    var sb = new StringBuilder();
                    sb.Append("触发器「").Append(TrigName(t)).Append("」：创建 ").Append(kd.Name).Append(' ').Append(created)
                      .Append(" 处、清理 ").Append(cleaned).Append(" 处");
                    if (sameVar) sb.Append("；全部写进同一变量 ").Append(varNm).Append("，实际只存活 1 个");
                    else sb.Append("；按互斥分支取最大后净余 ").Append(left).Append(" 个");
                    sb.Append('\n');
                    // The evidence lists at most four creation sites. Each shows its branch path
                    // when it is not at top level, then the annotated node text.
                    int shown = 0;
                    foreach (var c in list)
                    {
                        if (shown >= 4) { sb.Append("      …\n"); break; }
                        if (c.Path.Length > 0) sb.Append("      ").Append(obj != null ? obj.Annotate(c.Path) : c.Path).Append('\n');
                        sb.Append("        · ").Append(LineOf(obj, c.Eca)).Append('\n');
                        shown++;
                    }
                    // Each verdict line is printed independently, so one finding can show several,
                    // for example intent together with self close.
                    if (intent.Length > 0) sb.Append("      意图判定: 按分类/名称/注释判断为【").Append(intent).Append("】\n");
                    if (t.Run == 1) sb.Append("      判定: 这是“地图初始化时运行”的一次性触发器。\n");
                    if (selfClose) sb.Append("      判定: 里面有“关闭触发”，运行后会自己关掉。\n");
                    if (bounded && !selfClose) sb.Append("      判定: 创建被带界限的条件包住（计数器/上限/开关类）。\n");
                    if (timedLife) sb.Append("      判定: 这些单位创建后被挂了「周期生命」（UnitApplyTimedLife），到时限会自己消失。\n");
                    if (killDrop) sb.Append("      判定: 物品直接生成在单位所在位置（击杀掉落），地面物品由玩家拾取。\n");
                    // The elsewhere note is printed only for 中危 findings, because a downgraded
                    // finding no longer depends on it.
                    if (elsewhere && sev == "中危")
                        sb.Append("      判定: 对象 ").Append(otherCode).Append("（").Append(obj != null ? obj.NameOf(otherCode) : "").Append("）在别处也被创建 → 会被反复刷出来。\n");
                    if (isUnit)
                        sb.Append("      判定: ").Append(ev.Length > 0 ? "事件 = " + ev.TrimEnd('；', ';', ' ') : "事件未知")
                          .Append(sev == "中危" ? (frequent ? "（属于会反复触发的事件）" : "（不像是高频事件）") : "").Append("。\n");
                    if (why.Length > 0) sb.Append("      结论: ").Append(why).Append('\n');

                    string advice;
                    // The first matching case wins. Hints on self-closing or Run-1 triggers get
                    // those texts first, and 中危 findings always get one of the two 中危 texts. The
                    // sameVar and intent advice are therefore reached only by the remaining
                    // lower-severity findings.
                    if (sev == "提示" && selfClose)
                        advice = "触发器里有“关闭触发”：跑完一次就关掉自己，这些创建不会累积。（仅当它被别处反复“重新打开+调用”时才需再看。）";
                    else if (sev == "提示" && t.Run == 1)
                        advice = "一次性初始化触发器，不随游玩累积；仅当它同时被其他触发器反复调用时才需关注。";
                    else if (sev == "中危" && isUnit)
                        advice = "看不到停止条件 + 会被反复创建：确认它是不是“满足条件就停”（计数器/上限/开关），或单位自带生命周期；否则建议补一个停止条件。英雄主动技能召唤的单位可忽略。";
                    else if (sev == "中危")
                        advice = "触发器不自己关闭，且掉落对象在别处被反复创建——掉落会一直落在地上。建议给掉落触发器加“关闭自己”，或在掉落前清理旧物品。";
                    else if (t.Run == 1)
                        advice = "一次性初始化触发器，不随游玩累积；仅当它同时被其他触发器反复调用时才需关注。";
                    else if (sameVar)
                        advice = "这些创建点最终都写进同一个变量，且存在删除——属于同一时刻只存在一个的写法，一般不构成泄漏。";
                    else if (intent.Length > 0)
                        advice = "已按" + intent + "降级为提示；若确认不是" + intent + "，再看是否需要补 " + kd.Name + " 的删除。";
                    else
                        advice = "这条链上创建多于清理：检查是否有分支漏了删除，或用局部变量/定时器交接后没回收。";

                    var f = new Finding();
                    f.Category = "泄露";
                    f.Severity = sev;
                    // The title suffix prefers sameVar, then intent, then the net remainder.
                    f.Title = "创建 " + created + " 处" + kd.Name + " / 清理 " + cleaned + " 处"
                            + (sameVar ? "（同一变量复用，实际 1 个）"
                               : intent.Length > 0 ? "（" + intent + "）"
                               : "（按互斥分支取最大后仍净余 " + left + "）");
                    // TriggerKey holds the trigger name. FindTriggerOf later resolves it through
                    // the bridge's ByName table when no variable, function or line is set.
                    f.TriggerKey = TrigName(t);
                    f.Evidence = sb.ToString();
                    f.Advice = advice;
                    F.Add(f);

                    // For each code, only one row per trigger is kept. The row holds the trigger
                    // name, the kind name and the first creating line seen for that code.
                    if (kd.GrowthRule)
                    {
                        foreach (var c in list)
                            foreach (string code in CodesOf(c.Eca))
                            {
                                List<string[]> rows;
                                if (!growth.TryGetValue(code, out rows))
                                {
                                    rows = new List<string[]>();
                                    growth[code] = rows;
                                }
                                bool seen = false;
                                foreach (string[] row in rows) if (row[0] == t.Name) seen = true;
                                if (!seen) rows.Add(new[] { t.Name, kd.Name, LineOf(obj, c.Eca) });
                            }
                    }
                }
            }

            // 触发器调用图（按触发器名）、逐跳调用点与被调方参数表
            var calls = new Dictionary<string, List<string>>(StringComparer.Ordinal);
            // Triggers are keyed by name. With duplicate names, the last one wins here and in
            // calls.
            var byName = new Dictionary<string, WtgTrigger>(StringComparer.Ordinal);
            foreach (var t in trigs) byName[t.Name] = t;
            // Edges go from a trigger to each callee resolved through the bridge by variable.
            // Self-edges are left out, so a trigger that calls itself never forms a cycle here.
            foreach (var t in trigs)
            {
                var to = new List<string>();
                foreach (string callee in t.Callees)
                {
                    TriggerBridge.Section cs = br != null ? br.OfVar(callee) : null;
                    if (cs != null && cs.Wtg != null && cs.Wtg.Name != t.Name) to.Add(cs.Wtg.Name);
                }
                calls[t.Name] = to;
            }
            // callsOf keeps every call site per caller and callee. paramsOf collects every
            // parameter name that any caller passes into a callee. CycleParamFeasible uses both to
            // decide whether a cycle can really repeat.
            var callsOf = new Dictionary<string, Dictionary<string, List<WtgCallSite>>>(StringComparer.Ordinal);
            var paramsOf = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
            foreach (var t in trigs)
            {
                foreach (WtgCallSite site in t.CallSites)
                {
                    TriggerBridge.Section cs = br != null ? br.OfVar(site.CalleeVar) : null;
                    if (cs == null || cs.Wtg == null) continue;
                    string callee = cs.Wtg.Name;
                    Dictionary<string, List<WtgCallSite>> byCallee;
                    if (!callsOf.TryGetValue(t.Name, out byCallee))
                    {
                        byCallee = new Dictionary<string, List<WtgCallSite>>(StringComparer.Ordinal);
                        callsOf[t.Name] = byCallee;
                    }
                    List<WtgCallSite> sites;
                    if (!byCallee.TryGetValue(callee, out sites))
                    {
                        sites = new List<WtgCallSite>();
                        byCallee[callee] = sites;
                    }
                    sites.Add(site);
                    HashSet<string> ps;
                    if (!paramsOf.TryGetValue(callee, out ps))
                    {
                        ps = new HashSet<string>(StringComparer.Ordinal);
                        paramsOf[callee] = ps;
                    }
                    // Parameter names are gathered from all callers, not only from those on a
                    // cycle, so a gate counts as parameter-driven if anyone passes that name.
                    foreach (WtgParamPass pp in site.Params) ps.Add(pp.Name);
                }
            }

            // At most 8 cycles are taken. Each is listed in DFS order, starting from its first
            // visited member.
            List<List<string>> cycles = FindCycles(calls, 8);
            foreach (var cy in cycles)
            {
                var notes = new List<string>();
                // notes is filled only when the cycle turns out infeasible; it then holds the
                // shortest explanation found.
                bool feasible = CycleParamFeasible(cy, callsOf, paramsOf, notes);
                // A cycle is local unless any member's category plus name contains a KW_GLOBAL
                // keyword. Members that cannot be found by name are ignored.
                bool local = true;
                foreach (string nm in cy)
                {
                    WtgTrigger ct;
                    if (!byName.TryGetValue(nm, out ct)) continue;
                    string key = ct.Category + " " + ct.Name;
                    foreach (string kw in KW_GLOBAL) if (key.Contains(kw)) { local = false; break; }
                    if (!local) break;
                }
                var sb = new StringBuilder();
                // The chain text closes the loop by repeating the first member, for example A → B
                // → C → A.
                sb.Append("循环调用链：").Append(string.Join(" → ", cy.ToArray())).Append(" → ").Append(cy[0]).Append('\n');
                foreach (string nm in cy)
                {
                    WtgTrigger ct;
                    if (!byName.TryGetValue(nm, out ct)) continue;
                    sb.Append("   「").Append(TrigName(ct)).Append("」[").Append(ct.Category).Append("]\u3000动作 ").Append(ct.EcaCount).Append(" 项");
                    if (ct.EventSummary.Length > 0) sb.Append("\u3000事件: ").Append(ct.EventSummary);
                    sb.Append('\n');
                }
                var f = new Finding();
                // An infeasible cycle is only recorded as a hint in the stutter category. A
                // feasible cycle is 中危 when local, and 高危 in the crash category when it touches a
                // global trigger.
                if (!feasible)
                {
                    sb.Append("   参数校验: 这条环只能从“按参数分派”的分支里绕回来，逐跳核对传参后发现参数对不上：\n");
                    foreach (string note in notes) sb.Append("     · ").Append(note).Append('\n');
                    sb.Append("   判定: 这些分支的进入条件是“参数等于某个值”，绕一圈回来时参数已不是那个值，\n")
                      .Append("         分支不会再进入 → 链在这里就断了，不构成递归（不是循环调用，仅作记录）。\n");
                    f.Category = "卡顿";
                    f.Severity = "提示";
                    f.Title = "参数对不上的调用环（不算递归，" + cy.Count + " 环节）：" + ShortChain(cy);
                    f.TriggerKey = TrigName(byName[cy[0]]);
                    f.Evidence = sb.ToString();
                    f.Advice = "已按传参核对，判定不构成递归，仅作记录；若确认运行时该参数会被上游改成闸门要求的那个值，再当循环处理。";
                }
                else
                {
                    if (local)
                        sb.Append("   判定: 环上都是具体技能/单位相关的触发器，不含全图类（系统/计时器/初始化）环节，\n")
                          .Append("         属于单一路径——通常只影响走这条路的玩家，不波及全图，但在高频操作下会持续递归+卡顿。\n");
                    else
                        sb.Append("   判定: 环上含全图类触发器（系统/计时器/初始化等），风险会扩散到全图。\n");
                    f.Category = local ? "卡顿" : "崩图";
                    f.Severity = local ? "中危" : "高危";
                    f.Title = (local ? "单一路径循环调用（" : "全图类循环调用（") + cy.Count + " 环节）：" + ShortChain(cy);
                    f.TriggerKey = TrigName(byName[cy[0]]);
                    f.Evidence = sb.ToString();
                    f.Advice = local
                        ? "这类环影响面限于某个英雄/单位的玩法路径，但很容易卡顿。建议在环上加状态闸门（如每次只允许推进一次、或用标志位限制递归深度）。"
                        : "跨分类互相调用且成环，风险扩散到全图。优先在任一环节加终止条件，避免同一次执行里来回触发。";
                }
                F.Add(f);
            }

            // 同一个对象 ID 在多个触发器里创建、全图没有删除
            int multi = 0;
            foreach (var kv in growth)
            {
                // Skips codes created by fewer than two triggers, stops after ten reports, and
                // skips a code whose first row's kind was destroyed anywhere in the map.
                // removedKinds is tracked per kind, not per code.
                if (kv.Value.Count < 2 || multi >= 10 || removedKinds.Contains(kv.Value[0][1])) continue;
                string objName = obj != null ? obj.NameOf(kv.Key) : "";
                // design holds only if every creating trigger has a non-empty intent. A single
                // unclassified creator makes the finding 中危.
                bool design = true;
                foreach (string[] row in kv.Value)
                {
                    string it;
                    if (!intentOf.TryGetValue(row[0], out it) || it.Length == 0) { design = false; break; }
                }
                var sb = new StringBuilder();
                sb.Append("对象 ID ").Append(kv.Key).Append(objName.Length > 0 ? "「" + objName + "」" : "")
                  .Append(" 在 ").Append(kv.Value.Count).Append(" 个触发器里被创建、全图没有删除：\n");
                // At most six creating triggers are listed, each with its intent in brackets when
                // it has one.
                int shown = 0;
                foreach (string[] row in kv.Value)
                {
                    if (shown >= 6) { sb.Append("      …\n"); break; }
                    string it;
                    intentOf.TryGetValue(row[0], out it);
                    sb.Append("   「").Append(row[0]).Append("」").Append(row[1]).Append(it != null && it.Length > 0 ? "（" + it + "）" : "").Append('\n');
                    shown++;
                }
                if (design) sb.Append("   判定: 创建它的触发器都是掉落/玩法/UI 类，属于设计行为（玩家自己会拾取/处理）。\n");
                var f = new Finding();
                f.Category = "泄露";
                f.Severity = design ? "提示" : "中危";
                f.Title = "对象 ID " + kv.Key + (objName.Length > 0 ? "「" + objName + "」" : "") + " 多处创建、从不删除（疑似持续增长）";
                // The finding is keyed to the first trigger that created the code.
                f.TriggerKey = kv.Value[0][0];
                f.Evidence = sb.ToString();
                f.Advice = design
                    ? "已判定为设计掉落（掉落物本来就靠玩家拾取/系统回收）。若发现地面长期堆着，再米看具体掉落频率。"
                    : "同一个 ID 反复新建且全图没有对应删除，是最典型的“只增不减”。确认是玩法需要还是漏删。";
                F.Add(f);
                multi++;
            }

            // 超长触发器
            var bySize = new List<WtgTrigger>(trigs);
            // Sorted by ECA count, highest first, so the loop can stop at the first trigger under
            // 600 nodes. At most eight are reported, and 1500 nodes or more raises the severity to
            // 中危.
            bySize.Sort((a, b) => b.EcaCount.CompareTo(a.EcaCount));
            int longN = 0;
            foreach (var t in bySize)
            {
                if (t.EcaCount < 600) break;
                if (longN >= 8) break;
                longN++;
                var sb = new StringBuilder();
                sb.Append("「").Append(TrigName(t)).Append("」[").Append(t.Category).Append("]\u3000动作节点 ").Append(t.EcaCount).Append(" 项\n");
                // Descriptions are flattened to one line and cut to 120 characters by Short.
                if (t.Des.Length > 0) sb.Append("   注释: ").Append(Short(t.Des, 120)).Append('\n');
                sb.Append("   事件: ").Append(t.EventSummary.Length > 0 ? t.EventSummary : "(无)").Append('\n');
                if (t.Callees.Count > 0) sb.Append("   内部调用其他触发器 ").Append(t.Callees.Count).Append(" 个\n");
                var f = new Finding();
                f.Category = "卡顿";
                f.Severity = t.EcaCount >= 1500 ? "中危" : "提示";
                f.Title = "超长触发器（" + t.EcaCount + " 个动作节点）";
                f.TriggerKey = TrigName(t);
                f.Evidence = sb.ToString();
                f.Advice = "超长触发器若被高频调用，单次执行成本高；可把不常走的分支拆成子触发器/函数，或加提前返回。";
                F.Add(f);
            }

            // 热点触发器（被“运行触发器”调用最多的）
            int hot = 0;
            var hotList = new List<KeyValuePair<string, int>>();
            foreach (var kv in m.Wtg.CalledBy) hotList.Add(kv);
            // Sorted by call count, highest first. Only callees with three or more calls are
            // listed, ten at most.
            hotList.Sort((a, b) => b.Value.CompareTo(a.Value));
            foreach (var kv in hotList)
            {
                if (kv.Value < 3) break;
                if (hot >= 10) break;
                hot++;
                TriggerBridge.Section sec = br != null ? br.OfVar(kv.Key) : null;
                WtgTrigger t = null;
                if (sec != null && sec.Wtg != null) t = sec.Wtg;
                // Callees that cannot be linked to an editor trigger are shown by their variable
                // name, without the detail line.
                string name = t != null ? TrigName(t) : kv.Key;
                var sb = new StringBuilder();
                sb.Append("被其他触发器调用 ").Append(kv.Value).Append(" 次（触发器编辑器里的“运行触发器”调用数）\n");
                if (t != null)
                {
                    sb.Append("   「").Append(name).Append("」[").Append(t.Category).Append("]\u3000动作 ").Append(t.EcaCount).Append(" 项");
                    if (t.EventSummary.Length > 0) sb.Append("\u3000事件: ").Append(t.EventSummary);
                    sb.Append('\n');
                }
                var f = new Finding();
                f.Category = "卡顿";
                f.Severity = "提示";
                f.Title = "热点触发器：被调用 " + kv.Value + " 次";
                f.TriggerKey = name;
                f.Evidence = sb.ToString();
                f.Advice = "被大量触发器反复调用，内部若有全单位遍历/创建资源要格外小心；结合“累积速率”一起看。";
                F.Add(f);
            }

            // The cap note is added after all other findings from this call. The console line sums
            // up the counts per rule.
            AddPairCapNote(F, skipped);
            Console.WriteLine("语义规则: 新增结论 " + (F.Count - before) + " 条（创建配对 " + pairs + "，递归环 " + cycles.Count
                + "，多处创建 " + multi + "，超长 " + longN + "，热点 " + hot + "）");
        }

        // ---------------- 收集：每种对象的创建点 / 清理数 / 出现过的函数名 ----------------
        private static void Collect(List<WtgEcaList> lists, string path, Dictionary<string, List<Cre>> cre,
                                    Dictionary<string, int> des, HashSet<string> all, string inheritVar)
        {
            // Starts one trigger's recursive walk. Path and inheritVar are passed unchanged to
            // every top-level node, and all results accumulate in the caller's dictionaries.
            foreach (WtgEcaList l in lists)
                foreach (WtgEca e in l.Items)
                    CollectEca(e, path, cre, des, all, inheritVar);
        }

        // 「新建触发器」类动作：它的子树属于另一个触发器，不往下收集
        private static bool IsNewTriggerAction(WtgEca e)
        {
            // Matches on the node's displayed text first and then on its lower-cased name. A node
            // counts when its text contains both a create, new or register word and 触发, anywhere
            // and in any order.
            string s = WtgLoader.EcaText(e);
            if (s.IndexOf("新建触发", StringComparison.Ordinal) >= 0) return true;
            if (s.IndexOf("新触发", StringComparison.Ordinal) >= 0) return true;
            if (s.IndexOf("新建", StringComparison.Ordinal) >= 0 && s.IndexOf("触发", StringComparison.Ordinal) >= 0) return true;
            if (s.IndexOf("创建", StringComparison.Ordinal) >= 0 && s.IndexOf("触发", StringComparison.Ordinal) >= 0) return true;
            if (s.IndexOf("注册", StringComparison.Ordinal) >= 0 && s.IndexOf("触发", StringComparison.Ordinal) >= 0) return true;
            string low = e.Name.ToLowerInvariant();
            return low.Contains("createtrigger") || low.Contains("newtrigger") || low.Contains("registertrigger");
        }

        private static void CollectEca(WtgEca e, string path, Dictionary<string, List<Cre>> cre,
                                       Dictionary<string, int> des, HashSet<string> all, string inheritVar)
        {
            // Records the lower-cased node name in all, so Run can later look up specific function
            // names. The method then detects self close and self open, books creations and
            // destructions per kind, and recurses into arguments and child lists.
            string low = e.Name.ToLowerInvariant();
            all.Add(low);
            string text = WtgLoader.EcaText(e);
            bool aboutTrigger = text.IndexOf("触发", StringComparison.Ordinal) >= 0;
            // self is true when the text names the current trigger or contains the trigger's own
            // variable from CUR_VAR. close and open are detected from either Chinese wording or
            // the function name.
            bool self = text.IndexOf("当前触发", StringComparison.Ordinal) >= 0
                     || text.IndexOf("ThisTrigger", StringComparison.Ordinal) >= 0
                     || text.IndexOf("GetTriggeringTrigger", StringComparison.Ordinal) >= 0
                     || CUR_VAR.Length > 0 && text.IndexOf(CUR_VAR, StringComparison.Ordinal) >= 0;
            bool close = text.IndexOf("关闭", StringComparison.Ordinal) >= 0 || text.IndexOf("禁用", StringComparison.Ordinal) >= 0
                      || low.Contains("turnofftrigger") || low.Contains("disabletrigger");
            bool open = text.IndexOf("开启", StringComparison.Ordinal) >= 0 || text.IndexOf("启用", StringComparison.Ordinal) >= 0
                     || low.Contains("turnontrigger") || low.Contains("enabletrigger");
            // The two markers live in the same set as function names, so Run reads them with the
            // same Contains calls.
            if (aboutTrigger && self && close) all.Add("!selfclose");
            if (aboutTrigger && self && open) all.Add("!selfopen");
            // Script-style text calling DisableTrigger or EnableTrigger on GetTriggeringTrigger
            // sets the markers even when the text lacks 触发.
            if (text.IndexOf("DisableTrigger(GetTriggeringTrigger", StringComparison.Ordinal) >= 0) all.Add("!selfclose");
            if (text.IndexOf("EnableTrigger(GetTriggeringTrigger", StringComparison.Ordinal) >= 0) all.Add("!selfopen");

            foreach (Kind kd in KINDS)
            {
                if (MatchAny(low, kd.CreateKeys))
                {
                    // A unit whose type carries a timed-life-like ability is booked only as a
                    // cleanup, never as a creation. NetOfEca gives the same node -1.
                    if (kd.Name == "单位" && HasTimedLife(e))
                    {
                        // 自带生命周期的单位：创建即算一次清理
                        int n; des.TryGetValue(kd.Name, out n);
                        des[kd.Name] = n + 1;
                    }
                    else
                    {
                        List<Cre> lst;
                        if (!cre.TryGetValue(kd.Name, out lst))
                        {
                            lst = new List<Cre>();
                            cre[kd.Name] = lst;
                        }
                        var c = new Cre();
                        c.Eca = e;
                        c.Path = path;
                        c.Var = inheritVar;
                        lst.Add(c);
                    }
                }
                else if (MatchAny(low, kd.DestroyKeys))
                {
                    int n; des.TryGetValue(kd.Name, out n);
                    des[kd.Name] = n + 1;
                }
            }

            // Arguments are walked before the new-trigger check and receive this node's assignment
            // target. A creation passed as the value of a set-variable node therefore gets Var
            // set, while child lists start again with an empty variable.
            string target = AssignTarget(e);
            foreach (object a in e.Args)
            {
                var sub = a as WtgEca;
                if (sub != null) CollectEca(sub, path, cre, des, all, target);
            }
            // The node's own arguments are still collected, but its child lists belong to the
            // trigger being built and are not walked.
            if (IsNewTriggerAction(e)) return;

            bool ifLike = IsIfLike(e);
            string cond = ifLike ? CondText(e) : "";
            foreach (WtgEcaList l in e.Children)
            {
                string p = path;
                // For if-like nodes, the then list is labelled with the condition shortened to 90
                // characters, and the else list with 否则. Other nodes with several lists use each
                // list's label. A non-if node with a single list adds nothing to the path.
                if (ifLike && l.Label == "动作") p = Join(path, "若 " + Short(cond, 90) + " 则");
                else if (ifLike && l.Label == "否则") p = Join(path, "否则");
                else if (e.Children.Count > 1) p = Join(path, l.Label);
                foreach (WtgEca c in l.Items) CollectEca(c, p, cre, des, all, "");
            }
        }

        /// <summary>
        /// For example, Join("", "否则") gives 否则, and Join("A", "否则") gives A → 否则.
        /// </summary>
        private static string Join(string a, string b)
        {
            if (a.Length != 0) return a + " → " + b;
            return b;
        }

        /// <summary>
        /// A case-insensitive substring test, so any function name containing IfThenElse in any
        /// letter case counts.
        /// </summary>
        private static bool IsIfLike(WtgEca e)
        {
            return e.Name.IndexOf("IfThenElse", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Joins the text of every item in the first list labelled 条件 with 且. Returns the
        /// placeholder (条件) when there is no such list; an empty condition list yields an empty
        /// string.
        /// </summary>
        private static string CondText(WtgEca e)
        {
            foreach (WtgEcaList l in e.Children)
            {
                if (l.Label != "条件") continue;
                var parts = new List<string>();
                foreach (WtgEca c in l.Items) parts.Add(WtgLoader.EcaText(c));
                return string.Join(" 且 ", parts.ToArray());
            }
            return "(条件)";
        }

        // 「设置变量」类动作：返回被赋值的变量名
        private static string AssignTarget(WtgEca e)
        {
            // Two argument layouts are tried in turn: a plain argument at index 1 followed by a
            // node at index 2, then a plain argument at index 0 followed by a node at index 1. For
            // example, arguments [x, A, CreateUnit(...)] return A. Anything else gives an empty
            // string.
            if (e.Args.Count >= 3)
            {
                var a = e.Args[1] as WtgArg;
                if (a != null && e.Args[2] is WtgEca) return a.Value;
            }
            if (e.Args.Count >= 2)
            {
                var a = e.Args[0] as WtgArg;
                if (a != null && e.Args[1] is WtgEca) return a.Value;
            }
            return "";
        }

        // ================================================================
        // 逐分支「创建 / 清理」净账：
        //   · 「若/则/否则」的各支相互排斥 → 只计最大一支
        //   · 分支里的 if/else 再递归；同一列表里的动作（含前后并列的几个 if）各自都会跑 → 相加
        // ================================================================
        private static Dictionary<string, int> NetOfList(List<WtgEcaList> lists)
        {
            // Sums the net of every item across all given lists. It is used for a whole trigger,
            // and through NetOfEca for one child list at a time.
            var net = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (WtgEcaList l in lists)
                foreach (WtgEca e in l.Items)
                    MergeSum(net, NetOfEca(e));
            return net;
        }

        /// <summary>
        /// Computes the node's own +1 or -1 per kind, then combines child lists. For if-like nodes,
        /// every list except 条件 is a branch, and only the largest value per kind is added; other
        /// nodes sum their lists. For example, then creates 2 and else creates 1 and destroys 1,
        /// giving branches 2 and 0, so 2 is added.
        /// </summary>
        private static Dictionary<string, int> NetOfEca(WtgEca e)
        {
            var net = new Dictionary<string, int>(StringComparer.Ordinal);
            string low = e.Name.ToLowerInvariant();
            foreach (Kind kd in KINDS)
            {
                if (MatchAny(low, kd.CreateKeys))
                {
                    if (kd.Name == "单位" && HasTimedLife(e)) Add(net, kd.Name, -1);
                    else Add(net, kd.Name, 1);
                }
                else if (MatchAny(low, kd.DestroyKeys))
                {
                    Add(net, kd.Name, -1);
                }
            }
            bool ifLike = IsIfLike(e);
            var branchMax = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (WtgEcaList l in e.Children)
            {
                Dictionary<string, int> sub = NetOfList(new List<WtgEcaList> { l });
                if (ifLike && l.Label != "条件") MergeMax(branchMax, sub);
                else MergeSum(net, sub);
            }
            MergeSum(net, branchMax);
            foreach (object a in e.Args)
            {
                var sub = a as WtgEca;
                if (sub != null) MergeSum(net, NetOfEca(sub));
            }
            return net;
        }

        /// <summary>
        /// Missing keys count as 0, so Add(d, k, -1) on an empty map stores -1.
        /// </summary>
        private static void Add(Dictionary<string, int> d, string k, int v)
        {
            int n; d.TryGetValue(k, out n);
            d[k] = n + v;
        }

        /// <summary>
        /// Adds every entry of s into d, including negative values.
        /// </summary>
        private static void MergeSum(Dictionary<string, int> d, Dictionary<string, int> s)
        {
            foreach (var kv in s) Add(d, kv.Key, kv.Value);
        }

        /// <summary>
        /// Missing keys start at 0, so a branch with a negative value never lowers the result below
        /// zero. For example, branches of -1 and +1 yield 1, while a lone -1 branch adds no entry.
        /// </summary>
        private static void MergeMax(Dictionary<string, int> d, Dictionary<string, int> s)
        {
            foreach (var kv in s)
            {
                int n; d.TryGetValue(kv.Key, out n);
                if (kv.Value > n) d[kv.Key] = kv.Value;
            }
        }

        // 创建的单位是否自带「生命周期 / 定时生命」类技能
        private static bool HasTimedLife(WtgEca e)
        {
            // Checks each four-character code in the node's arguments that the object table types
            // as a unit. It reads the display names of the unit's abilList entries for life-span,
            // time-limit, invulnerability or clone wording, and returns true on the first hit.
            // Without OBJ it returns false.
            ObjTable obj = OBJ;
            if (obj == null) return false;
            foreach (string code in CodesOf(e))
            {
                ObjEntry oe = obj.Find(code);
                if (oe == null || oe.Type != "单位") continue;
                foreach (string ab in oe.List("abilList"))
                {
                    string nm = obj.NameOf(ab);
                    if (nm.Contains("生命周期") || nm.Contains("定时生命") || nm.Contains("时限") || nm.Contains("无敌") || nm.Contains("分身"))
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Unlike CodesOf, this also descends into child lists, and it collects every
        /// four-character alphanumeric argument in the subtree into an unordered set.
        /// </summary>
        private static void AllCodes(WtgEca e, HashSet<string> hs)
        {
            foreach (object a in e.Args)
            {
                var arg = a as WtgArg;
                if (arg != null && arg.Value.Length == 4 && IsCode(arg.Value)) hs.Add(arg.Value);
                var sub = a as WtgEca;
                if (sub != null) AllCodes(sub, hs);
            }
            foreach (WtgEcaList l in e.Children)
                foreach (WtgEca c in l.Items) AllCodes(c, hs);
        }

        /// <summary>
        /// A plain substring test. Callers pass lower-cased names, and every key in KINDS is lower
        /// case.
        /// </summary>
        private static bool MatchAny(string low, string[] keys)
        {
            foreach (string k in keys) if (low.Contains(k)) return true;
            return false;
        }

        /// <summary>
        /// Returns true as soon as any collected name contains any key.
        /// </summary>
        private static bool ContainsAny(HashSet<string> names, string[] keys)
        {
            foreach (string n in names)
                foreach (string k in keys)
                    if (n.Contains(k)) return true;
            return false;
        }

        // 按分类 + 名称 + 注释判定触发器意图；空串 = 看不出
        private static string ClassifyIntent(WtgTrigger t)
        {
            // Category, name and description are joined with spaces and searched in a fixed order;
            // the first group that hits is returned. For example, a trigger whose text has both
            // 初始化 and 掉落 becomes 剧情/开局安排, because KW_STORY is checked first.
            string s = t.Category + " " + t.Name + " " + t.Des;
            foreach (var k in KW_STORY) if (s.Contains(k)) return "剧情/开局安排";
            foreach (var k in KW_DROP)  if (s.Contains(k)) return "设计掉落";
            foreach (var k in KW_GAME)  if (s.Contains(k)) return "刷怪/玩法";
            foreach (var k in KW_UI)    if (s.Contains(k)) return "UI/展示";
            foreach (var k in KW_HINT)  if (s.Contains(k)) return "提示特效";
            return "";
        }

        /// <summary>
        /// Every report key and name-based table lookup goes through this helper, which returns the
        /// editor name unchanged.
        /// </summary>
        private static string TrigName(WtgTrigger t) { return t.Name; }
        // 触发器路径名只取最后一段，用于环的简短显示
        private static string ShortName(string n)
        {
            // For example, Cat/Sub/_Boss* becomes Boss. If trimming leaves nothing, or the name
            // ends with a slash, the full input is returned.
            int p = n.LastIndexOf('/');
            string s = p >= 0 && p + 1 < n.Length ? n.Substring(p + 1) : n;
            s = s.Trim('*',' ','_');
            return s.Length > 0 ? s : n;
        }
        /// <summary>
        /// Shows at most five members, adds … when there are more, then repeats the first member to
        /// close the loop. For example, A, B, C gives A → B → C → A.
        /// </summary>
        private static string ShortChain(List<string> cy)
        {
            var parts = new List<string>();
            int n = Math.Min(cy.Count, 5);
            for (int i = 0; i < n; i++) parts.Add(ShortName(cy[i]));
            if (cy.Count > 5) parts.Add("…");
            parts.Add(ShortName(cy[0]));
            return string.Join(" → ", parts.ToArray());
        }

        /// <summary>
        /// Returns some element of the set, or an empty string for an empty set. Run calls it only
        /// when the set holds exactly one element.
        /// </summary>
        private static string First(HashSet<string> s) { foreach (var x in s) return x; return ""; }

        // 把触发器的事件(Events)取出来拼成一段文字（事件名 + 参数），用于判断「创建它的那条事件是不是高频事件」
        private static string EventText(WtgTrigger t)
        {
            // Joins the text of every node in the root lists labelled 事件, each followed by a
            // full-width semicolon. Falls back to EventSummary when no such node exists. Run trims
            // the trailing separators before printing.
            var sb = new StringBuilder();
            foreach (var l in t.Roots)
            {
                if (l.Label != "事件") continue;
                foreach (var e in l.Items) sb.Append(WtgLoader.EcaText(e)).Append("；");
            }
            if (sb.Length == 0 && t.EventSummary.Length > 0) sb.Append(t.EventSummary);
            return sb.ToString();
        }
        // 高频事件：每触发一次都可能创建对象 → 没停止条件就是真风险
        private static readonly string[] KW_FREQ = {"进入区域","离开区域","进入地图","周期","时间",
            "受到伤害","被攻击","攻击","任意单位","单位死亡","被杀死","施法",
            "技能效果","准备施法","生命值","区域","玩家输入"};
        /// <summary>
        /// A plain substring test, so broad keys such as 时间 or 区域 match any event text that
        /// contains them.
        /// </summary>
        private static bool IsFrequentEvent(string s) { foreach (var k in KW_FREQ) if (s.Contains(k)) return true; return false; }
        // 创建时带「界限」的条件包起来（if HeroCount < N then 创建 → 触发器实质会停）
        private static readonly string[] KW_BOUND = {"OperatorLess","OperatorGreater","小于","大于","计数器","上限",
            "剩余","数量","次数","循环"};
        /// <summary>
        /// Tests the branch path built by CollectEca, so only conditions of if nodes that enclose
        /// the creation count.
        /// </summary>
        private static bool HasBound(string path) { foreach (var k in KW_BOUND) if (path.Contains(k)) return true; return false; }

        // ================================================================
        // 跨侧打语义标签：把 J 侧“对象没删除”与触发器侧“实际触发机制”对上。
        //
        // 对 J 侧给出的每条持久化结论，回答三件事：
        //  1) 所在触发器是否“一次性”（会自己关闭 或 只会被建一次）
        //  2) 所在触发器的分类是否属于“设计玩法/掉落/剧情/界面”→ 不报
        //  3) 命中的对象类型与意图是否对得上
        // 然后微调 severity / advice，并在证据里写清推理依据。
        // ================================================================
        public static void CrossFilter(Model m, List<Finding> F)
        {
            // Relies on Run having filled ONESHOT, SELFOPEN and DEATHBOSS for the same model.
            // Otherwise every lookup yields false, and only the intent rule can downgrade a
            // finding. Findings are changed in place.
            if (m.Wtg == null || !m.Wtg.Ok || m.Bridge == null) return;
            int n = 0;
            foreach (Finding f in F)
            {
                if (f.Severity!="高危" && f.Severity!="中危" && f.Severity!="低危") continue;      // 提示 已经不报，不必再降
                if (f.Category!="泄露") continue;                     // 卡顿的结论不在这边处理
                // Findings whose trigger cannot be located through the bridge are left unchanged.
                WtgTrigger trig = FindTriggerOf(m, f);
                if (trig == null) continue;
                string kind = FindingKind(f);

                string tname = TrigName(trig);               // 用触发器「名称」做判定依据（判定表按名称记录）
                bool oneShot;   ONESHOT.TryGetValue(tname, out oneShot);
                bool selfOpen;  SELFOPEN.TryGetValue(tname, out selfOpen);
                int callers = CallersOf(m, trig);
                string note = "";

                // Prints a trace line for every finding whose title mentions effects, using at
                // most the first 28 characters of the title.
                if (f.Title.IndexOf("特效", StringComparison.Ordinal) >= 0)
                    Console.WriteLine("  [调试] 「" + f.Title.Substring(0, Math.Min(28, f.Title.Length)) + "」→ 触发器「"
                        + trig.Name + "」 oneShot=" + oneShot + " selfOpen=" + selfOpen + " callers=" + callers + " kind=" + kind);

                bool deathBoss; DEATHBOSS.TryGetValue(trig.Name, out deathBoss);
                bool oneShotFinal = false;
                // Decision order: death-boss triggers with fewer than three callers, then one-shot
                // triggers with fewer than three callers; both set oneShotFinal. Otherwise effects
                // are never downgraded, one-shot triggers with three or more callers are annotated
                // and kept, and the rest fall through to the intent check.
                if (deathBoss && callers < 3)
                {
                    note = "触发器「" + trig.Name + "」是「任意单位事件 + 条件锁死单位类型」的剧情/结算法："
                         + "只会在「那一种」单位（各章 BOSS / 剧情单位）出场时跑，出场次数有限 → 不是可反复累积的泄漏";
                    oneShotFinal = true;
                }
                else if (oneShot && callers < 3)
                { note = "触发器「" + trig.Name + "」跑完会关闭自己、不会重新打开自己，也没有被其他触发器频繁调用 → 只执行一次，不会累积"; oneShotFinal = true; }
                else
                {
                    if (kind == "特效")
                    {
                        f.Evidence += "\n[语义过滤] 该触发器" + (selfOpen ? "里有「开启触发」" : "不会自我关闭")
                            + "，可以被反复激活" + (callers>0 ? "（还被 " + callers + " 个触发器调用）" : "")
                            + " → 特效创建后不销毁需要重点核查，未降级。";
                        continue;
                    }
                    if (oneShot && callers >= 3)
                    {
                        f.Evidence += "\n[语义过滤] 触发器虽然会自我关闭，但它被 "
                            + callers + " 个触发器调用，可能被反复激活 → 未降级。";
                        continue;
                    }
                    string intent = ClassifyIntent(trig);
                    // The intent must also fit the finding's kind according to KindMatches. A
                    // story intent fits every non-empty kind.
                    if (intent.Length > 0 && KindMatches(intent, kind))
                        note = "触发器分类「" + trig.Category + "」判定为【" + intent + "】，这条 " + kind + " 属于设计行为";
                }

                // An empty note means no rule matched, and the finding keeps its severity,
                // evidence and advice.
                if (note.Length == 0) continue;

                string sevOld = f.Severity;
                // For example, a 高危 finding downgraded by intent becomes 中危, while a 中危 or 低危 one
                // becomes 提示. One-shot downgrades always go to 提示, and Rate is reset to 0.
                f.Severity = oneShotFinal ? "提示" : (f.Severity == "高危" ? "中危" : "提示");
                if (oneShotFinal) f.Rate = 0;
                // 结论降级后，建议里那句“会持续累积 / 预计增长”已经不成立，按降级结果修补
                f.Advice = TrimRateClaim(f.Advice, oneShotFinal ? "触发器只跑一次，不会累积" : "已判定为设计行为（不算持续累积）");
                f.Evidence += "\n[语义过滤] " + note + "（按触发器内容自动降级 " + sevOld + "→" + f.Severity + "）";
                n++;
            }
            Console.WriteLine("语义过滤: 按触发器内容降级 " + n + " 条 J 侧结论");
        }

        // 当一条结论被语义过滤器确认「不构成持续泄漏」时，
        // 砍掉它建议里那句“预计增长多少”（已过时），只保留现象描述。
        private static string TrimRateClaim(string a, string why)
        {
            // Replaces the fixed accumulation sentence with the given reason in brackets, then
            // cuts everything from the first ；预计增长约 onward. Any text after the growth estimate is
            // dropped as well.
            a = a.Replace("（所在触发器可被反复触发，句柄会持续累积）", "（" + why + "）");
            int k = a.IndexOf("；预计增长约", StringComparison.Ordinal);
            if (k >= 0) a = a.Substring(0, k);
            return a;
        }

        // 当配对结论因上限没全列出时，在报告里加一条汇总，
        // 让“达到上限”变成显式信息，而不是悄悄少一部分。
        private static void AddPairCapNote(List<Finding> F, int skipped)
        {
            // Nothing is added when no pair was skipped. The total shown is PAIR_CAP plus skipped,
            // for example 60 + 5 = 65.
            if (skipped <= 0) return;
            var f = new Finding();
            f.Category = "泄露"; f.Severity = "提示";
            f.Title = "另有 " + skipped + " 条「创建 / 清理」结论因上限未逐条列出";
            f.Evidence = "为避免报告过长，「创建 X 处 / 清理 Y 处」这类结论最多逐条列出 "
                       + PAIR_CAP + " 条；本次共 " + (PAIR_CAP+skipped)
                       + " 条，已列出 " + PAIR_CAP + " 条、略过 " + skipped + " 条。\n"
                       + "被略过的条目用的是同一套判定（一次性 / 剧情 / 掉落 / 周期生命 / 意图 都会降级），"
                       + "上面列出的已包含所有 中危 及以上的重点。";
            f.Advice = "需要看全的话告诉我，我把上限调大重新生成一份完整报告。";
            F.Add(f);
        }

        // 沿触发器函数的调用链 / 定时器回调 / 执行触发器 往下找，是否有单位被挂了生命周期
        private static bool UnitLifeInChain(Model m, TriggerBridge.Section sec)
        {
            // Breadth-first search from the section's functions, through direct calls, timer
            // callbacks and the action functions of executed triggers. A positive unitLife entry
            // in fi.C on any reached function returns true. After 400 dequeues, or an empty queue,
            // the answer is false.
            if (sec == null || sec.Funcs.Count == 0) return false;
            var seen = new HashSet<string>(StringComparer.Ordinal);
            var queue = new Queue<string>();
            foreach (string fn in sec.Funcs) queue.Enqueue(fn);
            int steps = 0;
            while (queue.Count > 0 && steps++ < 400)
            {
                string fn = queue.Dequeue();
                FuncInfo fi;
                // Each function name is processed at most once, and names not found in m.ByName
                // are skipped.
                if (!seen.Add(fn) || !m.ByName.TryGetValue(fn, out fi)) continue;
                int life;
                if (fi.C.TryGetValue("unitLife", out life) && life > 0) return true;
                foreach (string c in fi.Calls) queue.Enqueue(c);
                foreach (string c in fi.TimerChildren) queue.Enqueue(c);
                foreach (string tv in fi.ExecTriggers)
                {
                    TriggerInfo ti;
                    // Executed triggers are followed only when their action function is known.
                    if (m.Triggers.TryGetValue(tv, out ti) && ti != null && ti.ActionFunc.Length > 0)
                        queue.Enqueue(ti.ActionFunc);
                }
            }
            return false;
        }

        /// <summary>
        /// Returns the CalledBy count stored for the trigger's variable. Triggers without a bridge
        /// section or variable count as having no callers.
        /// </summary>
        private static int CallersOf(Model m, WtgTrigger t)
        {
            if (m.Wtg == null || m.Bridge == null) return 0;
            TriggerBridge.Section sec = SectionOf(m.Bridge, t);
            if (sec == null || sec.Var.Length == 0) return 0;
            int n;
            if (m.Wtg.CalledBy.TryGetValue(sec.Var, out n)) return n;
            return 0;
        }

        /// <summary>
        /// Tries the finding's trigger variable, then its function name, then TriggerKey as a
        /// trigger name, then its line number. The first section found decides, and that section's
        /// linked editor trigger is returned.
        /// </summary>
        private static WtgTrigger FindTriggerOf(Model m, Finding f)
        {
            TriggerBridge br = m.Bridge;
            if (br == null) return null;
            TriggerBridge.Section sec = null;
            if (f.TriggerVar.Length > 0) sec = br.OfVar(f.TriggerVar);
            if (sec == null && f.FuncName.Length > 0) sec = br.OfFunc(f.FuncName);
            TriggerBridge.Section byKey;
            if (sec == null && f.TriggerKey.Length > 0 && br.ByName.TryGetValue(f.TriggerKey, out byKey)) sec = byKey;
            if (sec == null && f.Line > 0) sec = br.OfLine(f.Line);
            if (sec == null) return null;
            return sec.Wtg;
        }

        /// <summary>
        /// Checks the title in a fixed order. 单位组 is tested before 单位 because a group title also
        /// contains 单位, and 物品 comes first, so an item title that mentions a unit stays an item.
        /// </summary>
        private static string FindingKind(Finding f)
        {
            string s = f.Title;
            if (s.Contains("物品") || s.Contains("Item")) return "物品";
            if (s.Contains("单位组") || s.Contains("Group")) return "单位组";
            if (s.Contains("单位") || s.Contains("Unit")) return "单位";
            if (s.Contains("特效") || s.Contains("Effect")) return "特效";
            if (s.Contains("飘字") || s.Contains("TextTag")) return "飘字";
            if (s.Contains("闪电") || s.Contains("Lightning")) return "闪电";
            if (s.Contains("区域") || s.Contains("坐标点") || s.Contains("Location")) return "坐标点";
            if (s.Contains("计时器") || s.Contains("Timer")) return "计时器";
            return "";
        }

        /// <summary>
        /// An empty kind never matches. The story intent matches every non-empty kind, and unknown
        /// intents match nothing.
        /// </summary>
        private static bool KindMatches(string intent, string kind)
        {
            if (kind.Length == 0) return false;
            if (intent == "设计掉落") return kind == "物品" || kind == "飘字";
            if (intent == "刷怪/玩法") return kind == "单位" || kind == "闪电";
            if (intent == "UI/展示") return kind == "单位" || kind == "物品";
            if (intent == "提示特效") return kind == "特效" || kind == "飘字";
            if (intent == "剧情/开局安排") return true;
            return false;
        }

        /// <summary>
        /// Looks up the bridge section by the trigger object itself. Returns null when there is no
        /// bridge or no mapping.
        /// </summary>
        private static TriggerBridge.Section SectionOf(TriggerBridge br, WtgTrigger t)
        {
            if (br == null) return null;
            TriggerBridge.Section sec;
            if (br.ByWtg.TryGetValue(t, out sec)) return sec;
            return null;
        }

        /// <summary>
        /// Returns the node text with object codes annotated when an object table is present.
        /// </summary>
        private static string LineOf(ObjTable obj, WtgEca e)
        {
            string s = WtgLoader.EcaText(e);
            if (obj != null) s = obj.Annotate(s);
            return s;
        }

        /// <summary>
        /// Line breaks become spaces before the length check. For example, with n = 90 a
        /// 100-character text keeps 90 characters plus ….
        /// </summary>
        private static string Short(string s, int n)
        {
            s = s.Replace("\r", " ").Replace("\n", " ");
            if (s.Length > n) return s.Substring(0, n) + "…";
            return s;
        }

        // 节点参数里出现的四字符对象 ID（去重，保持顺序）
        private static List<string> CodesOf(WtgEca e)
        {
            // Walks only the node's arguments, including nested argument nodes but not child
            // lists. Each four-character alphanumeric value is kept once, in first-seen order.
            var codes = new List<string>();
            foreach (object a in e.Args)
            {
                var arg = a as WtgArg;
                if (arg != null && arg.Value.Length == 4 && IsCode(arg.Value) && !codes.Contains(arg.Value)) codes.Add(arg.Value);
                var sub = a as WtgEca;
                if (sub != null)
                    foreach (string c in CodesOf(sub))
                        if (!codes.Contains(c)) codes.Add(c);
            }
            return codes;
        }

        /// <summary>
        /// Accepts only ASCII letters and digits; the callers check the length.
        /// </summary>
        private static bool IsCode(string v)
        {
            foreach (char ch in v)
            {
                bool ok = ch >= 'a' && ch <= 'z' || ch >= 'A' && ch <= 'Z' || ch >= '0' && ch <= '9';
                if (!ok) return false;
            }
            return true;
        }

        // ---------------- 循环调用的参数校验 ----------------
        // 环上每一跳若只在「参数 = 某值」的分支里才会调用下一跳，就逐跳追踪这个参数绕一圈后的取值；
        // 所有调用点组合都对不上 → 环不可行（返回 false，notes 里写原因）
        private static bool CycleParamFeasible(List<string> cy, Dictionary<string, Dictionary<string, List<WtgCallSite>>> callsOf,
                                               Dictionary<string, HashSet<string>> paramsOf, List<string> notes)
        {
            // Builds the call sites from cy[i] to cy[i+1] for each hop. If any hop has no recorded
            // site, nothing can be checked and the cycle is treated as feasible. Otherwise every
            // combination of one site per hop is tried, and notes receive the shortest failure
            // explanation found.
            int n = cy.Count;
            var cand = new List<List<WtgCallSite>>();
            for (int i = 0; i < n; i++)
            {
                Dictionary<string, List<WtgCallSite>> byCallee;
                List<WtgCallSite> sites;
                if (!callsOf.TryGetValue(cy[i], out byCallee) || byCallee == null
                    || !byCallee.TryGetValue(cy[(i + 1) % n], out sites) || sites == null || sites.Count == 0)
                    return true;
                cand.Add(sites);
            }
            // At most 400 full combinations are checked. A three-hop cycle with 10 sites per hop
            // has 1000 combinations, and once the budget runs out the cycle counts as feasible.
            int budget = 400;
            var best = new List<string>();
            bool ok = CombineLoop(cand, 0, new List<WtgCallSite>(), cy, paramsOf, ref budget, best);
            if (!ok) notes.AddRange(best);
            return ok;
        }

        /// <summary>
        /// Depth-first product of the candidate lists. It returns true on the first combination
        /// CheckLoop accepts, or as soon as the budget is used up. It keeps in best the failing
        /// notes with the fewest entries.
        /// </summary>
        private static bool CombineLoop(List<List<WtgCallSite>> cand, int depth, List<WtgCallSite> pick, List<string> cy,
                                        Dictionary<string, HashSet<string>> paramsOf, ref int budget, List<string> best)
        {
            if (budget <= 0) return true;
            if (depth == cand.Count)
            {
                budget--;
                var notes = new List<string>();
                // One accepting combination is enough: the cycle is feasible if any choice of call
                // sites lets every gate pass.
                if (CheckLoop(cy, pick, paramsOf, notes)) return true;
                if (best.Count == 0 || notes.Count < best.Count)
                {
                    best.Clear();
                    best.AddRange(notes);
                }
                return false;
            }
            foreach (WtgCallSite site in cand[depth])
            {
                pick.Add(site);
                bool ok = CombineLoop(cand, depth + 1, pick, cy, paramsOf, ref budget, best);
                pick.RemoveAt(pick.Count - 1);
                if (ok) return true;
            }
            return false;
        }

        /// <summary>
        /// For each hop, a gate on the chosen call site is checked only if its parameter is a name
        /// that callers pass into that hop's trigger. The parameter is then traced backwards around
        /// the cycle. A missing pass, or a constant outside the allowed values, breaks the cycle;
        /// unknown results are accepted.
        /// </summary>
        private static bool CheckLoop(List<string> cy, List<WtgCallSite> pick, Dictionary<string, HashSet<string>> paramsOf, List<string> notes)
        {
            int n = cy.Count;
            for (int i = 0; i < n; i++)
            {
                foreach (WtgGate gate in pick[i].Gates)
                {
                    HashSet<string> ps;
                    if (!paramsOf.TryGetValue(cy[i], out ps) || ps == null || !ps.Contains(gate.Param)) continue;
                    string constVal;
                    var chain = new List<string>();
                    string res = TraceParam(cy, pick, paramsOf, i, gate.Param, 0, chain, out constVal);
                    string allowed = string.Join(" / ", AnnoList(gate.Allowed).ToArray());
                    string next = cy[(i + 1) % n];
                    // none means the previous hop does not pass this parameter at all, so the
                    // gated branch cannot be re-entered.
                    if (res == "none")
                    {
                        notes.Add("「" + cy[i] + "」里只有 " + gate.Param + " = " + allowed + " 才会运行「" + next + "」，但这个参数绕一圈传不回来："
                                  + ChainText(chain) + " → 回到这一跳时 " + gate.Param + " 不会是 " + allowed + "，分支不再进入。");
                        return false;
                    }
                    if (res == "const" && !gate.Allowed.Contains(constVal))
                    {
                        notes.Add("「" + cy[i] + "」里只有 " + gate.Param + " = " + allowed + " 才会运行「" + next + "」，但环上传进来的是 "
                                  + gate.Param + " = " + Anno1(constVal) + "：" + ChainText(chain) + " → 绕一圈后进不了这个分支。");
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Only values of three to six characters are looked up. An empty resolved name leaves the
        /// value unchanged; otherwise the name is appended in full-width brackets.
        /// </summary>
        private static string Anno1(string v)
        {
            if (OBJ == null || v.Length < 3 || v.Length > 6) return v;
            string nm = OBJ.Resolve(v);
            if (nm.Length <= 0) return v;
            return v + "（" + nm + "）";
        }

        private static List<string> AnnoList(List<string> vs)
        {
            var res = new List<string>();
            foreach (string v in vs) res.Add(Anno1(v));
            return res;
        }

        /// <summary>
        /// TraceParam records hops starting at the gated hop and moving backwards, so the list is
        /// reversed to read in calling order.
        /// </summary>
        private static string ChainText(List<string> chain)
        {
            var parts = new List<string>(chain);
            parts.Reverse();
            return string.Join("，", parts.ToArray());
        }

        // 从第 idx 跳往回追参数 p 的来源："const"（常量，值在 constVal）/ "none"（没传）/ "unknown"
        private static string TraceParam(List<string> cy, List<WtgCallSite> pick, Dictionary<string, HashSet<string>> paramsOf,
                                         int idx, string p, int depth, List<string> chain, out string constVal)
        {
            // Looks at the call site from the previous trigger into cy[idx] and finds the pass for
            // p. Kind 0 ends with its constant text. Kind 1 continues from the previous trigger
            // with the passed name, if that name is p itself or a parameter of that trigger. Any
            // other kind is unknown.
            constVal = "";
            int n = cy.Count;
            // Depth is capped at the cycle length plus one, so a parameter passed unchanged all
            // the way round ends as unknown.
            if (depth > n + 1) return "unknown";
            // The modulo wraps the first hop back to the last. For example, idx 0 in a
            // three-member cycle looks at the call from cy[2].
            int prev = (idx - 1 + n) % n;
            WtgParamPass pass = null;
            foreach (WtgParamPass pp in pick[prev].Params)
            {
                if (pp.Name == p) { pass = pp; break; }
            }
            if (pass == null)
            {
                chain.Add("「" + cy[prev] + "」→「" + cy[idx] + "」没传 " + p);
                return "none";
            }
            if (pass.Kind == 0)
            {
                chain.Add("「" + cy[prev] + "」→「" + cy[idx] + "」传的是常量 " + pass.Text);
                constVal = pass.Text;
                return "const";
            }
            if (pass.Kind == 1)
            {
                string src = pass.Text;
                chain.Add("「" + cy[prev] + "」→「" + cy[idx] + "」传 " + src + (src == p ? "（原样）" : ""));
                HashSet<string> ps;
                // A renamed value is followed only if it is a parameter of the previous trigger,
                // because only then does another call site feed it.
                bool traceable = src == p || paramsOf.TryGetValue(cy[prev], out ps) && ps != null && ps.Contains(src);
                if (!traceable) return "unknown";
                return TraceParam(cy, pick, paramsOf, prev, src, depth + 1, chain, out constVal);
            }
            chain.Add("「" + cy[prev] + "」→「" + cy[idx] + "」传的是表达式（无法判定）");
            return "unknown";
        }

        // ---------------- 调用图找环（DFS，按成员集合去重） ----------------
        private static List<List<string>> FindCycles(Dictionary<string, List<string>> g, int max)
        {
            // Starts a DFS from every graph key, sharing one colour map, so nodes finished by an
            // earlier start are not entered again. No new start is made once max cycles have been
            // collected.
            var res = new List<List<string>>();
            var seen = new HashSet<string>(StringComparer.Ordinal);
            var color = new Dictionary<string, int>(StringComparer.Ordinal);
            var stack = new List<string>();
            foreach (string node in g.Keys)
            {
                if (res.Count >= max) break;
                Dfs(node, g, color, stack, res, seen);
            }
            return res;
        }

        /// <summary>
        /// Colour 1 means the node is on the current path, and 2 means it is finished. Reaching a
        /// colour-1 node closes a cycle made of the stack from that node to the top, kept only if
        /// its member set is new. The search also stops once eight cycles are stored.
        /// </summary>
        private static void Dfs(string node, Dictionary<string, List<string>> g, Dictionary<string, int> color,
                                List<string> stack, List<List<string>> res, HashSet<string> seen)
        {
            if (res.Count >= 8) return;
            int c;
            if (color.TryGetValue(node, out c))
            {
                if (c == 1)
                {
                    int at = stack.IndexOf(node);
                    if (at >= 0)
                    {
                        var cy = new List<string>();
                        for (int i = at; i < stack.Count; i++) cy.Add(stack[i]);
                        string key = Canon(cy);
                        if (!seen.Contains(key))
                        {
                            seen.Add(key);
                            res.Add(cy);
                        }
                    }
                }
                return;
            }
            // A node is marked before its edges are walked, so a path that comes back to it is
            // seen as a cycle instead of recursing forever.
            color[node] = 1;
            stack.Add(node);
            List<string> next;
            if (g.TryGetValue(node, out next))
                foreach (string nx in next) Dfs(nx, g, color, stack, res, seen);
            stack.RemoveAt(stack.Count - 1);
            color[node] = 2;
        }

        /// <summary>
        /// Builds a key from the sorted member names. Cycles B, C, A and A, B, C both give A|B|C,
        /// so rotations and reorderings of the same members are kept once.
        /// </summary>
        private static string Canon(List<string> cy)
        {
            var s = new List<string>(cy);
            s.Sort(StringComparer.Ordinal);
            return string.Join("|", s.ToArray());
        }
    }
}
