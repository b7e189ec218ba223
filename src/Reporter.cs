/*
 * Renders the model and its findings into one HTML string that needs no other files to open. Html
 * writes the summary table, severity counters and filter buttons, then finding cards grouped by
 * severity, then the script trigger table, the editor trigger table and, if there are any, the
 * exempted findings. The static fields must be set before each call. When ServeUrl is non-empty,
 * cards get exemption controls, and the embedded script posts choices to that URL together with
 * SessionIndex. LastOrder is rebuilt on every render, so a posted data-idx refers to the page that
 * was rendered last.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace War3MapCheck
{
    /// <summary>
    /// HTML 报告：一、概况 … 七、编辑器触发器，有豁免时加「八、已豁免」。自带样式和脚本，单文件可直接打开。
    /// 由本机服务提供时（ServeUrl 非空）每张结论卡带「豁免」勾选条，页面经 POST 写豁免档案后刷新。
    /// </summary>
    internal static class Reporter
    {
        // 由 Program 每次渲染前设置
        public static List<Finding> Exempted = new List<Finding>();
        /// <summary>
        /// Matched to Exempted by index. Entry i is the id used to cancel exemption i, and a
        /// missing entry means that card gets no cancel button.
        /// </summary>
        public static List<string> ExemptIds = new List<string>();
        /// <summary>
        /// When empty, the line naming the exemption profile is left out.
        /// </summary>
        public static string ExemptProfile = "";
        public static HashSet<string> ExemptKinds = new HashSet<string>(StringComparer.Ordinal);
        public static string ServeUrl = "";
        /// <summary>
        /// Sent as the s field of every POST, so the server can tell which render the request came
        /// from.
        /// </summary>
        public static int SessionIndex;
        public static string ExemptTarget = "";
        // 本次页面上结论卡的顺序（data-idx 的序号）
        public static List<Finding> LastOrder = new List<Finding>();

        /// <summary>
        /// SEVS, SEV_CLS and SEV_H2 are parallel arrays, all indexed by SevIdx.
        /// </summary>
        static readonly string[] SEVS = { "高危", "中危", "低危", "提示" };
        static readonly string[] SEV_CLS = { "hi", "mid", "low", "info" };
        static readonly string[] SEV_H2 = { "二、高危", "三、中危", "四、低危", "五、提示" };
        /// <summary>
        /// One filter button per category. A finding with any other category is still counted under
        /// "all" but has no button of its own.
        /// </summary>
        static readonly string[] CATS = { "卡顿", "崩图", "泄露" };

        /// <summary>
        /// The text box and save button inside .exbar stay hidden until the script shows them when
        /// the checkbox is ticked.
        /// </summary>
        const string CSS = "body{font-family:'Microsoft YaHei',sans-serif;background:#f5f6f8;color:#222;margin:0;padding:22px 30px;line-height:1.7}"
            + "h1{font-size:22px}h2{font-size:18px;border-bottom:2px solid #ccd;padding-bottom:4px;margin-top:30px}"
            + "table{border-collapse:collapse;background:#fff}td,th{border:1px solid #dde;padding:4px 8px;vertical-align:top;font-size:13px}"
            + ".cards{display:flex;gap:12px;margin:12px 0}.card{background:#fff;border-radius:6px;padding:8px 18px;text-align:center;border-top:4px solid #999}"
            + ".card b{display:block;font-size:24px}.card.hi{border-color:#c62828}.card.mid{border-color:#ef6c00}.card.low{border-color:#f9a825}.card.info{border-color:#78909c}"
            + ".fbar button{margin:0 6px 6px 0;padding:3px 12px;border:1px solid #99a;background:#fff;border-radius:4px;cursor:pointer}.fbar button.on{background:#0b5cad;color:#fff}"
            + ".fd{background:#fff;border-left:5px solid #999;border-radius:4px;margin:10px 0;padding:8px 14px}.fd.hi{border-color:#c62828}.fd.mid{border-color:#ef6c00}"
            + ".fd.low{border-color:#f9a825}.fd.info{border-color:#78909c}.fd.ex{border-color:#2e7d32;opacity:.85}.ttl{font-weight:bold}.tag{display:inline-block;font-size:12px;background:#eef;border-radius:3px;padding:0 6px;margin-right:6px}"
            + ".meta{color:#555;font-size:13px}pre{white-space:pre-wrap;background:#f7f7fa;padding:6px 10px;margin:6px 0;font-size:12px}.adv{color:#0b4f2e;font-size:13px}"
            + ".rule{color:#2e7d32;font-size:13px}.sum{color:#6a1b9a;font-size:13px}.exbar{margin-top:6px;font-size:13px}.exbar input[type=text]{width:320px;display:none}.exbar button{display:none}"
            + "details{background:#fff;padding:6px 12px;border-radius:4px;margin:8px 0}summary{cursor:pointer}";

        /// <summary>
        /// Ampersands are replaced first, so the entities added afterwards are not escaped a second
        /// time. Null or empty input gives "".
        /// </summary>
        public static string E(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            return s.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;");
        }

        /// <summary>
        /// Any severity not in SEVS falls into the hint bucket (3), so the counts always add up to
        /// F.Count.
        /// </summary>
        static int SevIdx(string s) { int i = Array.IndexOf(SEVS, s); return i < 0 ? 3 : i; }

        public static string Html(Model m, List<Finding> F)
        {
            bool served = !string.IsNullOrEmpty(ServeUrl);
            // A null Exempted list is treated as empty.
            List<Finding> ex = Exempted ?? new List<Finding>();
            var sb = new StringBuilder();
            // The displayed name prefers the source path and falls back to the script path.
            string name = System.IO.Path.GetFileName(m.SrcPath.Length > 0 ? m.SrcPath : m.FilePath);
            sb.Append("<!DOCTYPE html><html lang=\"zh-CN\"><head><meta charset=\"utf-8\"><title>检查报告 - ").Append(E(name))
              .Append("</title><style>").Append(CSS).Append("</style></head><body>");
            sb.Append("<h1>War3Map 脚本检查报告 · ").Append(E(name)).Append("</h1>");

            // ---------------- 一、概况
            int[] cnt = new int[4];
            // These counts feed the counter cards and the section headings.
            foreach (Finding f in F) cnt[SevIdx(f.Severity)]++;
            sb.Append("<h2>一、概况</h2><table>");
            Row(sb, "脚本", m.FilePath);
            if (m.SrcKind.Length > 0) Row(sb, "来源", m.SrcKind + "：" + m.SrcPath);
            if (m.SrcNote.Length > 0) Row(sb, "说明", m.SrcNote);
            Row(sb, "规模", "行数 " + m.L.Length + " / 函数 " + m.Funcs.Count + " / 触发器（J 侧）" + m.Triggers.Count);
            if (m.Wtg != null)
            {
                int eca = 0;
                foreach (WtgTrigger t in m.Wtg.Triggers) eca += t.EcaCount;
                Row(sb, "编辑器触发器", m.Wtg.Triggers.Count + " 个（分类 " + m.Wtg.Categories.Count + "，变量 " + m.Wtg.VarCount + "，动作节点 " + eca + "）");
            }
            else Row(sb, "编辑器触发器", "没读到 war3map.wtg（只做 J 分析）");
            // Matched and WtgTotal come from TriggerBridge.Build. Sections that found no editor
            // trigger are not counted as matched.
            if (m.Bridge != null) Row(sb, "触发器桥接", "J 侧 " + m.Bridge.Sections.Count + " 个触发器块，与编辑器对上 " + m.Bridge.Matched + " / " + m.Bridge.WtgTotal);
            if (m.Obj != null)
                Row(sb, "物体数据", "单位 " + m.Obj.Unit.Count + " / 技能 " + m.Obj.Ability.Count + " / 物品 " + m.Obj.Item.Count + " / 魔法效果 " + m.Obj.Buff.Count
                    + " / 科技 " + m.Obj.Upgrade.Count + "（共 " + m.Obj.Total + "）；标准名称 " + m.Obj.StdCount + " 条"
                    + (m.Obj.SourceNote.Length > 0 ? "；" + m.Obj.SourceNote : m.Obj.SourceDir.Length > 0 ? "；" + m.Obj.SourceDir : ""));
            sb.Append("</table><div class=\"cards\">");
            for (int i = 0; i < 4; i++)
                sb.Append("<div class=\"card ").Append(SEV_CLS[i]).Append("\"><b>").Append(cnt[i]).Append("</b><span>").Append(SEVS[i]).Append("</span></div>");
            // An empty data-f value is treated by FILTER_JS as "show all".
            sb.Append("</div><div class=\"fbar\"><button data-f=\"\" class=\"on\">全部（").Append(F.Count).Append("）</button>");
            foreach (string c in CATS)
            {
                int n = 0;
                foreach (Finding f in F) if (f.Category == c) n++;
                sb.Append("<button data-f=\"").Append(c).Append("\">").Append(c).Append("（").Append(n).Append("）</button>");
            }
            // This button filters on data-cat, which matches the cards in the exempted section.
            if (ex.Count > 0) sb.Append("<button data-f=\"豁免\">豁免（").Append(ex.Count).Append("）</button>");
            sb.Append("</div>");
            if (!string.IsNullOrEmpty(ExemptProfile))
                sb.Append("<p>豁免档案：豁免\\").Append(E(ExemptProfile)).Append(".txt，本次已忽略 ").Append(ex.Count).Append(" 条</p>");
            if (served) KindBox(sb, F);

            // ---------------- 二 ~ 五：结论卡
            LastOrder = new List<Finding>();
            // Makes four passes over F, one per severity. Within each section the order of F is
            // kept. data-idx is LastOrder.Count just before the card is added, so it equals that
            // card's position in LastOrder.
            for (int s = 0; s < 4; s++)
            {
                sb.Append("<h2>").Append(SEV_H2[s]).Append("（").Append(cnt[s]).Append("）</h2>");
                foreach (Finding f in F)
                {
                    if (SevIdx(f.Severity) != s) continue;
                    sb.Append("<div class=\"fd ").Append(SEV_CLS[s]).Append("\" data-cat=\"").Append(E(f.Category)).Append("\" data-idx=\"").Append(LastOrder.Count).Append("\">");
                    LastOrder.Add(f);
                    Body(sb, m, f);
                    // Findings that cannot be exempted get an explanatory note instead of
                    // controls. Exemptable cards get the checkbox bar only when the page is
                    // served.
                    if (!Exempt.CanExempt(f))
                        sb.Append("<div class=\"sum\">汇总项：按上面保留下来的泄露结论实时算出，不能单独豁免；豁免榜上的结论后它会随之更新。</div>");
                    else if (served)
                        sb.Append("<div class=\"exbar\"><label><input type=\"checkbox\" class=\"exck\"> 豁免</label> ")
                          .Append("<input type=\"text\" class=\"exrsn\" placeholder=\"理由（写进档案）\"> <button class=\"exsave\">保存豁免</button></div>");
                    sb.Append("</div>");
                }
                if (cnt[s] == 0) sb.Append("<p>（无）</p>");
            }

            // ---------------- 六、触发器（J 侧）
            sb.Append("<h2>六、触发器（J 侧）</h2>");
            if (m.Triggers.Count == 0) sb.Append("<p>（脚本里没有 gg_trg_ 触发器）</p>");
            else
            {
                sb.Append("<table><tr><th>触发器</th><th>事件</th><th>动作函数</th><th>可反复触发</th></tr>");
                // The repeat column shows the stored reason if there is one, otherwise yes or no
                // from Repeatable.
                foreach (TriggerInfo t in m.Triggers.Values)
                    sb.Append("<tr><td>").Append(E(t.Key)).Append("</td><td>").Append(E(string.Join("；", t.Events.ToArray())))
                      .Append("</td><td>").Append(E(t.ActionFunc)).Append("</td><td>").Append(E(t.RepeatReason.Length > 0 ? t.RepeatReason : t.Repeatable ? "是" : "否")).Append("</td></tr>");
                sb.Append("</table>");
            }

            // ---------------- 七、编辑器触发器
            sb.Append("<h2>七、编辑器触发器</h2>");
            if (m.Wtg == null || m.Wtg.Triggers.Count == 0) sb.Append("<p>（没有读到 war3map.wtg）</p>");
            else
            {
                sb.Append("<table><tr><th>名称</th><th>分类</th><th>事件</th><th>动作节点</th><th>J 侧变量</th><th>内容</th></tr>");
                foreach (WtgTrigger t in m.Wtg.Triggers)
                {
                    TriggerBridge.Section sec = null;
                    // With no bridge, or no section for this trigger, sec stays null and the
                    // variable cell is empty.
                    if (m.Bridge != null) m.Bridge.ByWtg.TryGetValue(t, out sec);
                    // Name annotation is applied before escaping, so any markup the annotation
                    // adds is shown as text.
                    sb.Append("<tr><td>").Append(E(t.Name)).Append("</td><td>").Append(E(t.Category)).Append("</td><td>").Append(E(t.EventSummary))
                      .Append("</td><td>").Append(t.EcaCount).Append("</td><td>").Append(E(sec != null ? sec.Var : "")).Append("</td><td><details><summary>")
                      .Append(t.Lines.Count).Append(" 行</summary><pre>").Append(E(Ann(m, string.Join("\n", t.Lines.ToArray())))).Append("</pre></details></td></tr>");
                }
                sb.Append("</table>");
            }

            // ---------------- 八、已豁免
            if (ex.Count > 0)
            {
                sb.Append("<h2>八、已豁免（").Append(ex.Count).Append("）</h2>");
                for (int i = 0; i < ex.Count; i++)
                {
                    Finding f = ex[i];
                    // A missing or short ExemptIds list leaves the id empty, and the card then
                    // shows no cancel button.
                    string id = ExemptIds != null && i < ExemptIds.Count ? ExemptIds[i] : "";
                    sb.Append("<div class=\"fd ex\" data-cat=\"豁免\">");
                    Body(sb, m, f);
                    sb.Append("<div class=\"rule\">命中规则：").Append(E(f.ExemptRule)).Append("</div>");
                    if (served && id.Length > 0) sb.Append("<button class=\"exdel\" data-exid=\"").Append(E(id)).Append("\">取消豁免</button>");
                    sb.Append("</div>");
                }
            }

            // The served script already contains FILTER_JS, so each page gets the filter exactly
            // once.
            if (served) Script(sb);
            else sb.Append("<script>").Append(FILTER_JS).Append("</script>");
            sb.Append("</body></html>");
            return sb.ToString();
        }

        static void Row(StringBuilder sb, string k, string v)
        {
            sb.Append("<tr><th>").Append(E(k)).Append("</th><td>").Append(E(v)).Append("</td></tr>");
        }

        /// <summary>
        /// Without object data the text is returned unchanged.
        /// </summary>
        static string Ann(Model m, string s) { return m.Obj != null ? m.Obj.Annotate(s) : s; }

        // 一张卡的正文：分类 + 标题 / 触发器·函数·行·事件 / 证据 / 建议
        static void Body(StringBuilder sb, Model m, Finding f)
        {
            // Findings without a trigger show a placeholder. The function, line and events are
            // shown only when present; a line of 0 or less is left out.
            sb.Append("<div><span class=\"tag\">").Append(E(f.Category)).Append(" · ").Append(E(f.Severity)).Append("</span><span class=\"ttl\">")
              .Append(E(f.Title)).Append("</span></div><div class=\"meta\">触发器：").Append(E(f.TriggerKey.Length > 0 ? f.TriggerKey : "(未定位)"));
            if (f.FuncName.Length > 0) sb.Append("　函数：").Append(E(f.FuncName));
            if (f.Line > 0) sb.Append("　行：").Append(f.Line);
            if (f.Events.Length > 0) sb.Append("　事件：").Append(E(f.Events));
            sb.Append("</div>");
            // J 侧结论（有函数名）的证据是脚本原文，补一次名字；TriggerRules / 热点榜写的证据已带名字，原样显示
            if (f.Evidence.Length > 0) sb.Append("<pre>").Append(E(f.FuncName.Length > 0 ? Ann(m, f.Evidence) : f.Evidence)).Append("</pre>");
            if (f.Advice.Length > 0) sb.Append("<div class=\"adv\">建议：").Append(E(f.Advice)).Append("</div>");
        }

        // 通用豁免：有命中的写法在前，档案里已整类豁免的（即使本次 0 条）在后
        static void KindBox(StringBuilder sb, List<Finding> F)
        {
            // Pass 0 lists the kinds that have findings this time. Pass 1 adds kinds already
            // exempted in the profile even when they have 0 findings now. shown keeps a kind from
            // being listed twice.
            sb.Append("<p>豁免写入：豁免\\").Append(E(ExemptTarget)).Append(".txt</p>");
            sb.Append("<details class=\"exkind\"><summary>通用豁免（按写法整类静默）</summary>");
            var shown = new List<string>();
            for (int pass = 0; pass < 2; pass++)
                foreach (string k in Exempt.KINDS)
                {
                    int n = 0;
                    foreach (Finding f in F) if (f.Kind == k) n++;
                    bool on = ExemptKinds != null && ExemptKinds.Contains(k);
                    // A kind with findings that is also already exempted is listed in pass 0, with
                    // its box already ticked.
                    if (shown.Contains(k) || (pass == 0 ? n == 0 : !on)) continue;
                    shown.Add(k);
                    sb.Append("<label><input type=\"checkbox\" data-kind=\"").Append(k).Append('"').Append(on ? " checked" : "")
                      .Append("> ").Append(k).Append("（").Append(n).Append(" 条）</label>　");
                }
            if (shown.Count == 0) sb.Append("（本次没有可整类静默的结论）");
            sb.Append("</details>");
        }

        /// <summary>
        /// Clicking a button gives the "on" class to that button only. Every card whose data-cat
        /// differs from the button's data-f is hidden, and an empty data-f shows all cards.
        /// </summary>
        const string FILTER_JS = "document.querySelectorAll('.fbar button').forEach(function(b){b.onclick=function(){var f=b.getAttribute('data-f');"
            + "document.querySelectorAll('.fbar button').forEach(function(x){x.className=x===b?'on':'';});"
            + "document.querySelectorAll('.fd').forEach(function(d){d.style.display=(!f||d.getAttribute('data-cat')===f)?'':'none';});};});";

        static void Script(StringBuilder sb)
        {
            // exPost sends a form body with s added in front. A reply containing "ok":true reloads
            // the page, and any other reply is shown in an alert. The operations are add (data-idx
            // plus reason), del (exid), and addkind or delkind (kind). If the reason prompt is
            // cancelled, the reason is sent as empty.
            sb.Append("<script>window.__EXAPI={url:\"").Append(E(ServeUrl)).Append("\",s:").Append(SessionIndex).Append("};").Append(FILTER_JS)
              .Append("function exPost(body){var a=window.__EXAPI;var x=new XMLHttpRequest();x.open('POST',a.url,true);")
              .Append("x.setRequestHeader('Content-Type','application/x-www-form-urlencoded');x.onload=function(){")
              .Append("if(x.responseText.indexOf('\"ok\":true')>=0){location.reload();}else{alert(x.responseText);}};x.send('s='+a.s+'&'+body);}")
              .Append("document.querySelectorAll('.exck').forEach(function(c){c.onchange=function(){c.closest('.exbar').querySelectorAll('.exrsn,.exsave').forEach(function(r){")
              .Append("if(c.checked){r.style.display='inline-block';}else{r.style.display='none';}});};});")
              .Append("document.querySelectorAll('.exsave').forEach(function(b){b.onclick=function(){var bar=b.closest('.exbar');")
              .Append("exPost('op=add&idx='+bar.closest('.fd').getAttribute('data-idx')+'&rsn='+encodeURIComponent(bar.querySelector('.exrsn').value));};});")
              .Append("document.querySelectorAll('.exdel').forEach(function(b){b.onclick=function(){exPost('op=del&exid='+b.getAttribute('data-exid'));};});")
              .Append("document.querySelectorAll('.exkind input').forEach(function(c){c.onchange=function(){var k=encodeURIComponent(c.getAttribute('data-kind'));")
              .Append("if(c.checked){exPost('op=addkind&kind='+k+'&rsn='+encodeURIComponent(prompt('整类豁免的理由','')||''));}else{exPost('op=delkind&kind='+k);}};});")
              .Append("</script>");
        }
    }
}
