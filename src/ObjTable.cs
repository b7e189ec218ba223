/*
 * Loads War3 object tables (unit, ability, item, buff, upgrade, destructable and doodad INI files)
 * into one ObjEntry dictionary per category, and turns four-character object IDs into readable
 * names for check output. LoadFromNear builds an instance in a fixed order. It first loads the
 * standard-name fallback through LoadStd, then searches upward for a table directory, runs
 * ParseFile on each INI, and finally runs ResolveNames per category to fill Name and Suffix,
 * inheriting them through _parent. Find checks the seven dictionaries in a fixed order, and
 * Resolve and NameOf fall back to the standard maps when an entry has no name. Annotate scans free
 * text for isolated four-character runs and appends the resolved name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace War3MapCheck
{
    /// <summary>
    /// War3 对象表（table/unit.ini、ability.ini、item.ini、buff.ini、
    /// upgrade.ini、destructable.ini、doodad.ini）的最小只读解析器 + ID→中文名 解析。
    /// 目的：把脚本里的四位原始ID翻成人话，让逻辑检查输出不用背对象ID。
    /// 表目录从脚本所在目录起向上最多 4 层查找 table 或 map/table；找不到时只用标准对象名。
    /// 读取失败不抛异常，记录 Error（调用方降级为原样显示）。
    /// </summary>
    internal class ObjTable
    {
        /// <summary>
        /// Keys are the section IDs from the INI headers, compared ordinally and case-sensitively,
        /// so IDs differing only in case are separate entries.
        /// </summary>
        public Dictionary<string, ObjEntry> Unit = new Dictionary<string, ObjEntry>(StringComparer.Ordinal);
        public Dictionary<string, ObjEntry> Ability = new Dictionary<string, ObjEntry>(StringComparer.Ordinal);
        public Dictionary<string, ObjEntry> Item = new Dictionary<string, ObjEntry>(StringComparer.Ordinal);
        public Dictionary<string, ObjEntry> Buff = new Dictionary<string, ObjEntry>(StringComparer.Ordinal);
        public Dictionary<string, ObjEntry> Upgrade = new Dictionary<string, ObjEntry>(StringComparer.Ordinal);
        public Dictionary<string, ObjEntry> Destructable = new Dictionary<string, ObjEntry>(StringComparer.Ordinal);
        public Dictionary<string, ObjEntry> Doodad = new Dictionary<string, ObjEntry>(StringComparer.Ordinal);
        /// <summary>
        /// Set only when LoadFromNear finds a table directory; otherwise it stays empty.
        /// </summary>
        public string SourceDir = "";
        public string SourceNote = "";
        /// <summary>
        /// Holds the message of an exception thrown while parsing or resolving names; it stays
        /// empty when loading succeeds or no table directory is found.
        /// </summary>
        public string Error = "";

        // 标准 TriggerData/StdObjects.txt → 友好名 + 后缀 + 类型（LoadStd 时填）。
        public Dictionary<string, string> StdName = new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// Gets an entry only when the fourth column is non-empty, so readers must tolerate a
        /// missing key, which is why callers pass sx ?? "".
        /// </summary>
        public Dictionary<string, string> StdSuffix = new Dictionary<string, string>(StringComparer.Ordinal);
        public Dictionary<string, string> StdType = new Dictionary<string, string>(StringComparer.Ordinal);
        public int StdCount { get { return StdName.Count; } }

        /// <summary>
        /// Counts table-file entries only; standard names are excluded, so Loaded is false when
        /// only StdObjects.txt was read, and Annotate checks StdCount separately.
        /// </summary>
        public int Total
        {
            get { return Unit.Count + Ability.Count + Item.Count + Buff.Count + Upgrade.Count + Destructable.Count + Doodad.Count; }
        }
        public bool Loaded { get { return Total > 0; } }

        /// <summary>
        /// Common English four-letter words that fit the ID shape; Annotate suppresses names for
        /// them unless a table entry with that exact ID exists.
        /// </summary>
        static readonly string[] NOISE = new string[] { "Name", "Type", "Test", "True", "Null",
            "Data", "Text", "Hero", "Unit", "Item", "Abil", "Buff", "File", "Path", "Next", "Last",
            "Base", "None", "Auto", "Beta" };
        /// <summary>
        /// The comparison ignores case, so "NAME" and "name" are both treated as noise.
        /// </summary>
        static bool IsNoise(string code)
        {
            foreach (string w in NOISE)
                if (string.Equals(w, code, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        // ---------- 读标准对象名（找不到改名时的兜底） ----------
        public void LoadStd()
        {
            // Any exception is swallowed, keeping whatever lines were already read; the Std maps
            // may be left partly filled.
            try
            {
                string bd = AppDomain.CurrentDomain.BaseDirectory;
                // 程序目录/TriggerData、上两级/TriggerData、程序目录本身。
                List<string> dirs = new List<string>();
                // Candidates are tried in this order, and only the first directory that contains
                // StdObjects.txt is read.
                dirs.Add(Path.Combine(bd, "TriggerData"));
                dirs.Add(Path.Combine(bd, "..", "..", "TriggerData"));
                dirs.Add(bd);
                foreach (string dir in dirs)
                {
                    string f = Path.Combine(dir, "StdObjects.txt");
                    if (!File.Exists(f)) continue;
                    foreach (string raw in File.ReadAllLines(f, Encoding.UTF8))
                    {
                        if (raw.Length == 0) continue;
                        // Lines have the form type|id|name with an optional |suffix. Lines with
                        // fewer than three columns, or with an empty id or name, are skipped. For
                        // example, "X|abcd|Y" maps abcd to name Y and type X.
                        string[] c = raw.Split('|');
                        if (c.Length < 3) continue;
                        if (c[1].Length == 0 || c[2].Length == 0) continue;
                        // A later line with the same ID overwrites the earlier one.
                        StdType[c[1]] = c[0];
                        StdName[c[1]] = c[2];
                        // 编辑后缀（第 4 列，可选）。
                        if (c.Length >= 4 && c[3].Length > 0) StdSuffix[c[1]] = c[3];
                    }
                    // Stops after the first file found, so later candidate directories are ignored
                    // even if they also hold the file.
                    break;
                }
            }
            catch { }
        }

        /// <summary>
        /// A line-oriented parser for [id] headers, key = value pairs, quoted strings, one-line
        /// {a,b} lists and multi-line lists closed by a line that is exactly "}". A missing file
        /// returns silently, leaving dst unchanged.
        /// </summary>
        static void ParseFile(string path, string type, Dictionary<string, ObjEntry> dst)
        {
            if (!File.Exists(path)) return;
            // Normalising CRLF and lone CR to LF lets Split('\n') see every line whatever the
            // file's line endings.
            string text = File.ReadAllText(path, Encoding.UTF8)
                .Replace("\r\n", "\n").Replace('\r', '\n');
            string[] lines = text.Split('\n');
            ObjEntry cur = null;
            // The text of the latest "--" comment is attached to the next field as its label in
            // Lbl, then cleared; a new section header also clears it.
            string pendingLabel = "";      // 紧邻上一个 " --…" 注释行
            string listKey = "";           // 正在收集多行列表 {...}，的变量名
            List<string> listBuf = new List<string>();
            foreach (string raw in lines)
            {
                string line = raw.Trim();
                // While a list is open, every non-empty line, including headers and "--" lines,
                // becomes a list element until a bare "}".
                if (listKey.Length > 0)
                {
                    if (line == "}")
                    {
                        if (cur != null) cur.A[listKey] = listBuf.ToArray();
                        listKey = ""; listBuf.Clear();
                    }
                    else if (line.Length > 0)
                    {
                        string v = line;
                        // An element like k = "v", becomes v: the part after '=' is kept, a
                        // trailing comma is dropped, and the surrounding quotes are removed.
                        int eq = v.IndexOf('=');
                        if (eq > 0) v = v.Substring(eq + 1).Trim();
                        if (v.EndsWith(",")) v = v.Substring(0, v.Length - 1).Trim();
                        if (v.Length >= 2 && v.StartsWith("\"") && v.EndsWith("\""))
                            v = v.Substring(1, v.Length - 2);
                        listBuf.Add(v);
                    }
                    continue;
                }
                if (line.Length == 0) continue;
                if (line.StartsWith("--"))               // " --strings…"
                {
                    pendingLabel = line.Substring(2).Trim();
                    continue;
                }
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    string sid = line.Substring(1, line.Length - 2).Trim();
                    // A repeated section ID reuses the existing entry, so its fields merge and
                    // later values overwrite earlier ones.
                    if (!dst.TryGetValue(sid, out cur))
                    { cur = new ObjEntry(); cur.Id = sid; cur.Type = type; dst[sid] = cur; }
                    pendingLabel = "";
                    continue;
                }
                // Key/value lines before the first section header are ignored.
                if (cur == null) continue;
                int q = line.IndexOf('=');
                // Skips lines without '=' and lines that begin with '='.
                if (q <= 0) continue;
                string fk = line.Substring(0, q).Trim();
                string fv = line.Substring(q + 1).Trim();
                if (fk == "_parent")
                {
                    if (fv.Length >= 2 && fv.StartsWith("\"")) fv = fv.Substring(1, fv.Length - 2);
                    cur.Parent = fv; continue;
                }
                // The label is stored as the list opens, because pendingLabel is cleared before
                // the list's elements are read.
                if (fv == "{")                            // 多行列表开始
                {
                    listKey = fk; listBuf.Clear();
                    if (pendingLabel.Length > 0) cur.Lbl[fk] = pendingLabel;
                    pendingLabel = "";
                    continue;
                }
                // Example: {"a", b = "c", } gives ["a", "c"]; empty parts such as the text after a
                // trailing comma are skipped.
                if (fv.StartsWith("{") && fv.EndsWith("}"))  // 一行列表
                {
                    string body = fv.Substring(1, fv.Length - 2);
                    List<string> items = new List<string>();
                    foreach (string part in body.Split(','))
                    {
                        string v = part.Trim();
                        if (v.Length == 0) continue;
                        int eq = v.IndexOf('=');
                        if (eq > 0) v = v.Substring(eq + 1).Trim();
                        if (v.Length >= 2 && v.StartsWith("\"") && v.EndsWith("\""))
                            v = v.Substring(1, v.Length - 2);
                        items.Add(v);
                    }
                    cur.A[fk] = items.ToArray();
                    if (pendingLabel.Length > 0) cur.Lbl[fk] = pendingLabel;
                    pendingLabel = "";
                    continue;
                }
                // Scalar values lose surrounding quotes only when both ends are quotes; other
                // values are stored as written.
                if (fv.Length >= 2 && fv.StartsWith("\"") && fv.EndsWith("\"")) fv = fv.Substring(1, fv.Length - 2);
                cur.F[fk] = fv;
                if (pendingLabel.Length > 0) { cur.Lbl[fk] = pendingLabel; pendingLabel = ""; }
            }
        }

        // 名字与后缀：缺名字或后缀时沿 _parent 向上（最多 3 层）取父对象的值；
        // 无 Name 时把 EditorSuffix 提成 Name。
        static readonly string[] NAME_FIELDS = new string[] { "Name", "Tip", "Bufftip", "Propernames" };
        /// <summary>
        /// For each entry, the name is the first non-blank of Name, Tip, Bufftip and Propernames,
        /// and the suffix is EditorSuffix. A missing name or suffix is copied from the parent.
        /// Parents are looked up only in the same category dictionary, because top-level calls pass
        /// all as null, so d becomes the whole table.
        /// </summary>
        static void ResolveNames(Dictionary<string, ObjEntry> d, int depth, Dictionary<string, ObjEntry> all = null)
        {
            foreach (ObjEntry e in d.Values)
            {
                string nm = "";
                foreach (string f in NAME_FIELDS)
                {
                    string v;
                    if (e.F.TryGetValue(f, out v) && v.Trim().Length > 0) { nm = v.Trim(); break; }
                }
                string sfx = "";
                { string v; if (e.F.TryGetValue("EditorSuffix", out v)) sfx = v.Trim(); }
                // The e.Parent != e.Id check skips self-parenting, and the depth limit bounds
                // longer cycles and deep chains.
                if (depth < 3 && e.Parent.Length > 0 && e.Parent != e.Id)
                {
                    ObjEntry par;
                    if ((all ?? d).TryGetValue(e.Parent, out par))
                    {
                        // 只重算父对象一个，但它的父对象仍到整张表里找（多层继承的名字才不会丢）
                        ResolveNames(new Dictionary<string, ObjEntry>(StringComparer.Ordinal) { { par.Id, par } }, depth + 1, all ?? d);
                        if (nm.Length == 0 && par.Name.Length > 0) { nm = par.Name; e.NameFromBase = true; }
                        if (sfx.Length == 0 && par.Suffix.Length > 0) { sfx = par.Suffix; e.SuffixFromBase = true; }
                    }
                }
                // A suffix is promoted to the name only when no name was found, even by
                // inheritance; SuffixFromBase keeps its earlier value.
                if (nm.Length == 0 && sfx.Length > 0)
                {
                    // 没有友好名就用 EditorSuffix 充当名字。
                    nm = sfx;
                    sfx = "";
                    e.NameFromBase = false;
                }
                e.Name = nm;
                e.Suffix = sfx;
            }
        }

        // 名字+后缀：后缀以括号/方括号/加减号/斜杠/间隔点/点/冒号开头时直接相连，其余中间加空格。
        public static string JoinSuffix(string name, string sfx)
        {
            if (string.IsNullOrEmpty(sfx)) return name;
            string s = sfx.Trim();
            if (s.Length == 0) return name;
            // With an empty name, the trimmed suffix is returned alone.
            if (name.Length == 0) return s;
            // Example: name N with suffix "(2)" gives "N(2)", while suffix "Lv2" gives "N Lv2".
            char c = s[0];
            bool noSpace = c == '(' || c == '（' || c == '[' || c == '【' || c == '+' || c == '-' || c == '/' || c == '·' || c == '.' || c == '：' || c == ':';
            return name + (noSpace ? "" : " ") + s;
        }
        public static string Display(ObjEntry e) { return Clean(JoinSuffix(e.Name, e.Suffix)); }

        // 从脚本所在目录起向上最多 4 层，找含 ability.ini 或 unit.ini 的 table 目录，或含 ability.ini 的 map/table 目录。
        public static ObjTable LoadFromNear(string startPath)
        {
            ObjTable t = new ObjTable();
            t.LoadStd();          // 最差至少有标准对象名
            string tableDir = null;
            try
            {
                // Starts at the directory holding startPath and walks up through its parents,
                // checking at most four directories. At each level, table/ with ability.ini or
                // unit.ini is preferred over map/table/, which needs ability.ini.
                string d = Path.GetDirectoryName(Path.GetFullPath(startPath));
                for (int i = 0; i < 4 && d != null; d = Path.GetDirectoryName(d), i++)
                {
                    string cand = Path.Combine(d, "table");
                    if (Directory.Exists(cand) && (File.Exists(Path.Combine(cand, "ability.ini"))
                        || File.Exists(Path.Combine(cand, "unit.ini"))))
                    { tableDir = cand; break; }
                    string embedded = Path.Combine(d, "map", "table");
                    if (Directory.Exists(embedded) && File.Exists(Path.Combine(embedded, "ability.ini")))
                    { tableDir = embedded; break; }
                }
            }
            catch { }
            // A path error in the search is swallowed above, which also ends here with only
            // standard names available.
            if (tableDir == null) return t;   // 找不到 table 目录 → 只有标准对象名
            t.SourceDir = tableDir;
            try
            {
                // These category labels are stored as ObjEntry.Type and later appear as prefixes
                // in Resolve output.
                ParseFile(Path.Combine(tableDir, "unit.ini"), "单位", t.Unit);
                ParseFile(Path.Combine(tableDir, "ability.ini"), "技能", t.Ability);
                ParseFile(Path.Combine(tableDir, "item.ini"), "物品", t.Item);
                ParseFile(Path.Combine(tableDir, "buff.ini"), "魔法效果", t.Buff);
                ParseFile(Path.Combine(tableDir, "upgrade.ini"), "科技", t.Upgrade);
                ParseFile(Path.Combine(tableDir, "destructable.ini"), "可破坏物", t.Destructable);
                ParseFile(Path.Combine(tableDir, "doodad.ini"), "装饰物", t.Doodad);
                // Names are resolved only after all seven files are parsed, category by category.
                ResolveNames(t.Unit, 0);
                ResolveNames(t.Ability, 0);
                ResolveNames(t.Item, 0);
                ResolveNames(t.Buff, 0);
                ResolveNames(t.Upgrade, 0);
                ResolveNames(t.Destructable, 0);
                ResolveNames(t.Doodad, 0);
            }
            catch (Exception ex) { t.Error = ex.Message; }
            return t;
        }

        // 7 类表依次查找。
        public ObjEntry Find(string code)
        {
            // When one ID exists in several categories, the first match in this order wins, so
            // Unit takes precedence over Ability and so on.
            if (string.IsNullOrEmpty(code)) return null;
            ObjEntry e;
            if (Unit.TryGetValue(code, out e)) return e;
            if (Ability.TryGetValue(code, out e)) return e;
            if (Item.TryGetValue(code, out e)) return e;
            if (Buff.TryGetValue(code, out e)) return e;
            if (Upgrade.TryGetValue(code, out e)) return e;
            if (Destructable.TryGetValue(code, out e)) return e;
            if (Doodad.TryGetValue(code, out e)) return e;
            return null;
        }

        // 名字里剥 |cffRRGGBB / |r / |n 等颜色与换行码。
        static readonly Regex RX_COLOR = new Regex(@"\|c[0-9a-fA-F]{8}|\|[rRnN]", RegexOptions.Compiled);
        public static string Clean(string s)
        {
            // Text without '|' is returned untrimmed; otherwise codes are removed and the result
            // is trimmed, for example "|cffff0000X|r" becomes "X".
            if (string.IsNullOrEmpty(s) || s.IndexOf('|') < 0) return s;
            return RX_COLOR.Replace(s, "").Trim();
        }

        // 「技能「智慧之书(2)」」/「技能「智慧之书(2)」(标准)」/ "" —— 带类型前缀。
        public string Resolve(string code)
        {
            // A table entry yields its own or inherited name, else the standard name marked (标准),
            // else a placeholder; IDs absent from the tables use the standard type or "对象", else
            // "".
            ObjEntry e = Find(code); string s;
            if (e != null)
            {
                if (e.Name.Length > 0) return e.Type + "「" + Display(e) + "」";
                if (StdName.TryGetValue(code, out s)) { string sx; StdSuffix.TryGetValue(code, out sx); return e.Type + "「" + Clean(JoinSuffix(s, sx ?? "")) + "」(标准)"; }
                return e.Type + "「(未改名)」";
            }
            if (StdName.TryGetValue(code, out s))
            {
                string ty; if (!StdType.TryGetValue(code, out ty)) ty = "对象";
                string sx; StdSuffix.TryGetValue(code, out sx);
                return ty + "「" + Clean(JoinSuffix(s, sx ?? "")) + "」(标准)";
            }
            return "";
        }

        // 裸名「智慧之书(2)」/「治疗药膏」/ "" —— 不带类型/(标准)后缀。
        public string NameOf(string code)
        {
            // Follows the same order as Resolve but without the type prefix or (标准); an empty
            // result lets the caller show the raw four-character ID.
            ObjEntry e = Find(code); string s;
            if (e != null)
            {
                if (e.Name.Length > 0) return Display(e);
                if (StdName.TryGetValue(code, out s)) { string sx; StdSuffix.TryGetValue(code, out sx); return Clean(JoinSuffix(s, sx ?? "")); }
                return "";   // 未改名用户对象 → 交给调用方回退四位码
            }
            if (StdName.TryGetValue(code, out s)) { string sx; StdSuffix.TryGetValue(code, out sx); return Clean(JoinSuffix(s, sx ?? "")); }
            return "";       // 未知裸码 → 交给调用方回退四位码
        }

        // BuffID 列表，解析不出的保留原 ID，以「、」连接。
        public string BuffsOf(ObjEntry e)
        {
            List<string> parts = new List<string>();
            // IDs that Resolve cannot name are kept as raw IDs, and all parts are joined with 、.
            foreach (string id in e.List("BuffID")) { string n = Resolve(id); parts.Add(n.Length > 0 ? n : id); }
            return string.Join("、", parts.ToArray());
        }

        // abilList 列表，法术人话清单（"技能「…」、技能「…」"）。
        public string AbilityListOf(ObjEntry e)
        {
            List<string> parts = new List<string>();
            // Follows the same rule as BuffsOf, applied to the abilList field.
            foreach (string id in e.List("abilList")) { string n = Resolve(id); parts.Add(n.Length > 0 ? n : id); }
            return string.Join("、", parts.ToArray());
        }

        // 在正文里逐一找 4 位裸对象 ID 并补「名字」：
        // 用户对象或标准对象能查到名字时才补；查不到的保留原文。
        public string Annotate(string text)
        {
            // Returns the input unchanged when neither tables nor standard names are loaded, or
            // when the text is empty.
            if ((!Loaded && StdCount == 0) || string.IsNullOrEmpty(text)) return text;
            StringBuilder sb = new StringBuilder(text.Length + 32);
            int i = 0;
            while (i < text.Length)
            {
                char c = text[i];
                // A match needs exactly four code characters with a non-code character or text
                // edge on each side. A five-character run such as "abcde" is copied untouched,
                // because no start position inside it qualifies.
                if (IsCodeChar(c) && i + 3 < text.Length && IsCodeChar(text[i + 1])
                    && IsCodeChar(text[i + 2]) && IsCodeChar(text[i + 3])
                    && (i == 0 || !IsCodeChar(text[i - 1])) && (i + 4 >= text.Length || !IsCodeChar(text[i + 4])))
                {
                    string code = text.Substring(i, 4);
                    string nm = NameOf(code);
                    // Noise words are dropped only when no table entry has that ID; a standard
                    // name does not rescue them.
                    if (Find(code) == null && IsNoise(code)) nm = "";
                    // The ID itself is kept and the name follows it, so "abcd" becomes
                    // "abcd「name」".
                    sb.Append(code);
                    if (nm.Length > 0) sb.Append('「').Append(nm).Append('」');
                    i += 4;
                    continue;
                }
                sb.Append(c);
                i++;
            }
            return sb.ToString();
        }
        /// <summary>
        /// Only ASCII letters and digits count, so adjacent CJK characters or punctuation act as
        /// boundaries.
        /// </summary>
        static bool IsCodeChar(char c)
        {
            return c >= 'a' && c <= 'z' || c >= 'A' && c <= 'Z' || c >= '0' && c <= '9';
        }
    }
}
