/*
 * Loads a map string table into a dictionary keyed by number and replaces TRIGSTR references with
 * their text. Load scans the file line by line: a STRING header sets the pending id, a "{" opens a
 * body, and lines are collected until a lone "}".
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace War3MapCheck
{
    /// <summary>
    /// war3map.wts 字符串表：物编里的名字常写成 TRIGSTR_012，真正的文字在 wts 的「STRING 12 { … }」里。
    /// 格式：STRING 编号 / { / 若干行正文 / }；以 // 开头的行是注释。
    /// </summary>
    internal static class WtsTable
    {
        static readonly Regex RX_HEAD = new Regex(@"^STRING\s+(\d+)", RegexOptions.Compiled);
        static readonly Regex RX_REF = new Regex(@"^TRIGSTR_(\d+)$", RegexOptions.Compiled);

        // 文件不存在或读不了 → 空表（调用方照原样显示 TRIGSTR_…）
        public static Dictionary<int, string> Load(string path)
        {
            Dictionary<int, string> d = new Dictionary<int, string>();
            if (!File.Exists(path)) return d;
            string text;
            try { text = File.ReadAllText(path, Encoding.UTF8); }
            catch { return d; }
            int id = -1;
            bool inBody = false;
            List<string> body = new List<string>();
            // CRLF and lone CR are turned into \n first, so splitting on \n yields each line
            // exactly once.
            foreach (string line in text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n'))
            {
                if (inBody)
                {
                    // Body lines are kept untrimmed. A repeated id overwrites the earlier entry,
                    // and a body with no closing brace before end of file is dropped.
                    if (line.Trim() == "}") { d[id] = string.Join("\n", body.ToArray()); inBody = false; id = -1; }
                    else body.Add(line);
                    continue;
                }
                string t = line.Trim();
                if (t.StartsWith("//")) continue;
                Match m = RX_HEAD.Match(t);
                if (m.Success) { int.TryParse(m.Groups[1].Value, out id); continue; }
                // A "{" opens a body only after a header, because id returns to -1 after each
                // close.
                if (t == "{" && id >= 0) { inBody = true; body.Clear(); }
            }
            return d;
        }

        // TRIGSTR_012 → 编号 12 的正文；不是 TRIGSTR 或表里没有 → 原样返回
        public static string Resolve(Dictionary<int, string> wts, string s)
        {
            if (s == null || wts == null) return s;
            // "TRIGSTR_012" parses as 12. Input is trimmed only for matching, so misses return
            // untrimmed.
            Match m = RX_REF.Match(s.Trim());
            if (!m.Success) return s;
            int id; string v;
            if (int.TryParse(m.Groups[1].Value, out id) && wts.TryGetValue(id, out v)) return v;
            return s;
        }
    }
}
