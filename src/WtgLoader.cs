/*
 * Parses a Warcraft III war3map.wtg trigger file into a tree of events, conditions and actions,
 * then renders each trigger as indented readable lines and extracts the calls it makes to other
 * triggers. LoadTriggerData must run first: it fills the shared static UI table from
 * TriggerData.txt, TriggerStrings.txt and .lni files, because the wtg stores no argument count and
 * ReadEcaInto reads exactly as many arguments as the matching definition lists. Load then advances
 * the shared static Reader r through the header, categories, variables and triggers, recursing
 * through ReadEcas, ReadEcaInto and ReadArg. For each trigger, Flat builds the text lines and
 * collects gg_trg_ names, and WalkCall records call sites with their parameter passes and gating
 * conditions. UI, r and LoadLog are static and shared by every call, and Load replaces them on
 * each run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace War3MapCheck
{
    /// <summary>
    /// Frozen Throne 触发器文件(war3map.wtg)解析器。
    /// wtg 里把每个触发器的名称 / 描述 / ECA 结构原样存着。
    /// 这里把它读出来并做人话化：动作名显示为触发器数据里的 UI 标题，参数按顺序拼在括号里，
    /// 复合动作的子列表按各自标签（条件 / 动作 / 否则 …）分组。
    ///
    /// 二进制格式（均小端、无对齐）：
    ///   Header    [WTG!][7][n][n×(i32 ID,str 名,i32)]
    ///   Variables [2][n][n×(str名,str类型,i32,i32,i32,i32,str初值)]
    ///   Triggers  [n][ per: str名,str描述,Type,Enable,Wct,Close,Run,CatID,Count,items… ]
    ///   ECA       [i32 type(0事件 1条件 2动作 3调用),(i32 ChildID),str 名,i32 Enable(1启用0禁用),args…,n,children…]
    /// </summary>
    internal static class WtgLoader
    {
        /// <summary>
        /// One function definition. Args holds the argument type names in order, without "nothing"
        /// entries. Its Count sets how many arguments are read from the file for that function.
        /// </summary>
        class UiDef
        {
            /// <summary>
            /// Title replaces the raw name in output when it is non-empty. Template is filled from
            /// quoted TriggerStrings values or from .lni description.
            /// </summary>
            public string Name = "", Title = "", Template = "", Category = "";
            public List<string> Args = new List<string>();
        }

        // 工具目录下没有 TriggerData 时依次尝试的固定数据目录。
        static readonly string[] SOURCE_ROOTS = {
            @"E:\Warcraft III Frozen Throne\KKWE插件 2309\share\mpq",
            @"E:\Warcraft III Frozen Throne\w3x2lni_zhCN_v2.5.2\data\zhCN-1.24.4",
        };

        /// <summary>
        /// The order matches the wtg type codes 0 to 3 that ReadEcaInto switches on. NewUi and
        /// MergeInto both iterate this array.
        /// </summary>
        static readonly string[] TYPES = { "event", "condition", "action", "call" };
        /// <summary>
        /// Maps TriggerData.txt section names to type keys. Lines in any other section are skipped.
        /// </summary>
        static readonly Dictionary<string, string> SECT_TYPE = new Dictionary<string, string>
        {
            {"TriggerEvents","event"},{"TriggerConditions","condition"},
            {"TriggerActions","action"},{"TriggerCalls","call"}
        };
        /// <summary>
        /// Maps TriggerStrings.txt section names to type keys. Lines in any other section are
        /// skipped.
        /// </summary>
        static readonly Dictionary<string, string> STR_SECT = new Dictionary<string, string>
        {
            {"TriggerEventStrings","event"},{"TriggerConditionStrings","condition"},
            {"TriggerActionStrings","action"},{"TriggerCallStrings","call"}
        };
        // 复合动作的子列表标签，下标 = 子列表编号（ChildID）。
        static readonly Dictionary<string, string[]> MULTI = new Dictionary<string, string[]>
        {
            {"YDWERegionMultiple",new string[]{"动作"}},
            {"YDWEEnumUnitsInRangeMultiple",new string[]{"动作"}},
            {"YDWEForLoopLocVarMultiple",new string[]{"动作"}},
            {"YDWETimerStartMultiple",new string[]{"动作","动作"}},
            {"YDWERegisterTriggerMultiple",new string[]{"事件","动作","动作"}},
            {"YDWEExecuteTriggerMultiple",new string[]{"动作"}},
            {"IfThenElseMultiple",new string[]{"条件","动作","否则"}},
            {"ForLoopAMultiple",new string[]{"动作"}},{"ForLoopBMultiple",new string[]{"动作"}},
            {"ForLoopVarMultiple",new string[]{"动作"}},{"ForGroupMultiple",new string[]{"动作"}},
            {"EnumDestructablesInRectAllMultiple",new string[]{"动作"}},
            {"EnumDestructablesInCircleBJMultiple",new string[]{"动作"}},
            {"ForForceMultiple",new string[]{"动作"}},{"EnumItemsInRectBJMultiple",new string[]{"动作"}},
            {"AndMultiple",new string[]{"条件"}},{"OrMultiple",new string[]{"条件"}},
        };

        /// <summary>
        /// Builds one empty table per type key. Ordinal comparers make name lookups case-sensitive.
        /// </summary>
        static Dictionary<string, Dictionary<string, UiDef>> NewUi()
        {
            Dictionary<string, Dictionary<string, UiDef>> ui =
                new Dictionary<string, Dictionary<string, UiDef>>(StringComparer.Ordinal);
            foreach (string t in TYPES) ui[t] = new Dictionary<string, UiDef>(StringComparer.Ordinal);
            return ui;
        }
        /// <summary>
        /// Returns null for an unknown type or name. ReadEcaInto turns that null into an exception.
        /// </summary>
        static UiDef Get(string type, string name)
        {
            Dictionary<string, UiDef> d;
            UiDef v;
            if (UI.TryGetValue(type, out d) && d.TryGetValue(name, out v)) return v;
            return null;
        }
        /// <summary>
        /// Works on whatever table UI points at right now. This is why ReadCompact and ReadLni swap
        /// UI out while they build their own tables.
        /// </summary>
        static UiDef Ensure(string type, string name)
        {
            Dictionary<string, UiDef> d = UI[type];
            UiDef v;
            if (!d.TryGetValue(name, out v)) { v = new UiDef(); v.Name = name; d[name] = v; }
            return v;
        }

        // 数据目录：先找工具目录下的 TriggerData\，固定位置放在后面作回退。
        static List<string> Roots()
        {
            List<string> roots = new List<string>();
            try
            {
                // Resolved against the application's base directory, not the current working
                // directory.
                string appData = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TriggerData");
                if (Directory.Exists(appData)) roots.Add(appData);
            }
            catch { }
            // The fixed roots go after the tool folder, so a file in the tool folder is found
            // first.
            foreach (string r in SOURCE_ROOTS) roots.Add(r);
            return roots;
        }
        /// <summary>
        /// Returns the first file found, or null if none is found. The full name is tried under
        /// every root before the name without its "ui/" prefix. For "ui/config", each root's
        /// ui/config is tried before any root's config. An IO error on one candidate only skips
        /// that candidate.
        /// </summary>
        static string LoadText(string name)
        {
            name = name.Replace('\\', '/');
            List<string> alts = new List<string>();
            alts.Add(name);
            if (name.StartsWith("ui/")) alts.Add(name.Substring(3));
            foreach (string alt in alts)
                foreach (string root in Roots())
                    try
                    {
                        string p = Path.Combine(root, alt.Replace('/', Path.DirectorySeparatorChar));
                        // LoadLog records the path that was actually read.
                        if (File.Exists(p)) { LoadLog.Add(p); return File.ReadAllText(p, Encoding.UTF8); }
                    }
                    catch { }
            return null;
        }
        /// <summary>
        /// LoadTriggerData resets this list, so it only holds the files read by the latest load.
        /// </summary>
        static List<string> LoadLog = new List<string>();
        static bool HasFile(string name) { return LoadText(name) != null; }

        // 引号字符串可能含逗号（格式串 "|cff808080%d-%m-%Y|r" 就是实例），
        // 不能按裸逗号切，否则会错位。
        static List<string> SplitQuoted(string s, char sep)
        {
            // inq flips at each quote, so a separator inside quotes does not split. Quotes stay in
            // the pieces: a,"b,c",d gives a | "b,c" | d. An empty field after a final separator is
            // dropped, so "a,b," gives [a, b]. An empty string gives an empty list.
            List<string> r = new List<string>();
            int start = 0; int inq = 0;
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (inq == 0)
                {
                    if (c == '"') inq = 1;
                    else if (c == sep) { r.Add(s.Substring(start, i - start)); start = i + 1; }
                }
                else if (c == '"') inq = 0;
            }
            if (start <= s.Length - 1) r.Add(s.Substring(start));
            return r;
        }
        static IEnumerable<string> SplitLines(string s)
        {
            // Normalises CRLF and lone CR to LF before splitting.
            return s.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
        }

        // TriggerData.txt 的参数类型 / 分类，TriggerStrings.txt 的标题 / 模板。
        static Dictionary<string, Dictionary<string, UiDef>> ReadCompact(string prefix)
        {
            // Saves the live table so Ensure can fill a fresh one; the live table is restored
            // before returning.
            var saved = UI;
            UI = NewUi();
            string text = LoadText(prefix + "ui/TriggerData.txt");
            if (text != null)
            {
                string section = null;
                foreach (string raw in SplitLines(text))
                {
                    string line = raw.TrimEnd();
                    if (line.Length == 0 || line.StartsWith("//")) continue;
                    // A [Name] line switches the current section. Key lines that come before any
                    // section are skipped.
                    if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                    int eq = line.IndexOf('=');
                    if (eq < 0) continue;
                    string key = line.Substring(0, eq), val = line.Substring(eq + 1);
                    string tp;
                    if (section == null || !SECT_TYPE.TryGetValue(section, out tp)) continue;
                    // Keys without a leading underscore define functions. Keys of the form
                    // _Name_Category only set the category.
                    if (!key.StartsWith("_"))
                    {
                        var parts = SplitQuoted(val, ',');
                        // 参数类型从第 2 列起；calls 从第 4 列起。
                        int argStart = tp == "call" ? 3 : 1;
                        List<string> args = new List<string>();
                        for (int i = argStart; i < parts.Count; i++)
                            if (parts[i] != "nothing") args.Add(parts[i]);
                        Ensure(tp, key).Args = args;
                    }
                    else if (key.EndsWith("_Category"))
                        Ensure(tp, key.Substring(1, key.Length - 1 - "_Category".Length)).Category = val.Trim();
                }
            }
            string tsText = LoadText(prefix + "ui/TriggerStrings.txt");
            if (tsText != null)
            {
                string section = null;
                foreach (string raw in SplitLines(tsText))
                {
                    string line = raw.TrimEnd();
                    if (line.Length == 0 || line.StartsWith("//")) continue;
                    if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                    int eq = line.IndexOf('=');
                    if (eq < 0) continue;
                    string key = line.Substring(0, eq), val = line.Substring(eq + 1);
                    string tp;
                    if (section == null || !STR_SECT.TryGetValue(section, out tp)) continue;
                    // Hint keys are skipped, so they never create definitions.
                    if (key.EndsWith("Hint")) continue;
                    // This can create a definition that exists only in TriggerStrings. Its Args
                    // list then stays empty, and the function is read as taking no arguments.
                    UiDef d = Ensure(tp, key);
                    val = val.Trim();
                    // 带引号的是模板，不带的是标题；同名键只取第一次出现的值。
                    if (val.StartsWith("\"")) { if (d.Template.Length == 0) d.Template = val.Trim('"'); }
                    else if (val.Length > 0 && d.Title.Length == 0) d.Title = val;
                }
            }
            // Returns the newly built table and puts the previous table back into UI.
            var r = UI;
            UI = saved;
            return r;
        }

        // .lni：每个 [名称] 节是一个函数，其下每个 [[...]] 小节是一个参数；type=nothing 表示无参数。
        static Dictionary<string, Dictionary<string, UiDef>> ReadLni(string prefix)
        {
            // Reads event.txt, condition.txt, action.txt and call.txt under the prefix. Any of
            // them may be missing.
            var saved = UI;
            UI = NewUi();
            foreach (string tp in TYPES)
            {
                string text = LoadText(prefix + tp + ".txt"); if (text == null) continue;
                UiDef cur = null; List<string> pendingArgs = new List<string>();
                bool inMulti = false; // 跳过 [[ ... ]] 多行字符串的内部行
                foreach (string raw in SplitLines(text))
                {
                    string line = raw.Trim();
                    // While inside a multi-line [[ ... ]] value, every line is skipped up to and
                    // including the one containing "]]".
                    if (inMulti) { if (line.Contains("]]")) inMulti = false; continue; }
                    if (line.Length == 0 || line.StartsWith("//")) continue;
                    // This check comes before the single-bracket header check, so a [[...]] line
                    // is not taken as a new function.
                    if (line.StartsWith("[["))
                    {
                        // 新参数小节：先占一个空位，随后的 type= 填入类型。
                        if (cur != null) pendingArgs.Add("");
                        continue;
                    }
                    if (line.StartsWith("[") && line.EndsWith("]"))
                    {
                        // Stores the previous function's collected arguments before switching to
                        // the next one.
                        if (cur != null) FinishArgs(cur, pendingArgs);
                        string fn = line.Substring(1, line.Length - 2).Trim();
                        // Section names may be quoted; the quotes are stripped.
                        if (fn.Length >= 2 && fn.StartsWith("\"") && fn.EndsWith("\"")) fn = fn.Substring(1, fn.Length - 2);
                        cur = Ensure(tp, fn);
                        pendingArgs = new List<string>(); continue;
                    }
                    int eq = line.IndexOf('=');
                    if (eq < 0 || cur == null) continue;
                    string key = line.Substring(0, eq).Trim(), v = line.Substring(eq + 1).Trim();
                    if (v.Length >= 2 && v.StartsWith("\"") && v.EndsWith("\"")) v = v.Substring(1, v.Length - 2);
                    // title, description and category overwrite earlier values, so the last
                    // occurrence wins inside .lni files.
                    if (key == "title") cur.Title = v;
                    else if (key == "description") cur.Template = v;
                    else if (key == "category") cur.Category = v;
                    else if (key == "type" && pendingArgs.Count > 0) pendingArgs[pendingArgs.Count - 1] = v;
                    // The key on this line has already been handled with its raw value. Only the
                    // following lines are skipped until "]]".
                    if (v.StartsWith("[[") && !v.Contains("]]")) inMulti = true;
                }
                // Stores the arguments of the last function in the file.
                if (cur != null) FinishArgs(cur, pendingArgs);
            }
            var r = UI; UI = saved; return r;
        }
        /// <summary>
        /// Removes "nothing" types. A placeholder that never received a type= line stays as an
        /// empty string and still counts as an argument.
        /// </summary>
        static void FinishArgs(UiDef cur, List<string> pending)
        {
            List<string> keep = new List<string>();
            foreach (string s in pending) if (s != "nothing") keep.Add(s);
            cur.Args = keep;
        }

        /// <summary>
        /// Whole UiDef objects are replaced, not merged field by field. A .lni entry therefore
        /// discards the title, category and Args that the compact files gave the same name.
        /// </summary>
        static void MergeInto(Dictionary<string, Dictionary<string, UiDef>> dst,
                              Dictionary<string, Dictionary<string, UiDef>> src)
        {
            foreach (string tp in TYPES)
                foreach (KeyValuePair<string, UiDef> kv in src[tp])
                    dst[tp][kv.Key] = kv.Value; // 同名时后读入的覆盖先前的
        }

        /// <summary>
        /// The live definition table used by Get during binary parsing.
        /// </summary>
        static Dictionary<string, Dictionary<string, UiDef>> UI = NewUi();

        // 加载触发器数据：先读 TriggerData.txt / TriggerStrings.txt，再合并 .lni。
        // config 文件逐行列出 ui/ 下要合并的子目录；没有时只读 ui/ 本身。
        public static string LoadTriggerData()
        {
            // Build order: compact files first, then .lni prefixes in config order. Each later
            // source replaces earlier definitions of the same name.
            LoadLog = new List<string>();
            UI = ReadCompact("ui/");
            // ui/config is preferred; config at a root's top level is only read if ui/config is
            // not found.
            string config = LoadText("ui/config") ?? LoadText("config");
            List<string> prefixes = new List<string>();
            if (config != null)
            {
                foreach (string line in SplitLines(config))
                {
                    string dir = line.Trim();
                    // A config line "  ydwe  " becomes the prefix "ui/ydwe/". Blank lines are
                    // skipped.
                    if (dir.Length > 0) prefixes.Add("ui/" + dir + "/");
                }
            }
            // With no config file, or one with only blank lines, the .lni files are read from ui/
            // itself.
            if (prefixes.Count == 0) prefixes.Add("ui/");
            foreach (string p in prefixes)
                MergeInto(UI, ReadLni(p));
            // Success is judged only by the action table being non-empty. Null means success;
            // otherwise the message is returned.
            if (UI["action"].Count == 0) return "TriggerData 未找到（工具目录下应有 TriggerData\\ 文件夹）";
            return null;
        }

        // ------- 二进制结构 -------
        class Reader
        {
            public byte[] B = new byte[0];
            public int I;
            /// <summary>
            /// Assembles a little-endian int: bytes 07 00 00 00 give 7. It throws instead of
            /// reading past the end.
            /// </summary>
            public int I32() { if (I + 4 > B.Length) throw new Exception("读取越界 @" + I); int v = B[I] | (B[I + 1] << 8) | (B[I + 2] << 16) | (B[I + 3] << 24); I += 4; return v; }
            /// <summary>
            /// Reads a NUL-terminated UTF-8 string and moves the cursor past the terminator. It
            /// throws if no NUL is left.
            /// </summary>
            public string Z()
            {
                int j = I; while (j < B.Length && B[j] != 0) j++;
                if (j >= B.Length) throw new Exception("字符串未终止 @" + I);
                string s = Encoding.UTF8.GetString(B, I, j - I); I = j + 1; return s;
            }
            /// <summary>
            /// Reads four raw ASCII bytes with no terminator; Load uses it for the magic.
            /// </summary>
            public string C4()
            {
                if (I + 4 > B.Length) throw new Exception("读取越界 @" + I);
                string s = Encoding.ASCII.GetString(B, I, 4); I += 4; return s;
            }
        }
        /// <summary>
        /// The shared cursor used by ReadArg, ReadEca and ReadEcas. Load replaces it at the start
        /// of each file.
        /// </summary>
        static Reader r = new Reader();

        // 单个参数：i32 类型 str 值 [i32 是否函数调用 → ECA] [i32 是否数组 → 下标参数]
        static object ReadArg()
        {
            // When the array flag is set, the index is read recursively as another argument.
            // Otherwise a nested call, if present, is returned instead of the plain value.
            int k = r.I32();
            string v = r.Z();
            object nested = null;
            // A nested call inside an argument has no child ID field.
            if (r.I32() == 1) nested = ReadEca(false, true);
            if (r.I32() == 1)
            {
                WtgArrayArg aa = new WtgArrayArg(); aa.Value = v; aa.Index = ReadArg(); return aa;
            }
            if (nested != null) return nested;
            WtgArg a = new WtgArg(); a.Kind = k; a.Value = v; return a;
        }

        /// <summary>
        /// The caller has already read the header fields. This method reads exactly d.Args.Count
        /// arguments and then the child count. An unknown name throws, because the stream position
        /// could not be trusted after it.
        /// </summary>
        static WtgEca ReadEcaInto(int type, int childId, string name, int enable)
        {
            string typeKey;
            // Unknown type codes are treated as actions.
            switch (type) { case 0: typeKey = "event"; break; case 1: typeKey = "condition"; break; case 2: typeKey = "action"; break; case 3: typeKey = "call"; break; default: typeKey = "action"; break; }
            UiDef d = Get(typeKey, name);
            if (d == null) throw new Exception("未定义的触发器动作: type=" + typeKey + " name=" + name);
            WtgEca e = new WtgEca();
            e.TypeKey = typeKey; e.Name = name; e.Title = d.Title.Length > 0 ? d.Title : name; e.Enable = enable;
            // The loop variable is unused; only the number of definition arguments matters.
            foreach (string _ in d.Args) e.Args.Add(ReadArg());
            // 行数 = 自身 1 行 + 所有子节点的行数。
            int count = 1;
            // For example, an action with two leaf children gets Count 1 + 1 + 1 = 3.
            int n = r.I32();
            if (n > 0)
            {
                string[] multi;
                // multi stays null for names not in MULTI. Their child lists then fall back to the
                // label "列表".
                MULTI.TryGetValue(name, out multi);
                e.Children = ReadEcas(n, true, multi);
                foreach (WtgEcaList l in e.Children) foreach (WtgEca c in l.Items) count += c.Count;
            }
            e.Count = count;
            return e;
        }

        /// <summary>
        /// Reads a single ECA header. The child ID is present only for children of a composite.
        /// </summary>
        static WtgEca ReadEca(bool isChild, bool isArg)
        {
            int type = r.I32(); int childId = isChild ? r.I32() : 0; string name = r.Z(); int enable = r.I32();
            return ReadEcaInto(type, childId, name, enable);
        }

        // 按事件/条件/动作 + 子列表分组成人可读的树形结构。
        static List<WtgEcaList> ReadEcas(int count, bool isChild, string[] multi)
        {
            // A negative count or one above 300000 is treated as corrupt data and throws.
            if (count < 0 || count > 300000) throw new Exception("子动作数量异常: " + count);
            List<WtgEcaList> lists = new List<WtgEcaList>();
            Dictionary<int, WtgEcaList> byKey = new Dictionary<int, WtgEcaList>();
            int maxKey = -1;
            for (int i = 0; i < count; i++)
            {
                int type = r.I32(); int childId = isChild ? r.I32() : 0; string name = r.Z(); int enable = r.I32();
                WtgEca e = ReadEcaInto(type, childId, name, enable);
                // Children are grouped by child ID and roots by type code. For example,
                // IfThenElseMultiple children with IDs 0, 1 and 2 become the lists 条件, 动作 and 否则.
                int key = isChild ? childId : type;
                WtgEcaList L;
                if (!byKey.TryGetValue(key, out L))
                {
                    L = new WtgEcaList();
                    if (isChild) { if (multi != null && key < multi.Length) L.Label = multi[key]; else L.Label = "列表"; }
                    else L.Label = TypeLabel(type);
                    // Lists are kept in the order their key first appears.
                    byKey[key] = L; lists.Add(L);
                }
                L.Items.Add(e);
                if (key > maxKey) maxKey = key;
            }
            // 补上中间缺失的空列表，保证多列表时每个编号都有对应的列表。
            for (int k = 0; k < maxKey; k++)
                if (!byKey.ContainsKey(k))
                {
                    // Gap lists are appended at the end, so with keys 0 and 2 the order is 0, 2,
                    // 1. Only numbers below the highest key are filled.
                    WtgEcaList L = new WtgEcaList();
                    if (multi != null && k < multi.Length) L.Label = multi[k]; else L.Label = "列表";
                    byKey[k] = L; lists.Add(L);
                }
            return lists;
        }

        // ------- 人话化 -------

        // 参数渲染成单行文本；参数是函数调用时用括号递归。
        static string ArgStr(object a)
        {
            // A nested call renders as its title, with its arguments in parentheses when it has
            // any.
            WtgEca e = a as WtgEca;
            if (e != null)
            {
                return e.Args.Count == 0 ? e.Title : e.Title + " (" + string.Join(", ", ArgsToArray(e.Args)) + ")";
            }
            WtgArrayArg aa = a as WtgArrayArg;
            // An array argument renders as value[index]; a null index gives empty brackets.
            if (aa != null) return aa.Value + "[" + (aa.Index == null ? "" : ArgStr(aa.Index)) + "]";
            WtgArg g = (WtgArg)a;
            // Arguments of kind -1 get the "!!" prefix.
            if (g.Kind == -1) return "!!" + g.Value;
            return g.Value;
        }
        static string[] ArgsToArray(List<object> args)
        {
            string[] o = new string[args.Count];
            for (int i = 0; i < args.Count; i++) o[i] = ArgStr(args[i]);
            return o;
        }

        /// <summary>
        /// A disabled "Wait" with argument 2.00 renders as "[禁用] Wait (2.00)".
        /// </summary>
        public static string EcaText(WtgEca e)
        {
            StringBuilder sb = new StringBuilder();
            if (e.Enable == 0) sb.Append("[禁用] ");
            sb.Append(e.Title);
            if (e.Args.Count > 0)
            {
                sb.Append(" (");
                for (int i = 0; i < e.Args.Count; i++) { if (i > 0) sb.Append(", "); sb.Append(ArgStr(e.Args[i])); }
                sb.Append(')');
            }
            return sb.ToString();
        }

        // 逐行输出动作树，同时从参数里收集它引用的触发器变量名。
        static void Flat(StringBuilder sb, WtgEca e, int depth, WtgTrigger t)
        {
            // Each depth level indents by four spaces before the "- " bullet.
            sb.Append(new string(' ', depth * 4)).Append("- ").Append(EcaText(e)).Append('\n');
            foreach (object a in e.Args)
            {
                WtgArg g = a as WtgArg; if (g != null) ScanCallees(g.Value, t);
                WtgEca ae = a as WtgEca; if (ae != null) CollectCallee(ae, t);
            }
            // Child lists are flattened in list order under one deeper indent, with their labels
            // left out.
            foreach (WtgEcaList l in e.Children) foreach (WtgEca c in l.Items) Flat(sb, c, depth + 1, t);
        }
        /// <summary>
        /// Same scan as Flat, but it writes no text. It is used for calls nested in arguments.
        /// </summary>
        static void CollectCallee(WtgEca e, WtgTrigger t)
        {
            foreach (object a in e.Args)
            {
                WtgArg g = a as WtgArg; if (g != null) ScanCallees(g.Value, t);
                WtgEca ae = a as WtgEca; if (ae != null) CollectCallee(ae, t);
            }
            foreach (WtgEcaList l in e.Children) foreach (WtgEca c in l.Items) CollectCallee(c, t);
        }
        /// <summary>
        /// Collects every gg_trg_ name in a string, with no duplicates. "call X(gg_trg_Init_2)"
        /// yields gg_trg_Init_2. A bare "gg_trg_" with no name characters after it is skipped, and
        /// scanning resumes after each match.
        /// </summary>
        static void ScanCallees(string v, WtgTrigger t)
        {
            int i = 0;
            while (true)
            {
                int j = v.IndexOf("gg_trg_", i, StringComparison.Ordinal);
                if (j < 0) break;
                int k = j + 7;
                while (k < v.Length && (char.IsLetterOrDigit(v[k]) || v[k] == '_')) k++;
                if (k > j + 7)
                {
                    string name = v.Substring(j, k - j);
                    if (!t.Callees.Contains(name)) t.Callees.Add(name);
                }
                i = k;
            }
        }

        // ------- 调用点提取 -------

        // 调用点由 YDWEExecuteTriggerMultiple 表示：参数里含被调用的触发器变量和条件选项，
        // 子列表里的 YDWESetAnyTypeLocalVariable 是传给被调用触发器的局部变量。
        const string FN_RUN = "YDWEExecuteTriggerMultiple";
        const string FN_SETLOCAL = "YDWESetAnyTypeLocalVariable";
        const string FN_SETARRAY = "YDWESetAnyTypeLocalArray";
        const string FN_GETLOCAL = "YDWEGetAnyTypeLocalVariable";
        const string FN_IF = "IfThenElseMultiple";
        const string FN_OR = "OrMultiple";
        const string FN_AND = "AndMultiple";

        /// <summary>
        /// Only root lists labelled 动作 are walked. Each such list starts with empty state and no
        /// gates.
        /// </summary>
        static void ExtractCalls(WtgTrigger t)
        {
            foreach (WtgEcaList L in t.Roots)
            {
                if (L.Label != "动作") continue;
                Dictionary<string, string> state = new Dictionary<string, string>(StringComparer.Ordinal);
                foreach (WtgEca e in L.Items)
                    WalkCall(e, t, new List<WtgGate>(), state, 0);
            }
        }
        static void WalkCall(WtgEca e, WtgTrigger t, List<WtgGate> gates,
                             Dictionary<string, string> state, int depth)
        {
            // Nesting deeper than 60 levels is silently not walked.
            if (depth > 60) return;
            // 给局部变量赋值：记进当前列表的赋值状态（if 分支、其余复合节点与顶层动作列表都一样）
            if (e.Name == FN_SETLOCAL && e.Args.Count >= 3)
            {
                // State values: "=text" means a literal, "@name" means a copy of another local,
                // and "?" means unknown.
                string name = ArgStr(e.Args[1]).Trim();
                object val = e.Args[2];
                WtgEca ve = val as WtgEca;
                if (ve == null) state[name] = "=" + ArgStr(val);
                else if (ve.Name == FN_GETLOCAL && ve.Args.Count > 0)
                    state[name] = "@" + ArgStr(ve.Args[0]).Trim();
                else state[name] = "?";
            }
            // An array-element assignment only marks the name as unknown.
            if (e.Name == FN_SETARRAY && e.Args.Count >= 3)
                state[ArgStr(e.Args[1]).Trim()] = "?";
            if (e.Name == FN_RUN)
            {
                WtgCallSite site = new WtgCallSite();
                // 条件选项：notcondition / 无视条件 优先于 hascondition / 检查条件。
                foreach (object a in e.Args)
                {
                    WtgArg ag = a as WtgArg;
                    if (ag == null) continue;
                    // The first argument that mentions a flag decides it. Within that argument,
                    // ignoring conditions wins over checking them.
                    if (site.Flag.Length == 0)
                    {
                        bool ign = ag.Value.IndexOf("notcondition", StringComparison.Ordinal) >= 0
                                || ag.Value.IndexOf("无视条件", StringComparison.Ordinal) >= 0;
                        bool chk = ag.Value.IndexOf("hascondition", StringComparison.Ordinal) >= 0
                                || ag.Value.IndexOf("检查条件", StringComparison.Ordinal) >= 0;
                        if (ign) site.Flag = "无视条件";
                        else if (chk) site.Flag = "检查条件";
                    }
                    // 调用目标取第一个引用了触发器变量的参数。
                    if (site.CalleeVar.Length == 0 && ag.Value.IndexOf("gg_trg_", StringComparison.Ordinal) >= 0)
                        site.CalleeVar = FirstVar(ag.Value);
                }
                // 传参段：YDWESetAnyTypeLocalVariable(类型, 变量名, 值)
                foreach (WtgEcaList L in e.Children)
                    foreach (WtgEca c in L.Items)
                    {
                        // Only local-variable assignments in the children count as passed
                        // parameters.
                        if (c.Name != FN_SETLOCAL || c.Args.Count < 3) continue;
                        WtgParamPass p = new WtgParamPass();
                        p.Name = ArgStr(c.Args[1]).Trim();
                        object val = c.Args[2];
                        WtgEca ve = val as WtgEca;
                        if (ve != null)
                        {
                            // Kind 1 means the value copies another local, named in Text. Kind 2
                            // means the value is any other call, and kind 0 means a plain value.
                            if (ve.Name == FN_GETLOCAL && ve.Args.Count > 0) { p.Kind = 1; p.Text = ArgStr(ve.Args[0]).Trim(); }
                            else { p.Kind = 2; p.Text = ArgStr(val); }
                        }
                        else { p.Kind = 0; p.Text = ArgStr(val); }
                        // Assignments that render to an empty name are not recorded.
                        if (p.Name.Length > 0) site.Params.Add(p);
                    }
                // 门上的变量若在调用前已被赋了确定的字面量，门的判断不再适用，不计入。
                foreach (WtgGate g in gates)
                {
                    string sv;
                    // A gate is kept when its variable is unassigned or holds "@" or "?". For
                    // example, after state["x"]="=3", a gate on x is dropped.
                    if (!state.TryGetValue(g.Param, out sv) || !sv.StartsWith("=", StringComparison.Ordinal))
                        site.Gates.Add(g);
                }
                // A call site is recorded only when a target gg_trg_ variable was found.
                if (site.CalleeVar.Length > 0) t.CallSites.Add(site);
            }
            // 参数里嵌套的函数调用。
            foreach (object a in e.Args)
            {
                WtgEca ne = a as WtgEca;
                if (ne == null) continue;
                // Calls nested in arguments get no gates and a copy of the state, so their
                // assignments do not leak back.
                WalkCall(ne, t, new List<WtgGate>(), new Dictionary<string, string>(state), depth + 1);
            }
            if (e.Name == FN_IF)
            {
                // 先把条件里的"局部变量 == 常量"提成这棵分支树的门
                List<WtgGate> inner = new List<WtgGate>(gates);
                foreach (WtgEcaList L in e.Children)
                    if (L.Label == "条件") CollectGates(L.Items, inner);
                foreach (WtgEcaList L in e.Children)
                {
                    if (L.Label == "条件") continue;
                    // The else branch uses the outer gates, because the if-conditions do not hold
                    // there.
                    bool isElse = L.Label == "否则";
                    // 分支里给局部变量赋新值只影响当前分支
                    Dictionary<string, string> branch = new Dictionary<string, string>(state);
                    foreach (WtgEca c in L.Items)
                        WalkCall(c, t, isElse ? gates : inner, branch, depth + 1);
                }
                // Returns here so the if-children are not walked a second time by the generic loop
                // below.
                return;
            }
            // 其余复合节点（循环/区域遍历等）体内可能含调用点，按各自列表分开跟踪赋值。
            foreach (WtgEcaList L in e.Children)
            {
                // Each child list gets its own copy of the state, so assignments in one list are
                // not seen by another.
                Dictionary<string, string> sub = new Dictionary<string, string>(state);
                foreach (WtgEca c in L.Items)
                    WalkCall(c, t, gates, sub, depth + 1);
            }
        }
        /// <summary>
        /// Returns "" when there is no gg_trg_ in the string. Otherwise it returns the first name
        /// using the same character rule as ScanCallees.
        /// </summary>
        static string FirstVar(string v)
        {
            int j = v.IndexOf("gg_trg_", StringComparison.Ordinal);
            if (j < 0) return "";
            int k = j + 7;
            while (k < v.Length && (char.IsLetterOrDigit(v[k]) || v[k] == '_')) k++;
            return v.Substring(j, k - j);
        }
        // 从条件列表里提取"局部变量 == 常量"形式的门。
        static void CollectGates(List<WtgEca> conds, List<WtgGate> outGates)
        {
            // byName[variable][group] holds the set of literals compared against that variable
            // within one top-level condition.
            Dictionary<string, Dictionary<int, HashSet<string>>> byName =
                new Dictionary<string, Dictionary<int, HashSet<string>>>(StringComparer.Ordinal);
            int gid = 0;
            foreach (WtgEca c in conds)
            {
                // Disabled conditions are skipped and do not use up a group number.
                if (c.Enable == 0) continue;
                CollectCondGroup(c, gid, byName);
                gid++;
            }
            // 只有出现在唯一一个条件组里的变量才成门，取值最多 8 个。
            foreach (KeyValuePair<string, Dictionary<int, HashSet<string>>> kv in byName)
            {
                if (kv.Value.Count != 1) continue;
                foreach (KeyValuePair<int, HashSet<string>> g in kv.Value)
                    if (g.Value.Count > 0 && g.Value.Count <= 8)
                    {
                        // OrMultiple(x == 1, x == 2) gives a gate on x allowing {1, 2}. Nine
                        // distinct values, or x appearing in two top-level conditions, give no
                        // gate.
                        WtgGate gate = new WtgGate(); gate.Param = kv.Key;
                        foreach (string v in g.Value) gate.Allowed.Add(v);
                        outGates.Add(gate);
                    }
            }
        }
        // 遍历 AndMultiple / OrMultiple 嵌套里的每个 == 断言，收进
        // byName[变量][条件组ID] = 字面量集合。顶层每个条件独立成一组。
        static void CollectCondGroup(WtgEca c, int gid,
                                     Dictionary<string, Dictionary<int, HashSet<string>>> byName)
        {
            // And and Or are treated alike: every comparison inside joins the same group.
            if (c.Name == FN_OR || c.Name == FN_AND)
            {
                foreach (WtgEcaList L in c.Children)
                {
                    if (L.Label != "条件") continue;
                    foreach (WtgEca sub in L.Items)
                        CollectCondGroup(sub, gid, byName);
                }
                return;
            }
            string param, lit;
            if (!TrySimpleGate(c, out param, out lit)) return;
            if (param == null || lit == null) return;
            Dictionary<int, HashSet<string>> d;
            if (!byName.TryGetValue(param, out d)) { d = new Dictionary<int, HashSet<string>>(); byName[param] = d; }
            HashSet<string> set;
            if (!d.TryGetValue(gid, out set)) { set = new HashSet<string>(StringComparer.Ordinal); d[gid] = set; }
            set.Add(lit);
        }
        // "局部变量 == 字面量" 的简单形：比较类型限字符串 / 技能 / 整数 / 单位类型 / 布尔，
        // 一侧是局部变量读取，另一侧是不超过 24 字符的字面量，运算符为等于。
        static bool TrySimpleGate(WtgEca c, out string param, out string lit)
        {
            param = null; lit = null;
            // The comparison type is recognised only by substrings of the title.
            string t = c.Title;
            if (t.IndexOf("字符串", StringComparison.Ordinal) < 0
             && t.IndexOf("技能", StringComparison.Ordinal) < 0
             && t.IndexOf("整数", StringComparison.Ordinal) < 0
             && t.IndexOf("单位类型", StringComparison.Ordinal) < 0
             && t.IndexOf("布尔", StringComparison.Ordinal) < 0)
                return false;
            string op = "";
            foreach (object a in c.Args)
            {
                WtgEca ne = a as WtgEca;
                if (ne == null)
                {
                    WtgArg g = a as WtgArg;
                    if (g == null) continue;
                    // The operator is any plain argument starting with "Operator"; the last such
                    // argument wins.
                    if (g.Value.StartsWith("Operator", StringComparison.Ordinal)) op = g.Value;
                    else if (lit == null && g.Value.Length > 0 && g.Value.Length <= 24) lit = g.Value;
                    continue;
                }
                // The first read of a local variable among the arguments names the parameter.
                if (param == null && ne.Name == FN_GETLOCAL && ne.Args.Count > 0)
                    param = ArgStr(ne.Args[0]).Trim();
            }
            if (param == null || param.Length == 0 || lit == null || lit.Length == 0) return false;
            // Only operators containing "Equal" but not "NotEqual" pass.
            if (op.IndexOf("Equal", StringComparison.Ordinal) < 0) return false;
            if (op.IndexOf("NotEqual", StringComparison.Ordinal) >= 0) return false;
            return true;
        }
        // 内部类型码 -> 用户看到的列表标签
        static string TypeLabel(int type)
        {
            // Type 3 (call) and any other code are labelled 动作.
            switch (type) { case 0: return "事件"; case 1: return "条件"; default: return "动作"; }
        }

        /// <summary>
        /// Always returns a WtgFile. Ok is set only when parsing reaches the end; otherwise Error
        /// holds the message, including messages from exceptions.
        /// </summary>
        public static WtgFile Load(string wtgPath)
        {
            WtgFile f = new WtgFile(); f.Path = wtgPath;
            try
            {
                // Trigger data is reloaded on each Load.
                string err = LoadTriggerData();
                if (err != null) { f.Error = err; return f; }
                byte[] b = File.ReadAllBytes(wtgPath);
                r = new Reader(); r.B = b; r.I = 0;
                string magic = r.C4(); int version = r.I32();
                // Only magic "WTG!" with version 7 is accepted.
                if (magic != "WTG!" || version != 7) { f.Error = "不是有效的触发器文件（magic=" + magic + " version=" + version + "）"; return f; }

                int nCat = r.I32();
                for (int i = 0; i < nCat; i++)
                {
                    // Each category has an ID, a name and a third integer that is read and
                    // discarded.
                    WtgCategory c = new WtgCategory(); c.Id = r.I32(); c.Name = r.Z(); r.I32();
                    f.Categories.Add(c);
                }
                // A repeated category ID keeps the last name.
                Dictionary<int, string> catByID = new Dictionary<int, string>();
                foreach (WtgCategory c in f.Categories) catByID[c.Id] = c.Name;

                // 变量定义区段
                if (r.I32() != 2) { f.Error = "变量区格式异常"; return f; }
                int nVar = r.I32();
                // Variable records are skipped over; only their count is kept.
                for (int i = 0; i < nVar; i++) { r.Z(); r.Z(); r.I32(); r.I32(); r.I32(); r.I32(); r.Z(); }
                f.VarCount = nVar;

                int nTrg = r.I32();
                for (int ti = 0; ti < nTrg; ti++)
                {
                    WtgTrigger t = new WtgTrigger();
                    // Index is 1-based, in file order.
                    t.Index = ti + 1;
                    t.Name = r.Z(); t.Des = r.Z(); t.Type = r.I32(); t.Enable = r.I32(); t.Wct = r.I32(); t.Close = r.I32(); t.Run = r.I32();
                    t.CategoryId = r.I32();
                    string ck;
                    // A trigger whose category ID is unknown gets "?" followed by the ID.
                    if (!catByID.TryGetValue(t.CategoryId, out ck)) ck = "?" + t.CategoryId;
                    t.Category = ck;

                    int root = r.I32();
                    // Root items are grouped by type code into 事件, 条件 and 动作 lists.
                    if (root > 0) t.Roots = ReadEcas(root, false, new string[]{"事件","条件","动作"});
                    // 累计所有根节点的行数
                    foreach (WtgEcaList l in t.Roots) foreach (WtgEca e in l.Items) t.EcaCount += e.Count;

                    StringBuilder sb = new StringBuilder();
                    foreach (WtgEcaList L in t.Roots)
                    {
                        // Empty lists get no label line.
                        if (L.Items.Count == 0) continue;
                        sb.Append(L.Label).Append(":\n");
                        foreach (WtgEca e in L.Items) Flat(sb, e, 1, t);
                    }
                    // Blank lines are dropped and trailing spaces trimmed.
                    foreach (string ln in sb.ToString().Split('\n'))
                        if (ln.Trim().Length > 0) t.Lines.Add(ln.TrimEnd());

                    // 事件摘要 = 所有"事件"根节点标题
                    StringBuilder ev = new StringBuilder();
                    foreach (WtgEcaList L in t.Roots)
                    {
                        if (L.Label != "事件") continue;
                        // Event titles are joined with " ; ".
                        foreach (WtgEca e in L.Items) { if (ev.Length > 0) ev.Append(" ; "); ev.Append(e.Title); }
                    }
                    t.EventSummary = ev.ToString();
                    t.SearchKey = t.Category + " " + t.Name + " " + t.Des + " " + string.Join("\n", t.Lines.ToArray());
                    // Runs after Flat, so Callees is already filled from argument text when call
                    // sites are extracted.
                    ExtractCalls(t);
                    f.Triggers.Add(t);
                }

                // Each trigger adds at most 1 per callee, since Callees holds no duplicates. Two
                // triggers referencing gg_trg_A give CalledBy["gg_trg_A"] = 2.
                foreach (WtgTrigger t in f.Triggers)
                    foreach (string cc in t.Callees)
                    {
                        int v; f.CalledBy.TryGetValue(cc, out v);
                        f.CalledBy[cc] = v + 1;
                    }
                f.Ok = true;
            }
            catch (Exception ex) { f.Error = ex.Message; }
            return f;
        }

        // 从 .j 所在目录起向上最多 4 层，在各目录及其 map 子目录里找 war3map.wtg
        public static string FindWtg(string jPath)
        {
            try
            {
                // For C:\a\b\x.j the search starts in C:\a\b.
                string d = Path.GetDirectoryName(Path.GetFullPath(jPath));
                // Checks up to four directories: the start and three ancestors, stopping early at
                // the root.
                for (int i = 0; i < 4 && d != null; i++, d = Path.GetDirectoryName(d))
                {
                    string cand = Path.Combine(d, "war3map.wtg");
                    if (File.Exists(cand)) return cand;
                    cand = Path.Combine(d, "map", "war3map.wtg");
                    if (File.Exists(cand)) return cand;
                }
            }
            catch { }
            // Null when no candidate exists or the path could not be resolved.
            return null;
        }
    }
}
