/*
 * Splits the script's lines into trigger sections, each starting at a "// Trigger:" header
 * comment, and pairs each section with an editor trigger. Build makes one pass over the lines to
 * set each section's name, line range, first CreateTrigger variable and the functions declared in
 * it. It then matches each section by exact name, or failing that by the variable name the editor
 * derives from the trigger name. Each editor trigger is claimed by at most one section, in script
 * order. OfVar, OfFunc and OfLine scan the sections in order and return the first one that fits.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace War3MapCheck
{
    /// <summary>
    /// J 侧与编辑器侧的桥：把 war3map.j 里 World Editor 生成的「// Trigger: 名字」块
    /// 与 war3map.wtg 里的同名触发器对上，供语义规则从结论（函数/行号/触发器变量）找回编辑器触发器。
    /// 块从头注释行开始，到下一个头注释、//**** 横幅行或文件尾之前结束。
    /// </summary>
    internal class TriggerBridge
    {
        internal class Section
        {
            public string Name = "";
            public string Var = "";
            public int Start;                       // 头注释所在行（1 起）
            /// <summary>
            /// Inclusive. It is the line just before the next header or banner, or the last line of
            /// the script.
            /// </summary>
            public int End;                         // 块最后一行（1 起）
            public List<string> Funcs = new List<string>();
            public WtgTrigger Wtg;
        }

        static readonly Regex RX_HEAD = new Regex(@"^\s*//\s*Trigger:\s*(.+?)\s*$", RegexOptions.Compiled);
        static readonly Regex RX_BANNER = new Regex(@"^\s*//\*{4}", RegexOptions.Compiled);
        static readonly Regex RX_VAR = new Regex(@"set\s+(gg_trg_[A-Za-z0-9_]+)\s*=\s*CreateTrigger\s*\(", RegexOptions.Compiled);

        public List<Section> Sections = new List<Section>();
        public int Matched;
        public int WtgTotal;
        /// <summary>
        /// Only holds matched editor triggers. The reporter uses it to find the section for an
        /// editor trigger.
        /// </summary>
        public Dictionary<WtgTrigger, Section> ByWtg = new Dictionary<WtgTrigger, Section>();
        /// <summary>
        /// Each section is keyed by its header name and by Parser.Key of its variable. When a key
        /// is shared, the first section wins.
        /// </summary>
        public Dictionary<string, Section> ByName = new Dictionary<string, Section>(StringComparer.Ordinal);

        public static TriggerBridge Build(string[] lines, WtgFile wtg)
        {
            TriggerBridge br = new TriggerBridge();
            Section cur = null;
            for (int i = 0; i < lines.Length; i++)
            {
                string t = lines[i];
                Match h = RX_HEAD.Match(t);
                // A banner closes the current section but opens no new one. Lines after it belong
                // to no section until the next header.
                if (h.Success || RX_BANNER.IsMatch(t))
                {
                    // The header being read is at index i, which is line i+1, so the section that
                    // ends here finishes at line i.
                    if (cur != null) { cur.End = i; cur = null; }
                    if (h.Success)
                    {
                        cur = new Section();
                        cur.Name = h.Groups[1].Value;
                        cur.Start = i + 1;
                        br.Sections.Add(cur);
                    }
                    continue;
                }
                if (cur == null) continue;
                Match fs = RX.FuncStart.Match(t);
                if (fs.Success) cur.Funcs.Add(fs.Groups[1].Value);
                Match v = RX_VAR.Match(t);
                // Keeps only the first trigger variable assigned inside the section.
                if (v.Success && cur.Var.Length == 0) cur.Var = v.Groups[1].Value;
            }
            if (cur != null) cur.End = lines.Length;

            // If the editor data is missing or did not read correctly, nothing is matched and
            // WtgTotal is 0.
            List<WtgTrigger> trigs = (wtg != null && wtg.Ok) ? wtg.Triggers : new List<WtgTrigger>();
            br.WtgTotal = trigs.Count;
            foreach (Section s in br.Sections)
            {
                WtgTrigger hit = null;
                foreach (WtgTrigger t in trigs)
                    if (t.Name == s.Name && !br.ByWtg.ContainsKey(t)) { hit = t; break; }
                if (hit == null && s.Var.Length > 0)
                    foreach (WtgTrigger t in trigs)
                        if (VarOf(t.Name) == s.Var && !br.ByWtg.ContainsKey(t)) { hit = t; break; }
                if (hit != null)
                {
                    s.Wtg = hit;
                    br.ByWtg[hit] = s;
                    br.Matched++;
                }
                if (!br.ByName.ContainsKey(s.Name)) br.ByName[s.Name] = s;
                if (s.Var.Length > 0 && !br.ByName.ContainsKey(Parser.Key(s.Var))) br.ByName[Parser.Key(s.Var)] = s;
            }
            return br;
        }

        // 编辑器给触发器起的全局变量名：gg_trg_ + 名字（非字母数字一律换成 _）
        static string VarOf(string name)
        {
            // For example, "Init Map" becomes gg_trg_Init_Map. Every character that is not an
            // ASCII letter or digit, including each non-ASCII character, becomes one underscore.
            StringBuilder sb = new StringBuilder("gg_trg_");
            foreach (char c in name)
                sb.Append((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') ? c : '_');
            return sb.ToString();
        }

        public Section OfVar(string var)
        {
            if (string.IsNullOrEmpty(var)) return null;
            foreach (Section s in Sections) if (s.Var == var) return s;
            return null;
        }

        public Section OfFunc(string func)
        {
            if (string.IsNullOrEmpty(func)) return null;
            foreach (Section s in Sections) if (s.Funcs.Contains(func)) return s;
            return null;
        }

        public Section OfLine(int line)
        {
            // Sections do not overlap, so at most one can contain a given line. Lines outside
            // every section return null.
            foreach (Section s in Sections) if (line >= s.Start && line <= s.End) return s;
            return null;
        }
    }
}
