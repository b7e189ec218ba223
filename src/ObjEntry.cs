/*
 * Holds one resolved object-editor entry with scalar fields in F, list fields in A and display
 * labels in Lbl; Get reads F before A, and List splits whatever Get returns on commas.
 */
using System;
using System.Collections.Generic;

namespace War3MapCheck
{
    /// <summary>解开后的一个物编对象：从哪个原表继承来的、本身是什么类型、最终属性都是谁；
    /// 并带上从基础 ID 继承来的名字（魔兽物编只把相对基础 ID 改过的字段写进覆盖文件）。</summary>
    internal class ObjEntry
    {
        public string Id = "", Type = "", Parent = "";
        /// <summary>
        /// Ordinal comparers, so keys are case-sensitive.
        /// </summary>
        public Dictionary<string, string> F = new Dictionary<string, string>(StringComparer.Ordinal);
        public Dictionary<string, string[]> A = new Dictionary<string, string[]>(StringComparer.Ordinal);
        public Dictionary<string, string> Lbl = new Dictionary<string, string>(StringComparer.Ordinal);
        public string Name = "", Suffix = "";
        public bool NameFromBase, SuffixFromBase;     // 该字段继承自基础 ID 的原表（魔兽把显示名只挂在基础 ID 上）

        public string Get(string k)
        {
            string v; if (F.TryGetValue(k, out v)) return v;
            // F wins when both hold the key; an empty A array counts as missing.
            string[] a; if (A.TryGetValue(k, out a) && a.Length > 0) return string.Join(", ", a);
            return "";
        }
        /// <summary>
        /// Falls back to the key itself when no label exists.
        /// </summary>
        public string Label(string k) { string v; return Lbl.TryGetValue(k, out v) ? v : k; }
        public string[] List(string k)
        {
            var l = new List<string>();
            var v = Get(k);
            // Commas inside an F value split too, and blank items are dropped, e.g. "a, ,b" gives
            // "a" and "b".
            if (v.Length > 0) foreach (var s in v.Split(',')) { var t = s.Trim(); if (t.Length > 0) l.Add(t); }
            return l.ToArray();
        }
    }
}
