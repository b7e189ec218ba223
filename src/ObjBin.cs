/*
 * Reads an object-modification file in two passes of the same shape. First comes a table of
 * modified standard objects, then a table of custom objects. Each object has two 4-character ids,
 * a modification count and a list of modifications. Only ids, parent ids and names are kept. Names
 * come from the first string-typed field whose id ends in "nam", and pass through WtsTable.Resolve
 * with the .wts map. Reader throws at any overrun, and the catch in Load stops the parse there.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace War3MapCheck
{
    // 只认这些字符串型 valueType：3 / 10 / 11；5 占 1 字节，其余 0..40 占 4 字节
    internal static class ObjBin
    {
        private static bool IsStrType(int vt)
        {
            return vt == 3 || vt == 10 || vt == 11;
        }

        /// <summary>
        /// Example: a field "unam" with value " Footman " gives "Footman". Any field id shorter
        /// than 3 characters, or not ending in "nam" in any letter case, gives "".
        /// </summary>
        private static string TakeName(string fld, string val)
        {
            if (fld.Length < 3
                || fld.EndsWith("nam", StringComparison.OrdinalIgnoreCase) == false)
            {
                return "";
            }
            return val.Trim();
        }

        // 非字符串型返回 null；字符串型返回 字段名 \x01 取值，给名字用
        private static string Mod(Reader r, bool abLayout)
        {
            string flag = r.CC();
            int vt = r.I32();
            if (abLayout)
            {
                r.I32(); // level
                r.I32(); // data
            }
            string sval = null;
            if (IsStrType(vt))
            {
                sval = r.Str();
            }
            else if (vt == 5)
            {
                r.Skip(1);
            }
            else if (vt < 0 || vt > 40)
            {
                throw new InvalidDataException("valueType " + vt);
            }
            else
            {
                r.Skip(4);
            }
            r.Skip(4); // id 尾
            if (sval != null)
            {
                return flag + "\x01" + sval;
            }
            return null;
        }

        // 返回读到的 profile 数
        public static int Load(string path, string type,
            Dictionary<string, ObjEntry> dst, Dictionary<int, string> wts, bool abLayout)
        {
            if (File.Exists(path) == false)
            {
                return 0;
            }
            byte[] b;
            try { b = File.ReadAllBytes(path); } catch { return 0; }
            var r = new Reader(b);
            int n = 0;
            try
            {
                r.I32();                 // 文件头版本，不校验
                int origCount = r.I32();
                if (origCount < 0 || origCount > 300000)
                {
                    return 0;
                }
                for (int i = 0; i < origCount; i++)
                {
                    // In this table the new id comes before the old id, the reverse of the custom
                    // table below.
                    string newId = r.CC();
                    r.CC();              // oldId
                    int modCount = r.I32();
                    if (modCount < 0 || modCount > 20000) { return n; }
                    string name = "";
                    for (int j = 0; j < modCount; j++)
                    {
                        var field = Mod(r, abLayout);
                        // Only the first name-like string field is kept. Later string fields are
                        // still read so the reader stays aligned.
                        if (field != null && name.Length <= 0)
                        {
                            int sep = field.IndexOf('\x01');
                            if (sep >= 0)
                            {
                                name = TakeName(field.Substring(0, sep), field.Substring(sep + 1));
                            }
                        }
                    }
                    // An id with a byte outside printable ASCII comes back from CC with '?' and is
                    // counted nowhere. The custom table below applies no such filter.
                    if (newId.IndexOf('?') < 0)
                    {
                        ObjEntry ce;
                        if (dst.TryGetValue(newId, out ce) == false)
                        {
                            ce = new ObjEntry();
                            ce.Id = newId;
                            ce.Type = type;
                            dst[newId] = ce;
                        }
                        // 原版 profile 只在还没有名字时才入账
                        if (name.Length > 0 && ce.Name.Length == 0)
                        {
                            ce.Name = WtsTable.Resolve(wts, name);
                        }
                        n++;
                    }
                }
                // A count outside 0..300000 ends the parse but keeps the profiles counted from the
                // first table.
                int customCount = r.I32();
                if (customCount < 0 || customCount > 300000)
                {
                    return n;
                }
                for (int i = 0; i < customCount; i++)
                {
                    string oldId = r.CC();
                    string newId = r.CC();
                    int modCount = r.I32();
                    if (modCount < 0 || modCount > 20000) { return n; }
                    string name = "";
                    for (int j = 0; j < modCount; j++)
                    {
                        var field = Mod(r, abLayout);
                        if (field != null && name.Length <= 0)
                        {
                            int sep = field.IndexOf('\x01');
                            if (sep >= 0)
                            {
                                name = TakeName(field.Substring(0, sep), field.Substring(sep + 1));
                            }
                        }
                    }
                    ObjEntry ce;
                    if (dst.TryGetValue(newId, out ce) == false)
                    {
                        ce = new ObjEntry();
                        ce.Id = newId;
                        ce.Type = type;
                        dst[newId] = ce;
                    }
                    // Custom entries always record their parent id, and their name overwrites any
                    // existing one. Names from the first table fill only an empty name.
                    ce.Parent = oldId;
                    if (name.Length > 0)
                    {
                        ce.Name = WtsTable.Resolve(wts, name);
                    }
                    n++;
                }
            }
            catch
            {
                // 截断或结构不符：读到哪算哪
            }
            return n;
        }

        /// <summary>
        /// B is the whole file and O is the read offset. Every read checks bounds first and throws
        /// EndOfStreamException instead of reading past the end.
        /// </summary>
        private class Reader
        {
            public byte[] B;
            public int O;
            public Reader(byte[] b) { B = b; }

            public int I32()
            {
                if (O + 4 > B.Length) { throw new EndOfStreamException(); }
                // BitConverter reads the four bytes in the machine's byte order.
                int v = BitConverter.ToInt32(B, O);
                O += 4;
                return v;
            }

            public string CC()
            {
                if (O + 4 > B.Length) { throw new EndOfStreamException(); }
                char[] c = new char[4];
                for (int i = 0; i < 4; i++)
                {
                    byte x = B[O + i];
                    // Bytes outside 32..126 become '?', so a corrupt id can't carry control
                    // characters into names.
                    c[i] = (x >= 32 && x < 127) ? (char)x : '?';
                }
                O += 4;
                return new string(c);
            }

            public string Str()
            {
                // A string runs up to the next zero byte and is decoded as UTF-8. The offset then
                // moves past the terminator. A string with no terminator throws.
                int e = Array.IndexOf(B, (byte)0, O);
                if (e < 0) { throw new EndOfStreamException(); }
                string s = Encoding.UTF8.GetString(B, O, e - O);
                O = e + 1;
                return s;
            }

            public void Skip(int n)
            {
                if (O + n > B.Length) { throw new EndOfStreamException(); }
                O += n;
            }
        }
    }
}
