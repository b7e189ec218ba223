/*
 * Runs rule checks over each parsed function of the script and appends findings about stutter,
 * crashes and leaks to a shared list. Run first builds two lookups from the whole model: the
 * shortest period reaching each function, and the set of names used as condition, ForGroup or
 * timer callbacks. It then applies every rule to each function in turn. Make builds each finding
 * and finds its trigger by walking callers breadth-first. CheckHotspots reads the list as it
 * stands when called, ranks the non-hint leak findings in it and appends one summary finding.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace War3MapCheck
{
    /// <summary>
    /// J 侧规则：按 Parser.Build 算好的计数 / 可达集合，逐函数判 卡顿 / 崩图 / 泄露。
    /// 句柄类结论的严重度按「这个函数会被怎样调到」定：
    ///     只在初始化跑一次 → 提示；≤0.1 秒的高频周期 → 高危；周期 / 可反复触发的事件 → 中危；其余 → 低危。
    /// </summary>
    internal static class Analyzer
    {
        /// <summary>
        /// One handle kind for the leak check. Add and Del are keys into FuncInfo.C that count
        /// creations and cleanups, Destroy is the call named in the advice text, and AddRx chooses
        /// which body lines are quoted as evidence.
        /// </summary>
        private sealed class Pair
        {
            public string Name = "", Add = "", Del = "", Destroy = "";
            public Regex AddRx;
        }

        /// <summary>
        /// Drives the leak loop in Run. Within one function, leak findings are added in the order
        /// of this table.
        /// </summary>
        private static readonly Pair[] PAIRS = new Pair[]
        {
            new Pair { Name="坐标点", Add="locAdd", Del="locDel", Destroy="RemoveLocation", AddRx=RX.LocAdd },
            new Pair { Name="单位组", Add="grpAdd", Del="grpDel", Destroy="DestroyGroup", AddRx=RX.GrpAdd },
            new Pair { Name="玩家组", Add="frcAdd", Del="frcDel", Destroy="DestroyForce", AddRx=RX.FrcAdd },
            new Pair { Name="特效", Add="effAdd", Del="effDel", Destroy="DestroyEffect", AddRx=RX.EffAdd },
            new Pair { Name="闪电", Add="lgtAdd", Del="lgtDel", Destroy="DestroyLightning", AddRx=RX.LgtAdd },
            new Pair { Name="计时器", Add="tmrAdd", Del="tmrDel", Destroy="DestroyTimer", AddRx=RX.TmrAdd },
            new Pair { Name="触发器", Add="trgAdd", Del="trgDel", Destroy="DestroyTrigger", AddRx=RX.TrgAdd },
            new Pair { Name="可见度修正器", Add="fogAdd", Del="fogDel", Destroy="DestroyFogModifier", AddRx=RX.FogAdd },
            new Pair { Name="飘字", Add="ttAdd", Del="ttDel", Destroy="DestroyTextTag（或 SetTextTagPermanent false + SetTextTagLifespan）", AddRx=RX.TtAdd },
            new Pair { Name="天气效果", Add="wthAdd", Del="wthDel", Destroy="RemoveWeatherEffect", AddRx=RX.WthAdd },
            new Pair { Name="图像", Add="imgAdd", Del="imgDel", Destroy="DestroyImage", AddRx=RX.ImgAdd },
            new Pair { Name="计时器窗口", Add="tdlAdd", Del="tdlDel", Destroy="DestroyTimerDialog", AddRx=RX.TdlAdd },
            new Pair { Name="不规则区域", Add="rgnAdd", Del="rgnDel", Destroy="RemoveRegion", AddRx=RX.RgnAdd },
            new Pair { Name="物品", Add="itmAdd", Del="itmDel", Destroy="RemoveItem", AddRx=RX.ItmAdd },
        };

        private const string REPEAT_NOTE = "（所在触发器可被反复触发，句柄会持续累积）";
        /// <summary>
        /// Captures the number after the periodic-event prefix of an event description. Periods
        /// reads it as seconds with the invariant culture.
        /// </summary>
        private static readonly Regex RX_PERIOD = new Regex(@"^每当时间逝去\s*([0-9.]+)", RegexOptions.Compiled);

        public static void Run(Model m, List<Finding> F)
        {
            // Maps each function reached from a periodic seed to its shortest period in seconds. A
            // function missing from the map gets no growth rate.
            Dictionary<string, double> period = Periods(m);

            // 被当成条件 / ForGroup / 计时器回调引用的函数：里面等待会直接结束线程
            var callbacks = new HashSet<string>(StringComparer.Ordinal);
            // Scans every script line, not only function bodies, so a function counts as a
            // callback if it is referenced that way anywhere. Group 4 of TimerStart is the
            // callback name, and group 3 is the periodic flag used further down.
            foreach (string l in m.L)
            {
                foreach (Match mt in RX.CondFuncRef.Matches(l)) callbacks.Add(mt.Groups[1].Value);
                foreach (Match mt in RX.ForGroupCb.Matches(l)) callbacks.Add(mt.Groups[1].Value);
                Match ts = RX.TimerStart.Match(l);
                if (ts.Success) callbacks.Add(ts.Groups[4].Value);
            }

            foreach (FuncInfo f in m.Funcs)
            {
                // Severity for handle leaks comes from how the function is reached. The unit and
                // timer rules below set their own severity.
                string sev = SevOf(m, f.Name);
                // When true, the repeat note is appended to leak advice.
                bool rep = m.Repeated.Contains(f.Name) || m.PeriodicReach.Contains(f.Name);
                // The period is kept only for periodically reached functions that have an entry in
                // the map. In every other case it is 0, which turns off the rate calculation.
                double per; if (!m.PeriodicReach.Contains(f.Name) || !period.TryGetValue(f.Name, out per)) per = 0;

                // ---- 句柄创建 / 清理配对 ----
                foreach (Pair p in PAIRS)
                {
                    // Trigger creation inside one-time functions is skipped entirely. Other handle
                    // kinds in those functions are still reported, at hint severity.
                    if (p.Name == "触发器" && m.OneTime.Contains(f.Name)) continue;
                    int add = C(f, p.Add), del = C(f, p.Del);
                    if (p.Name == "计时器")
                        foreach (string cb in f.TimerChildren) { FuncInfo cf; if (m.ByName.TryGetValue(cb, out cf)) del += C(cf, "expTimerDel"); }
                    // A text tag given a lifespan counts as cleaned up.
                    if (p.Name == "飘字") del += C(f, "ttLife");
                    // Only compares totals. For example, 2 creations and 2 cleanups pass even if
                    // they sit on different paths. A finding is raised only when creations
                    // outnumber cleanups.
                    if (add <= del) continue;
                    Finding x = Make(m, f, "泄露", sev, p.Name + "创建 " + add + " 处 / 清理 " + del + " 处", p.AddRx.IsMatch);
                    // Net handles per minute. For example, add 3, del 1 and a 0.5 s period give
                    // (3-1)*60/0.5 = 240.
                    x.Rate = per > 0 ? (add - del) * 60.0 / per : 0;
                    x.Advice = "创建的" + p.Name + "用完后调用 " + p.Destroy + " 释放" + (rep ? REPEAT_NOTE : "") + RateText(x.Rate);
                    F.Add(x);
                }

                // ---- 周期里刷单位、不挂限时生命 ----
                if (C(f, "createUnit") > 0 && C(f, "unitLife") == 0 && m.PeriodicReach.Contains(f.Name))
                {
                    // The severity here depends only on hot reach, not on SevOf. The rate counts
                    // every unit created, because no unit in this function has a timed life.
                    Finding x = Make(m, f, "泄露", m.HotReach.Contains(f.Name) ? "高危" : "中危", "周期里创建单位且没有限时生命", RX.CreateUnit.IsMatch);
                    x.Rate = per > 0 ? C(f, "createUnit") * 60.0 / per : 0;
                    x.Advice = "周期里刷出的单位给 UnitApplyTimedLife 限时生命，或用完 RemoveUnit" + REPEAT_NOTE + RateText(x.Rate);
                    F.Add(x);
                }

                // ---- 崩图 ----
                if (f.BadLoopLine >= 0)
                {
                    // Passing null means no evidence scan is done, so the line and evidence are
                    // set by hand from the recorded loop line.
                    Finding x = Make(m, f, "崩图", "高危", "loop 里没有 exitwhen（死循环）", null);
                    x.Line = f.BadLoopLine;
                    x.Evidence = Quote(m, f.BadLoopLine);
                    x.Advice = "给循环加 exitwhen 退出条件；死循环会卡死线程直到操作上限，或让游戏无响应。";
                    F.Add(x);
                }
                if (f.HasSelfRecursion)
                {
                    Finding x = Make(m, f, "崩图", "中危", "函数直接调用自身（递归）", null);
                    x.Line = f.SelfRecLine;
                    x.Evidence = Quote(m, f.SelfRecLine);
                    x.Advice = "确认递归一定有终止条件且深度有限；深递归会触发操作上限而中断线程。";
                    F.Add(x);
                }
                if (C(f, "groupEnum") > 0 && m.HotReach.Contains(f.Name))
                {
                    Finding x = Make(m, f, "卡顿", "中危", "高频周期里遍历单位组", RX.GroupEnum.IsMatch);
                    x.Advice = "0.1 秒以内的周期里每次都选取 / 遍历单位开销很大：放宽周期，或只在需要时更新。";
                    F.Add(x);
                }
                if (C(f, "timerStartPeriodic") > 0 && m.Repeated.Contains(f.Name))
                {
                    for (int bi = 0; bi < f.Body.Count; bi++)
                    {
                        Match ts = RX.TimerStart.Match(f.Body[bi]);
                        // Skips non-periodic starts, and also callbacks whose reach, searched to
                        // depth 4 by Parser.ReachHas, contains a timer cleanup.
                        if (!ts.Success || ts.Groups[3].Value != "true" || Parser.ReachHas(m, ts.Groups[4].Value, "tmrDel", 4)) continue;
                        Finding x = Make(m, f, "卡顿", "高危", "每次触发都启动一个永不销毁的循环计时器", null);
                        x.Line = f.Start + 1 + bi;
                        x.Evidence = Quote(m, x.Line);
                        x.Advice = "回调 " + ts.Groups[4].Value + " 里找不到 DestroyTimer：事件每来一次就多一个永远在跑的计时器，越玩越卡。到时 PauseTimer + DestroyTimer(GetExpiredTimer())。";
                        F.Add(x);
                        // Reports at most one never-destroyed periodic timer per function.
                        break;
                    }
                }
                // Only functions found in the callback scan above qualify. A wait in an ordinary
                // trigger action is not reported.
                if (C(f, "wait") > 0 && callbacks.Contains(f.Name))
                {
                    Finding x = Make(m, f, "崩图", "中危", "回调函数里等待（线程在此直接结束）", RX.Wait.IsMatch);
                    x.Advice = "条件 / ForGroup / 计时器回调里不能用 TriggerSleepAction / PolledWait：线程在这里结束，后面的代码不会执行。改用计时器分段。";
                    F.Add(x);
                }
                // Each line rule gives at most one finding per function, and that finding lists
                // every matching line.
                LineRule(m, F, f, RX.HandleIdIndex.IsMatch, "用 GetHandleId 直接当数组下标",
                    "句柄 ID 通常在 0x100000 以上，远超数组上限 8191，读写都会出错。先减去基数或改用 hashtable。");
                LineRule(m, F, f, BigIndex, "数组下标超过 8191",
                    "JASS 数组下标上限是 8191，超过的读写无效。");
                LineRule(m, F, f, RX.DivZero.IsMatch, "除数是常数 0",
                    "除以 0 会让线程直接崩掉（后面的代码不再执行），检查这里的除数。");
                Desync(m, F, f);
                // Collects missing names per function, so a name called several times in one
                // function gives one finding. The same name in another function is reported again
                // there.
                var missing = new HashSet<string>(StringComparer.Ordinal);
                foreach (string b in f.Body)
                    foreach (Match mt in RX.ExecFuncStr.Matches(b))
                    {
                        string nm = mt.Groups[1].Value;
                        if (m.ByName.ContainsKey(nm) || !missing.Add(nm)) continue;
                        // The evidence predicate keeps only ExecuteFunc lines that contain this
                        // exact quoted name. Other missing names in the same function therefore
                        // get their own evidence.
                        Finding x = Make(m, f, "崩图", "高危", "ExecuteFunc 找不到函数 " + nm, delegate(string b2) { return b2.IndexOf("\"" + nm + "\"", StringComparison.Ordinal) >= 0 && RX.ExecFuncStr.IsMatch(b2); });
                        x.Advice = "ExecuteFunc 执行不存在的函数会直接让游戏崩溃（致命错误）。改成脚本里真实存在的函数名。";
                        F.Add(x);
                    }
            }
        }

        /// <summary>累积热点榜：按「最终保留下来的」泄露结论，增长最快的排前面。</summary>
        public static void CheckHotspots(Model m, List<Finding> F)
        {
            // Hint-level leaks are excluded. This also keeps a summary added by an earlier call
            // out of the ranking.
            var leaks = new List<Finding>();
            foreach (Finding f in F)
                if (f.Category == "泄露" && f.Severity != "提示") leaks.Add(f);
            // A ranking needs at least two entries. With zero or one leak, no summary is added.
            if (leaks.Count < 2) return;
            leaks.Sort(delegate(Finding a, Finding b)
            {
                // Sorts by rate, highest first. Ties are broken by severity, high before medium
                // before low. Findings without a rate (0) sink to the bottom.
                int c = b.Rate.CompareTo(a.Rate);
                return c != 0 ? c : Rank(a.Severity).CompareTo(Rank(b.Severity));
            });
            var sb = new StringBuilder();
            foreach (Finding f in leaks)
            {
                sb.Append('[').Append(f.Severity).Append("] ").Append(f.Title).Append(" — ")
                  .Append(f.TriggerKey.Length > 0 ? f.TriggerKey : "(未定位)").Append(" / ").Append(f.FuncName.Length > 0 ? f.FuncName : "-");
                if (f.Rate > 0) sb.Append("（约 ").Append(Num(f.Rate)).Append(" 个/分钟）");
                sb.Append('\n');
            }
            // The summary is itself a hint-level leak finding, and its evidence holds one line per
            // ranked finding.
            var h = new Finding();
            h.Category = "泄露";
            h.Severity = "提示";
            h.Title = "累积热点榜：" + leaks.Count + " 条泄露结论按增长排序";
            h.Evidence = sb.ToString().TrimEnd('\n');
            h.Advice = "从榜首改起：增长越快的句柄越早拖慢游戏。";
            F.Add(h);
        }

        // ---------------------------------------------------------------- 工具

        static int C(FuncInfo f, string k) { int v; return f.C.TryGetValue(k, out v) ? v : 0; }

        /// <summary>
        /// The checks run in a fixed order, so a function that runs only once is a hint even if it
        /// is also reached from a hot period.
        /// </summary>
        static string SevOf(Model m, string fn)
        {
            if (m.OneTime.Contains(fn)) return "提示";
            if (m.HotReach.Contains(fn)) return "高危";
            if (m.PeriodicReach.Contains(fn) || m.Repeated.Contains(fn)) return "中危";
            return "低危";
        }

        /// <summary>
        /// Sort key for severities. Any unknown string ranks last (3).
        /// </summary>
        static int Rank(string s) { return s == "高危" ? 0 : s == "中危" ? 1 : s == "低危" ? 2 : 3; }

        /// <summary>
        /// Prints at most one decimal place with the invariant culture. For example, 240.0 gives
        /// "240" and 12.5 gives "12.5".
        /// </summary>
        static string Num(double v) { return v.ToString("0.#", CultureInfo.InvariantCulture); }

        static string RateText(double rate) { return rate > 0 ? "；预计增长约 " + Num(rate) + " 个/分钟" : ""; }

        // 每个函数被哪些周期种子调到、取最短周期（秒）
        static Dictionary<string, double> Periods(Model m)
        {
            // Seeds are the timer callbacks that have a positive period, plus the action functions
            // of triggers with a periodic event. Each seed keeps its smallest period.
            var seeds = new Dictionary<string, double>(StringComparer.Ordinal);
            foreach (var kv in m.TimerPeriod) if (kv.Value > 0) seeds[kv.Key] = kv.Value;
            foreach (TriggerInfo tr in m.Triggers.Values)
            {
                if (tr.ActionFunc.Length == 0) continue;
                foreach (string e in tr.Events)
                {
                    Match pm = RX_PERIOD.Match(e);
                    double p;
                    // Skips events that are not periodic, numbers that do not parse, and periods
                    // of 0 or less.
                    if (!pm.Success || !double.TryParse(pm.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out p) || p <= 0) continue;
                    double old;
                    if (!seeds.TryGetValue(tr.ActionFunc, out old) || p < old) seeds[tr.ActionFunc] = p;
                }
            }
            // Spreads each seed's period to everything reachable from it, keeping the minimum. For
            // example, seeds of 0.03 s and 1 s that both reach X give X 0.03.
            var res = new Dictionary<string, double>(StringComparer.Ordinal);
            foreach (var kv in seeds)
                foreach (string fn in Parser.Reach(m, new HashSet<string>(StringComparer.Ordinal) { kv.Key }))
                {
                    double old;
                    if (!res.TryGetValue(fn, out old) || kv.Value < old) res[fn] = kv.Value;
                }
            return res;
        }

        // 函数所属触发器：自己挂在触发器上，否则沿调用方往上找最近的那个
        static TriggerInfo TriggerOf(Model m, string fn)
        {
            // Breadth-first search, so the trigger of the caller closest in call distance wins.
            // The seen set stops call cycles from looping. Returns null when no caller is bound to
            // a trigger.
            var seen = new HashSet<string>(StringComparer.Ordinal);
            var q = new Queue<string>();
            q.Enqueue(fn);
            while (q.Count > 0)
            {
                string cur = q.Dequeue();
                if (!seen.Add(cur)) continue;
                string tv; TriggerInfo ti;
                // A match needs both steps to succeed: the function must map to a trigger
                // variable, and that variable must be in Triggers.
                if (m.FuncToTrigger.TryGetValue(cur, out tv) && m.Triggers.TryGetValue(tv, out ti)) return ti;
                List<string> ps;
                if (m.Parents.TryGetValue(cur, out ps)) foreach (string p in ps) q.Enqueue(p);
            }
            return null;
        }

        static string Quote(Model m, int line)
        {
            // Line numbers are 1-based. Any number outside the script gives an empty string, so
            // callers can append it without a check.
            if (line < 1 || line > m.L.Length) return "";
            return "行 " + line + ": " + m.L[line - 1].Trim();
        }

        // 建一条结论并填好触发器 / 事件；hit 不空时证据 = 函数里命中它的各行，行号取第一处
        static Finding Make(Model m, FuncInfo f, string cat, string sev, string title, Predicate<string> hit)
        {
            var x = new Finding();
            // The line defaults to the function start. The evidence loop below replaces it with
            // the first matching line.
            x.Category = cat; x.Severity = sev; x.Title = title; x.FuncName = f.Name; x.Line = f.Start;
            TriggerInfo ti = TriggerOf(m, f.Name);
            if (ti != null)
            {
                x.TriggerVar = ti.Var;
                x.TriggerKey = Parser.Key(ti.Var);
                // Events are joined with a full-width semicolon, the same separator the reporter
                // uses.
                x.Events = string.Join("；", ti.Events.ToArray());
            }
            if (hit != null)
            {
                var sb = new StringBuilder();
                for (int bi = 0; bi < f.Body.Count; bi++)
                {
                    if (!hit(f.Body[bi])) continue;
                    int ln = f.Start + 1 + bi;
                    // The first match sets the finding's line. Later matches are separated by a
                    // newline.
                    if (sb.Length == 0) x.Line = ln;
                    else sb.Append('\n');
                    sb.Append(Quote(m, ln));
                }
                x.Evidence = sb.ToString();
            }
            return x;
        }

        // 逐行类规则：一个函数一条，证据列出所有命中行
        static void LineRule(Model m, List<Finding> F, FuncInfo f, Predicate<string> hit, string title, string advice)
        {
            // Checks for a match first, so Make and its caller walk run only when the rule
            // actually fires.
            bool any = false;
            foreach (string b in f.Body) if (hit(b)) { any = true; break; }
            if (!any) return;
            Finding x = Make(m, f, "崩图", "高危", title, hit);
            x.Advice = advice;
            F.Add(x);
        }

        /// <summary>
        /// Digits that overflow a long fail to parse and are ignored. For example, 8191 passes and
        /// 8192 is reported.
        /// </summary>
        static bool BigIndex(string line)
        {
            foreach (Match mt in RX.BigIndex.Matches(line))
            {
                long v;
                if (long.TryParse(mt.Groups[1].Value, out v) && v > 8191) return true;
            }
            return false;
        }

        // 异步判断（GetLocalPlayer 等只在本机成立的取值）包住的分支里改了同步状态 → 掉线 / 不同步
        static void Desync(Model m, List<Finding> F, FuncInfo f)
        {
            for (int bi = 0; bi < f.Body.Count; bi++)
            {
                string head = f.Body[bi];
                Match g = RX.UnsyncedGetter.Match(head);
                // The if keyword and the unsynced getter must both be on the same line.
                if (!RX.IfHead.IsMatch(head) || !g.Success) continue;
                var bad = new List<int>();
                // Walks forward, counting nested ifs, until the matching endif brings the depth to
                // 0. Endif lines are skipped and not checked themselves.
                int depth = 1;
                for (int k = bi + 1; k < f.Body.Count && depth > 0; k++)
                {
                    string b = f.Body[k];
                    if (RX.IfHead.IsMatch(b)) depth++;
                    else if (RX.EndIfHead.IsMatch(b)) { depth--; continue; }
                    // Lines inside nested ifs are also collected. A nested if that has its own
                    // getter is reported again when the outer loop reaches it.
                    if (RX.UnsafeStateOp.IsMatch(b)) bad.Add(f.Start + 1 + k);
                }
                if (bad.Count == 0) continue;
                // A GetLocalPlayer condition makes the finding high severity. Any other unsynced
                // getter makes it medium.
                bool local = RX.GetLocalPlayer.IsMatch(head);
                // The getter name shown in the title is the match text with trailing parentheses
                // and spaces removed.
                string getter = g.Value.TrimEnd('(', ' ');
                Finding x = Make(m, f, "崩图", local ? "高危" : "中危", "异步判断（" + getter + "）的分支里改了同步状态", null);
                x.Line = f.Start + 1 + bi;
                var sb = new StringBuilder(Quote(m, x.Line));
                foreach (int ln in bad) sb.Append('\n').Append(Quote(m, ln));
                x.Evidence = sb.ToString();
                x.Advice = "只在本机成立的判断里只能做界面 / 声音 / 特效贴图这类本地表现；创建删除单位、改属性、下命令、开关触发器必须放到分支外，否则各玩家状态不一致而掉线。";
                F.Add(x);
            }
        }
    }
}
