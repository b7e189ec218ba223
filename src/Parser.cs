/*
 * Builds a call-and-trigger model of a Warcraft 3 JASS map script from the raw lines in the Model.
 * Build runs several ordered passes over those lines. The passes split out function bodies, attach
 * actions and events to trigger variables, count pattern hits per function, and link callees to
 * callers. They then classify triggers as repeatable or one-time and compute reachable function
 * sets from several kinds of entry points. Each pass reads what the previous one stored in the
 * shared Model, so the order of steps inside Build matters.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Globalization;

namespace War3MapCheck {
    static class Parser {
        /// <summary>
        /// Needs m.L filled. Every result is written into the Model's collections and sets.
        /// </summary>
        public static void Build(Model m){
            var lines=m.L;
            FuncInfo cur=null;
            // First pass. Start is the 1-based line number of the function header. Body keeps only
            // the lines between the header and endfunction. A new header before endfunction starts
            // a new function and leaves the previous one's End unset.
            for(int i=0;i<lines.Length;i++){
                var t=lines[i];
                var fs=RX.FuncStart.Match(t);
                if(fs.Success){
                    cur=new FuncInfo(); cur.Name=fs.Groups[1].Value; cur.Start=i+1;
                    // If two functions share a name, Funcs keeps both but ByName points to the
                    // later one.
                    m.Funcs.Add(cur); m.ByName[cur.Name]=cur; continue;
                }
                if(cur!=null && RX.EndFunc.IsMatch(t)){ cur.End=i+1; cur=null; continue; }
                if(cur!=null){ cur.Body.Add(t); }
            }
            // Second pass over every line, inside functions or not. Get creates a trigger the
            // first time its variable is seen, so triggers exist before the later passes look them
            // up.
            for(int i=0;i<lines.Length;i++){
                var t=lines[i];
                var aa=RX.AddAction.Match(t);
                // Only the first registered action becomes ActionFunc. FuncToTrigger keeps
                // whichever registration for a function comes last.
                if(aa.Success){ var tr=Get(m,aa.Groups[1].Value); if(tr.ActionFunc.Length==0) tr.ActionFunc=aa.Groups[2].Value; m.FuncToTrigger[aa.Groups[2].Value]=tr.Var; }
                var ac=RX.AddCond.Match(t);
                if(ac.Success){ var tr=Get(m,ac.Groups[1].Value); m.FuncToTrigger[ac.Groups[2].Value]=tr.Var; }
                var ev=RX.TrigRegister.Match(t);
                if(ev.Success){
                    var tr=Get(m,ev.Groups[1].Value);
                    var desc=DescribeEvent(t);
                    if(desc.Length>0 && !tr.Events.Contains(desc)) tr.Events.Add(desc);
                }
                var dz=RX.DzRegister.Match(t);
                if(dz.Success){
                    var tr=Get(m,dz.Groups[1].Value);
                    var desc="DZ平台事件: "+t.Trim();
                    // The event text is capped at 200 characters, and identical descriptions are
                    // stored once.
                    if(desc.Length>200) desc=desc.Substring(0,200);
                    if(!tr.Events.Contains(desc)) tr.Events.Add(desc);
                }
                var tp=RX.TimerPeriodicTrig.Match(t);
                if(tp.Success){
                    var tr=Get(m,tp.Groups[1].Value);
                    // The passes below detect periodic events only by this text prefix, so the
                    // wording here must match those StartsWith checks.
                    var desc="每当时间逝去 "+tp.Groups[2].Value+" 秒";
                    if(!tr.Events.Contains(desc)) tr.Events.Add(desc);
                }
            }
            // Each counter is the total number of regex matches over all body lines, so one line
            // can add more than one.
            foreach(var f in m.Funcs){
                f.C["locAdd"]=N(RX.LocAdd,f.Body); f.C["locDel"]=N(RX.LocDel,f.Body); f.C["locMove"]=N(RX.LocMove,f.Body);
                f.C["grpAdd"]=N(RX.GrpAdd,f.Body); f.C["grpDel"]=N(RX.GrpDel,f.Body);
                f.C["frcAdd"]=N(RX.FrcAdd,f.Body); f.C["frcDel"]=N(RX.FrcDel,f.Body);
                f.C["effAdd"]=N(RX.EffAdd,f.Body); f.C["effDel"]=N(RX.EffDel,f.Body);
                f.C["lgtAdd"]=N(RX.LgtAdd,f.Body); f.C["lgtDel"]=N(RX.LgtDel,f.Body);
                f.C["tmrAdd"]=N(RX.TmrAdd,f.Body); f.C["tmrDel"]=N(RX.TmrDel,f.Body);
                f.C["trgAdd"]=N(RX.TrgAdd,f.Body); f.C["trgDel"]=N(RX.TrgDel,f.Body);
                f.C["fogAdd"]=N(RX.FogAdd,f.Body); f.C["fogDel"]=N(RX.FogDel,f.Body);
                f.C["ttAdd"]=N(RX.TtAdd,f.Body); f.C["ttDel"]=N(RX.TtDel,f.Body);
                f.C["wthAdd"]=N(RX.WthAdd,f.Body); f.C["wthDel"]=N(RX.WthDel,f.Body);
                f.C["imgAdd"]=N(RX.ImgAdd,f.Body); f.C["imgDel"]=N(RX.ImgDel,f.Body);
                f.C["tdlAdd"]=N(RX.TdlAdd,f.Body); f.C["tdlDel"]=N(RX.TdlDel,f.Body);
                f.C["rgnAdd"]=N(RX.RgnAdd,f.Body); f.C["rgnDel"]=N(RX.RgnDel,f.Body);
                f.C["itmAdd"]=N(RX.ItmAdd,f.Body); f.C["itmDel"]=N(RX.ItmDel,f.Body);
                f.C["save"]=N(RX.SaveAny,f.Body);
                f.C["groupEnum"]=N(RX.GroupEnum,f.Body);
                f.C["wait"]=N(RX.Wait,f.Body);
                f.C["unitXY"]=N(RX.SetUnitXY,f.Body);
                f.C["createUnit"]=N(RX.CreateUnit,f.Body);
                f.C["ttLife"]=N(RX.TtLifespan,f.Body);
                f.C["disableSelf"]=N(RX.DisableSelf,f.Body);
                f.C["enableSelf"]=N(RX.EnableSelf,f.Body);
                f.C["expTimerDel"]=N(RX.ExpTimerDel,f.Body);
                f.C["unitLife"]=N(RX.UnitLife,f.Body);

                for(int bi=0;bi<f.Body.Count;bi++){
                    var bline=f.Body[bi];
                    foreach(Match cm in RX.CallStmt.Matches(bline)){
                        var c=cm.Groups[1].Value; f.Calls.Add(c);
                        if(c==f.Name){ f.HasSelfRecursion=true; f.SelfRecLine=f.Start+1+bi; }
                    }
                    var tm=RX.TimerStart.Match(bline);
                    if(tm.Success){
                        // Every started timer's callback becomes a child, periodic or not. A
                        // period that fails to parse stays 0 and is not recorded.
                        f.TimerChildren.Add(tm.Groups[4].Value);
                        double per=0; double.TryParse(tm.Groups[2].Value,NumberStyles.Float,CultureInfo.InvariantCulture,out per);
                        string callback=tm.Groups[4].Value;
                        if(tm.Groups[3].Value=="true" && per>0){
                            // TimerPeriod keeps the shortest period seen for a callback across the
                            // whole map. Starts at 0.5 and then 0.03 leave 0.03.
                            if(!m.TimerPeriod.ContainsKey(callback) || per<m.TimerPeriod[callback]) m.TimerPeriod[callback]=per;
                        }
                        f.C["timerStartPeriodic"]=(f.C.ContainsKey("timerStartPeriodic")?f.C["timerStartPeriodic"]:0)+(tm.Groups[3].Value=="true"?1:0);
                    }
                    foreach(Match mm in RX.TrigExec.Matches(bline)) f.ExecTriggers.Add(mm.Groups[1].Value);
                    // Condition, action and ForGroup callback references count as child edges, the
                    // same as timer callbacks.
                    foreach(Match mm in RX.CondFuncRef.Matches(bline)) f.TimerChildren.Add(mm.Groups[1].Value);
                    foreach(Match mm in RX.ActFuncRef.Matches(bline)) f.TimerChildren.Add(mm.Groups[1].Value);
                    foreach(Match mm in RX.ForGroupCb.Matches(bline)) f.TimerChildren.Add(mm.Groups[1].Value);
                    // Nested loops are tracked by depth. Only an exitwhen at the loop's own level
                    // counts. An unclosed loop is scanned to the end of the body.
                    if(RX.LoopLine.IsMatch(bline)){
                        int depth=1; bool hasExit=false;
                        for(int k=bi+1;k<f.Body.Count && depth>0;k++){
                            if(RX.LoopLine.IsMatch(f.Body[k])) depth++;
                            else if(RX.EndLoop.IsMatch(f.Body[k])) depth--;
                            else if(depth==1 && RX.ExitWhen.IsMatch(f.Body[k])) hasExit=true;   // 内层 loop 的 exitwhen 只跳出内层
                        }
                        // Only the first loop without an exit is recorded, because later ones are
                        // skipped once BadLoopLine is set.
                        if(!hasExit && f.BadLoopLine<0) f.BadLoopLine=f.Start+1+bi;
                    }
                }
            }
            // Builds the reverse map from callee to its callers. It covers only functions that are
            // defined, plus executed triggers that have an action function.
            foreach(var f in m.Funcs){
                foreach(var c in f.Calls) if(m.ByName.ContainsKey(c)) AddParent(m,c,f.Name);
                foreach(var c in f.TimerChildren) if(m.ByName.ContainsKey(c)) AddParent(m,c,f.Name);
                foreach(var tv in f.ExecTriggers){ TriggerInfo tr; if(m.Triggers.TryGetValue(tv,out tr) && tr.ActionFunc.Length>0) AddParent(m,tr.ActionFunc,f.Name); }
            }
            foreach(var tr in m.Triggers.Values){
                bool rep=false; string matched="";
                foreach(var e in tr.Events){
                    // This is a case-sensitive substring test on the stored event text, and the
                    // first matching event becomes the reason.
                    if(Regex.IsMatch(e,"DAMAGED|SPELL_|ATTACK|PICKUP_ITEM|SELL_ITEM|USE_ITEM|TARGETED|SUMMON|DEATH|KILL|ISSUED|CAST|CHAT|TRAIN|RESEARCH|UPGRADE|BUILD|Learn|LEVEL|Pick")){
                        rep=true; matched=e; break;
                    }
                }
                if(rep){ tr.Repeatable=true; tr.RepeatReason="事件可反复触发: "+matched; }
                else if(tr.Events.Count>0){
                    foreach(var e in tr.Events){ if(e.StartsWith("每当时间逝去")){ tr.Repeatable=true; tr.RepeatReason="周期事件"; break; } }
                }
                // A DisableTrigger of itself found within four call levels, with no re-enable
                // anywhere along that chain, marks the trigger one-time. This overrides the
                // repeatable result set above. The search follows calls and callbacks but not
                // executed triggers.
                if(tr.ActionFunc.Length>0){
                    bool reachDisable=ReachHas(m,tr.ActionFunc,"disableSelf",4);
                    bool reachEnable=ReachHas(m,tr.ActionFunc,"enableSelf",4);
                    if(reachDisable && !reachEnable){ tr.Repeatable=false; tr.RepeatReason="一次性触发器(DisableTrigger 自身且整条链都不恢复)"; }
                }
            }
            // Periodic entry points are periodic timer callbacks plus the action functions of
            // triggers with periodic events.
            var periodicSeeds=new HashSet<string>(StringComparer.Ordinal);
            foreach(var kv in m.TimerPeriod) if(kv.Value>0) periodicSeeds.Add(kv.Key);
            foreach(var tr in m.Triggers.Values){
                bool periodic=false;
                foreach(var e in tr.Events){ if(e.StartsWith("每当时间逝去")){ periodic=true; break; } }
                if(periodic && tr.ActionFunc.Length>0) periodicSeeds.Add(tr.ActionFunc);
            }
            m.PeriodicReach=Reach(m,periodicSeeds);
            var hotSeeds=new HashSet<string>(StringComparer.Ordinal);
            // Hot entry points are timers with a period up to 0.1, so 0.1 is included and 0.11 is
            // not.
            foreach(var kv in m.TimerPeriod) if(kv.Value>0 && kv.Value<=0.10001) hotSeeds.Add(kv.Key);
            m.HotReach=Reach(m,hotSeeds);
            // Any entry point is every trigger action and every timer callback, whatever its
            // period.
            var anySeeds=new HashSet<string>(StringComparer.Ordinal);
            foreach(var tr in m.Triggers.Values) if(tr.ActionFunc.Length>0) anySeeds.Add(tr.ActionFunc);
            foreach(var kv in m.TimerPeriod) anySeeds.Add(kv.Key);
            m.AnyEntryReach=Reach(m,anySeeds);
            var repeatedSeeds=new HashSet<string>(StringComparer.Ordinal);
            // This depends on Repeatable as finalized in the loop above, so it must run after that
            // loop.
            foreach(var tr in m.Triggers.Values)
                if(tr.Repeatable && tr.ActionFunc.Length>0) repeatedSeeds.Add(tr.ActionFunc);
            m.Repeated=Reach(m,repeatedSeeds);

            foreach(var f in m.Funcs){
                // One-time functions are picked by name only: trigger setup, main, the standard
                // init functions, and names starting with Create.
                if(f.Name.StartsWith("InitTrig_")||f.Name=="main"||f.Name=="InitGlobals"||f.Name=="InitCustomTriggers"||f.Name=="InitBlizzard"||f.Name.StartsWith("Create")||f.Name.StartsWith("jasshelper__init")) m.OneTime.Add(f.Name);
            }
        }

        static void AddParent(Model m,string child,string parent){
            List<string> ps;
            if(!m.Parents.TryGetValue(child,out ps)){ ps=new List<string>(); m.Parents[child]=ps; }
            // A caller is listed once per child. The check is a linear scan of the list.
            if(!ps.Contains(parent)) ps.Add(parent);
        }
        static TriggerInfo Get(Model m,string v){
            TriggerInfo t;
            if(!m.Triggers.TryGetValue(v,out t)){ t=new TriggerInfo(); t.Var=v; t.Key=Key(v); m.Triggers[v]=t; }
            return t;
        }
        /// <summary>
        /// Example: gg_trg_Boss_u becomes Boss_u, then Boss_, then Boss. Any name ending in u loses
        /// that letter, so gg_trg_Menu becomes Men.
        /// </summary>
        public static string Key(string var){
            string t=var;
            if(t.StartsWith("gg_trg_")) t=t.Substring(7);
            t=t.TrimEnd('_');
            if(t.EndsWith("u")) t=t.Substring(0,t.Length-1);
            return t.TrimEnd('_');
        }
        /// <summary>
        /// Prefers the event constant, with a Player(...) argument if present. The player text
        /// stops at the first closing parenthesis. Otherwise it falls back to the trimmed line cut
        /// to 120 characters, and a blank line gives an empty string, which the caller skips.
        /// </summary>
        static string DescribeEvent(string line){
            var m=RX.EventConst.Match(line);
            string ev=m.Success?m.Groups[0].Value:"";
            var pm=Regex.Match(line,"Player\\(\\s*([^)]*)\\)");
            string ply=pm.Success?pm.Groups[1].Value.Trim():"";
            if(ev.Length>0 && ply.Length>0) return ev+"  (Player "+ply+")";
            if(ev.Length>0) return ev;
            var t=line.Trim(); if(t.Length>120) t=t.Substring(0,120); return t;
        }

        /// <summary>
        /// Iterative depth-first walk with a stack. Seeds are kept even if they are not defined
        /// functions. Nodes reached through edges are added only if defined, and the result set
        /// also guards against cycles.
        /// </summary>
        public static HashSet<string> Reach(Model m,HashSet<string> seeds){
            var res=new HashSet<string>(StringComparer.Ordinal);
            var st=new Stack<string>();
            foreach(var f in seeds) if(res.Add(f)) st.Push(f);
            while(st.Count>0){
                var f=st.Pop();
                FuncInfo fi;
                if(!m.ByName.TryGetValue(f,out fi)) continue;
                foreach(var c in fi.Calls) if(m.ByName.ContainsKey(c) && res.Add(c)) st.Push(c);
                foreach(var c in fi.TimerChildren) if(m.ByName.ContainsKey(c) && res.Add(c)) st.Push(c);
                foreach(var tv in fi.ExecTriggers){ TriggerInfo tr; if(m.Triggers.TryGetValue(tv,out tr)&&tr.ActionFunc.Length>0&&res.Add(tr.ActionFunc)) st.Push(tr.ActionFunc); }
            }
            return res;
        }

        /// <summary>
        /// With a depth of 4, the start function and up to four levels of callees are checked. A
        /// null or empty start returns false.
        /// </summary>
        public static bool ReachHas(Model m,string start,string countKey,int depth){
            if(start==null||start.Length==0) return false;
            var seen=new Dictionary<string,int>(StringComparer.Ordinal);   // 函数 → 到过时剩的深度
            return ReachHasRec(m,start,countKey,depth,seen);
        }

        static bool ReachHasRec(Model m,string n,string k,int d,Dictionary<string,int> seen){
            int had;
            if(d<0 || seen.TryGetValue(n,out had) && had>=d) return false;   // 先从长路径到过、剩的深度不够时，短路径还要再走一遍
            seen[n]=d;
            FuncInfo f;
            if(!m.ByName.TryGetValue(n,out f)) return false;
            // A function counts only if its counter for the key is above zero. Names that are not
            // defined end the branch.
            if(f.C.ContainsKey(k) && f.C[k]>0) return true;
            foreach(var c in f.Calls) if(ReachHasRec(m,c,k,d-1,seen)) return true;
            foreach(var c in f.TimerChildren) if(ReachHasRec(m,c,k,d-1,seen)) return true;
            return false;
        }
        /// <summary>
        /// Sums regex matches across all lines of a body. An empty body gives 0.
        /// </summary>
        static int N(Regex r,List<string> body){ int n=0; for(int i=0;i<body.Count;i++) n+=r.Matches(body[i]).Count; return n; }
    }
}
