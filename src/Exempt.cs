/*
 * Reads a per-map exemption profile made of one-line rules, moves the findings those rules match
 * out of the alarm list, and edits the profile one line at a time for the report page. Apply picks
 * the profile through MatchProfile and ProfilePath, parses each rule line with Parse, and tests
 * each exemptible finding against the rules in file order with Matches. KindOf and TrigOf classify
 * a finding through the model's trigger bridge or its wtg triggers. AddRule, DelRule and DelKind
 * read and write the raw UTF-8 bytes so that everything outside the touched line survives. Rules
 * are keyed by the 8-hex-digit ids from UiIdOf and UiIdOfKind.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace War3MapCheck
{
    /// <summary>
    /// 豁免档案：程序目录下 豁免\&lt;地图名&gt;.txt（UTF-8）。# 开头的行和空行是注释；
    /// 每行一条规则，字段「键 = 值」用「 | 」连接：
    ///     函数 = … | 触发器 = … | 分类 = … | 标题 = … | 理由 = … | 报告页ID = 1a2b3c4d
    ///     写法 = 周期计时 | 理由 = … | 报告页ID = …          （整类豁免）
    /// 规则里出现的 函数/触发器/分类/标题 全部与结论相等才算命中；写法 按结论的 Kind 命中。
    /// 报告页上的增删只动那一行，档案其余字节（BOM、注释、空行）原样不动。
    /// </summary>
    internal static class Exempt
    {
        /// <summary>
        /// The whole-kind names KindOf can return, besides the empty string it returns for findings
        /// that have no kind.
        /// </summary>
        public static readonly string[] KINDS = { "初始放置", "周期计时", "事件触发", "编辑器触发器" };

        /// <summary>
        /// Matches reads the finding fields in this order. A rule that names none of these keys and
        /// has no 写法 key never matches.
        /// </summary>
        static readonly string[] MATCH_KEYS = { "函数", "触发器", "分类", "标题" };
        /// <summary>
        /// This encoder writes no BOM, so an edit cannot add a second BOM. A BOM already in the
        /// file decodes to U+FEFF and is written back as the same three bytes.
        /// </summary>
        static readonly UTF8Encoding Utf8 = new UTF8Encoding(false);

        // 结论属于哪一类写法（整类豁免用）；崩图与汇总项不归类
        public static string KindOf(Model m, Finding f)
        {
            // Crash findings and the cumulative-hotspot summary get no kind, so no whole-kind rule
            // can ever hide them.
            if (f.Category == "崩图" || !CanExempt(f)) return "";
            WtgTrigger wt = WtgOf(m, f);
            // && binds tighter than ||. A one-time function or a wtg trigger marked Run == 1 is
            // 初始放置, and this check wins over the periodic and repeated checks below.
            if (f.FuncName.Length > 0 && m.OneTime.Contains(f.FuncName) || wt != null && wt.Run == 1) return "初始放置";
            if (f.FuncName.Length > 0 && m.PeriodicReach.Contains(f.FuncName)) return "周期计时";
            if (f.FuncName.Length > 0 && m.Repeated.Contains(f.FuncName)) return "事件触发";
            // Only a finding with no function name falls back to the editor-trigger kind, and only
            // when a wtg trigger was found for it.
            if (f.FuncName.Length == 0 && wt != null) return "编辑器触发器";
            return "";
        }

        // 结论所在触发器的名字（经桥接取编辑器里的名字），找不到就用 TriggerKey
        public static string TrigOf(Model m, Finding f)
        {
            // Prefers the editor's display name from the bridge section. When there is no bridge,
            // no section or the name is blank, it returns the raw TriggerKey.
            TriggerBridge.Section s = SectionOf(m, f);
            if (s != null && s.Name.Length > 0) return s.Name;
            return f.TriggerKey;
        }

        /// <summary>
        /// Only the informational leak summary whose title starts with 累积热点榜 is excluded. Every
        /// other finding can be exempted.
        /// </summary>
        public static bool CanExempt(Finding f)
        {
            return !(f.Category == "泄露" && f.Severity == "提示" && f.Title.StartsWith("累积热点榜", StringComparison.Ordinal));
        }

        /// <summary>
        /// Looks up the section by trigger variable first, then by function name, then by
        /// TriggerKey as the section name. The first hit stops the search, and a null bridge gives
        /// null.
        /// </summary>
        static TriggerBridge.Section SectionOf(Model m, Finding f)
        {
            TriggerBridge br = m.Bridge;
            if (br == null) return null;
            TriggerBridge.Section s = null;
            if (f.TriggerVar.Length > 0) s = br.OfVar(f.TriggerVar);
            if (s == null && f.FuncName.Length > 0) s = br.OfFunc(f.FuncName);
            if (s == null && f.TriggerKey.Length > 0) br.ByName.TryGetValue(f.TriggerKey, out s);
            return s;
        }

        /// <summary>
        /// Falls back to a linear scan of the model's wtg triggers by exact name when the bridge
        /// section has no Wtg attached.
        /// </summary>
        static WtgTrigger WtgOf(Model m, Finding f)
        {
            TriggerBridge.Section s = SectionOf(m, f);
            if (s != null && s.Wtg != null) return s.Wtg;
            if (m.Wtg != null && f.TriggerKey.Length > 0)
                foreach (WtgTrigger t in m.Wtg.Triggers) if (t.Name == f.TriggerKey) return t;
            return null;
        }

        // ---------------------------------------------------------------- 档案

        public static string ProfilePath(string name)
        {
            // The folder sits next to the executable, so every run of the same build shares the
            // same profiles.
            string dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "豁免");
            // A failure to create the folder is ignored. Callers then find the file missing and
            // treat that as having no profile.
            try { Directory.CreateDirectory(dir); } catch { }
            return Path.Combine(dir, name + ".txt");
        }

        // arg："!none" = 不用档案；其他非空 = 指定档案名；空 = 按地图名找现成的档案
        public static string MatchProfile(string path, string arg)
        {
            // The sentinel "!none" turns exemptions off. A named profile is returned even when its
            // file is absent, and Apply checks existence later.
            if (arg == "!none") return "";
            if (!string.IsNullOrEmpty(arg)) return arg;
            string name = Program.LabelOf(path);
            // With no argument, the profile is used only if a file for the map's label already
            // exists. Nothing is created here.
            return name.Length > 0 && File.Exists(ProfilePath(name)) ? name : "";
        }

        /// <summary>
        /// Returns the name of a profile that now exists on disk and writes a header-only file when
        /// it is missing. It falls back to the label when the path gives no name, and returns "" if
        /// there is no name or the write fails.
        /// </summary>
        public static string EnsureProfile(string path, string label)
        {
            string name = Program.LabelOf(path);
            if (name.Length == 0) name = label ?? "";
            if (name.Length == 0) return "";
            string pf = ProfilePath(name);
            try { if (!File.Exists(pf)) WriteHeader(pf, name); }
            catch { return ""; }
            return name;
        }

        // 新档案：BOM + 一行说明注释
        static void WriteHeader(string pf, string name)
        {
            // A new file gets a BOM and a CRLF-terminated comment line, so AddRule can later
            // append with no separator.
            File.WriteAllText(pf, "# 豁免档案：" + name + "（报告页勾选「豁免」写入；# 开头的行是注释）\r\n", new UTF8Encoding(true));
        }

        // 一行规则 → 键值表；不是规则（注释 / 空行）返回 null
        static Dictionary<string, string> Parse(string raw)
        {
            // Trimming U+FEFF lets a first line that still carries the BOM character parse the
            // same as any other line.
            string l = raw.Trim().TrimStart('\uFEFF');
            if (l.Length == 0 || l.StartsWith("#")) return null;
            var d = new Dictionary<string, string>(StringComparer.Ordinal);
            // The separator is space, bar, space. A bare | inside a value does not split it, and
            // Clean turns bars in written values into full-width ones anyway.
            foreach (string part in l.Split(new[] { " | " }, StringSplitOptions.None))
            {
                int eq = part.IndexOf('=');
                // A part with no '=' or with '=' first is skipped. Only the first '=' splits, so
                // "理由 = a=b" gives the value "a=b". A repeated key keeps its last value.
                if (eq <= 0) continue;
                d[part.Substring(0, eq).Trim()] = part.Substring(eq + 1).Trim();
            }
            // A line with no key/value parts counts as no rule, so it is left out of ruleCount.
            return d.Count > 0 ? d : null;
        }

        static List<string> ReadLines(string profile)
        {
            var res = new List<string>();
            if (string.IsNullOrEmpty(profile)) return res;
            string pf = ProfilePath(profile);
            if (!File.Exists(pf)) return res;
            // Encoding.UTF8 detects and strips a leading BOM. CRLF is folded to LF before
            // splitting, and a read error leaves the list empty.
            try { res.AddRange(File.ReadAllText(pf, Encoding.UTF8).Replace("\r\n", "\n").Split('\n')); } catch { }
            return res;
        }

        static bool Matches(Dictionary<string, string> r, Finding f)
        {
            string v;
            // A 写法 key makes this a whole-kind rule. It compares only the finding's Kind, ignores
            // every other key, and never matches an empty Kind.
            if (r.TryGetValue("写法", out v)) return f.Kind.Length > 0 && f.Kind == v;
            bool any = false;
            foreach (string k in MATCH_KEYS)
            {
                if (!r.TryGetValue(k, out v)) continue;
                any = true;
                // 标题 is the only key left once the other three are ruled out, so the last branch
                // reads Title.
                string have = k == "函数" ? f.FuncName : k == "触发器" ? f.TriggerKey : k == "分类" ? f.Category : f.Title;
                if (Clean(have) != v) return false;       // 写进档案的值经过 Clean，比的时候也一样
            }
            // Every key the rule names must equal the finding's field. For example, 触发器 = T2 | 分类
            // = 泄露 matches T2/泄露 but not T2/卡顿.
            return any;
        }

        /// <summary>
        /// Removes each exempted finding from F and returns the removed findings in the order they
        /// were found. exIds runs parallel to the returned list and holds each rule's 报告页ID, or ""
        /// when the rule has none.
        /// </summary>
        public static List<Finding> Apply(Model m, string path, string arg, List<Finding> F, out string profile, out int ruleCount, out List<string> exIds)
        {
            var hit = new List<Finding>();
            exIds = new List<string>();
            ruleCount = 0;
            profile = MatchProfile(path, arg);
            // A named profile whose file does not exist gives the same result as having no
            // profile: empty outputs and profile set to "".
            if (profile.Length == 0 || !File.Exists(ProfilePath(profile))) { profile = ""; return hit; }
            var rules = new List<Dictionary<string, string>>();
            var texts = new List<string>();
            foreach (string raw in ReadLines(profile))
            {
                Dictionary<string, string> r = Parse(raw);
                if (r == null) continue;
                rules.Add(r);
                var kept = new List<string>();
                // The stored rule text drops the 报告页ID field but keeps 理由. The report then shows,
                // for example, "函数 = X | 标题 = Y | 理由 = Z".
                foreach (string part in raw.Trim().TrimStart('\uFEFF').Split(new[] { " | " }, StringSplitOptions.None))
                    if (!part.TrimStart().StartsWith("报告页ID", StringComparison.Ordinal)) kept.Add(part.Trim());
                texts.Add(string.Join(" | ", kept.ToArray()));
            }
            ruleCount = rules.Count;
            for (int i = 0; i < F.Count; i++)
            {
                Finding f = F[i];
                if (!CanExempt(f)) continue;
                for (int j = 0; j < rules.Count; j++)
                {
                    if (!Matches(rules[j], f)) continue;
                    string id;
                    f.ExemptRule = texts[j];
                    hit.Add(f);
                    exIds.Add(rules[j].TryGetValue("报告页ID", out id) ? id : "");
                    // The finding is removed from F, and i-- makes the next pass look at the
                    // element that moved into this slot. break means the first matching rule in
                    // file order is the one recorded.
                    F.RemoveAt(i--);
                    break;
                }
            }
            return hit;
        }

        /// <summary>
        /// Collects the kinds that have a whole-kind rule. A missing or unnamed profile gives an
        /// empty set.
        /// </summary>
        public static HashSet<string> KindsOfProfile(string profile)
        {
            var res = new HashSet<string>(StringComparer.Ordinal);
            foreach (string raw in ReadLines(profile))
            {
                Dictionary<string, string> r = Parse(raw);
                string k;
                if (r != null && r.TryGetValue("写法", out k) && k.Length > 0) res.Add(k);
            }
            return res;
        }

        // ---------------------------------------------------------------- 报告页 ID 与规则行

        static string Md5Hex8(string s)
        {
            using (MD5 md5 = MD5.Create())
            {
                byte[] h = md5.ComputeHash(Encoding.UTF8.GetBytes(s));
                var sb = new StringBuilder();
                // Keeps the first 4 digest bytes as 8 lowercase hex digits, the form the report
                // page's data-exid attribute carries.
                for (int i = 0; i < 4; i++) sb.Append(h[i].ToString("x2"));
                return sb.ToString();
            }
        }

        /// <summary>
        /// The id depends only on category, function, trigger key and title, so the same finding
        /// gets the same id in every run and AddRule can spot duplicates by it.
        /// </summary>
        public static string UiIdOf(Model m, Finding f) { return Md5Hex8(f.Category + "|" + f.FuncName + "|" + f.TriggerKey + "|" + f.Title); }

        public static string UiIdOfKind(string kind) { return Md5Hex8("写法|" + kind); }

        // 值里不能带分隔符和换行，否则一行规则会被拆坏
        static string Clean(string v)
        {
            // For example, "理由|带竖线\n换行" becomes "理由｜带竖线 换行". Null becomes "".
            return (v ?? "").Replace("\r", " ").Replace("\n", " ").Replace("|", "｜").Trim();
        }

        public static string BuildLine(Model m, Finding f, string reason, string id)
        {
            var parts = new List<string>();
            if (f.FuncName.Length > 0) parts.Add("函数 = " + Clean(f.FuncName));
            if (f.TriggerKey.Length > 0) parts.Add("触发器 = " + Clean(f.TriggerKey));
            parts.Add("分类 = " + Clean(f.Category));
            parts.Add("标题 = " + Clean(f.Title));
            parts.Add("理由 = " + Clean(reason));
            // The id is not passed through Clean. It is expected to be the hex string from UiIdOf.
            parts.Add("报告页ID = " + id);
            return string.Join(" | ", parts.ToArray());
        }

        public static string BuildKindLine(string kind, string reason)
        {
            // The kind rule's id is always UiIdOfKind(kind), so adding the same kind twice is
            // caught as a duplicate.
            return "写法 = " + Clean(kind) + " | 理由 = " + Clean(reason) + " | 报告页ID = " + UiIdOfKind(kind);
        }

        // ---------------------------------------------------------------- 增删（字节级）

        static string IdOf(string line)
        {
            Dictionary<string, string> r = Parse(line);
            string id;
            // Non-rule lines and rules without an id give "", which is why DelRule refuses an
            // empty id.
            return r != null && r.TryGetValue("报告页ID", out id) ? id : "";
        }

        public static bool AddRule(string prof, string id, string line, out string err)
        {
            err = "";
            if (string.IsNullOrEmpty(prof)) { err = "没有豁免档案名"; return false; }
            string pf = ProfilePath(prof);
            try
            {
                if (!File.Exists(pf)) WriteHeader(pf, prof);
                // The raw bytes are decoded without stripping the BOM, so the text may start with
                // U+FEFF.
                string text = Utf8.GetString(File.ReadAllBytes(pf));
                foreach (string l in text.Replace("\r\n", "\n").Split('\n'))
                    if (IdOf(l) == id) { err = "这条已经在豁免档案里了（报告页ID " + id + "）"; return false; }
                // A CRLF is added first only when the file does not already end in a newline and
                // holds more than a lone BOM. This keeps the new rule on its own line.
                string add = (text.Length > 0 && !text.EndsWith("\n") && text != "\uFEFF" ? "\r\n" : "") + line + "\r\n";
                // Only the new bytes are appended, so the earlier content, including its BOM and
                // line endings, is not rewritten.
                File.AppendAllText(pf, add, Utf8);
                return true;
            }
            catch (Exception ex) { err = "写豁免档案失败: " + ex.Message; return false; }
        }

        public static bool DelRule(string prof, string id, out string err)
        {
            // The id.Length guard stops an empty id from matching every comment or id-less line,
            // since IdOf returns "" for those.
            return Remove(prof, delegate(string l) { return id.Length > 0 && IdOf(l) == id; }, "档案里没有报告页ID 为 " + id + " 的规则", out err);
        }

        public static bool DelKind(string prof, string kind, out string err)
        {
            return Remove(prof, delegate(string l)
            {
                Dictionary<string, string> r = Parse(l);
                string k;
                // Removes the first whole-kind rule for this exact kind, whatever its reason or
                // id.
                return r != null && r.TryGetValue("写法", out k) && k == kind;
            }, "档案里没有「写法 = " + kind + "」这一行", out err);
        }

        // 删掉第一条符合的行（连同它的换行），其余字节原样
        static bool Remove(string prof, Predicate<string> pick, string notFound, out string err)
        {
            err = "";
            if (string.IsNullOrEmpty(prof)) { err = "没有豁免档案名"; return false; }
            string pf = ProfilePath(prof);
            if (!File.Exists(pf)) { err = "豁免档案不存在: " + prof; return false; }
            try
            {
                // The text is decoded and encoded with the same BOM-less encoder, so the bytes
                // outside the removed span come back unchanged.
                string text = Utf8.GetString(File.ReadAllBytes(pf));
                int pos = 0;
                while (pos < text.Length)
                {
                    int nl = text.IndexOf('\n', pos);
                    int end = nl < 0 ? text.Length : nl + 1;
                    // Each span runs up to and including its LF. Trimming LF and then CR lets both
                    // CRLF and LF lines reach pick without their ending.
                    string line = text.Substring(pos, end - pos).TrimEnd('\n').TrimEnd('\r');
                    if (pick(line))
                    {
                        // The whole span is cut, line break included, so a line added by AddRule
                        // disappears without leaving a blank line.
                        File.WriteAllBytes(pf, Utf8.GetBytes(text.Remove(pos, end - pos)));
                        return true;
                    }
                    pos = end;
                }
                err = notFound;
                return false;
            }
            catch (Exception ex) { err = "改豁免档案失败: " + ex.Message; return false; }
        }
    }
}
