/*
 * Locates a map's script, trigger table and object data and returns them in a MapPackResult. A
 * small w3x2lni stub that sits beside its project folder is read straight from that folder.
 * Otherwise the MPQ archive is opened, the standard files are extracted to a folder, and a scan by
 * content recovers a script or trigger table stored under a non-standard name. Next the object
 * files are parsed into an ObjTable, and unnamed custom objects take their base object's name. Any
 * failure ends with Ok false and a readable reason in Error.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace War3MapCheck
{
    // ---- 解包 ----------------------------------------------------------

    internal class MapPackResult
    {
        /// <summary>
        /// Ok becomes true only on the last line of a successful build. Every early return leaves
        /// it false with Error filled.
        /// </summary>
        public bool Ok;
        public bool Kept;
        /// <summary>
        /// Import leaves Obj null when the object files yield no profiles at all, and
        /// FromLniProject never sets it.
        /// </summary>
        public ObjTable Obj;
        public string Error = "";
        public string Label = "";
        public string MapPath = "";
        public string UnpackDir = "";
        public string[] Notes = new string[0];
        public string JPath = "";
        public string WtgPath = "";
        public string SrcKind = "地图包（.w3x/.w3m）";
        public string SrcNote = "";
        /// <summary>
        /// Each entry is a name and a formatted size, such as "war3map.j 12.3 KB". Import also
        /// searches these strings to avoid listing the same file twice.
        /// </summary>
        public List<string> Extracted = new List<string>();
        public string ObjSource = "";
    }

    internal static class MapPack
    {
        /// <summary>
        /// These files are extracted in this order under their own names. Any of them that is
        /// absent gets its stale copy deleted from the unpack folder.
        /// </summary>
        private static readonly string[] NeedFiles = new string[]
        {
            "war3map.j", "war3map.wtg", "war3map.wts", "war3map.w3u", "war3map.w3a",
            "war3map.w3t", "war3map.w3b", "war3map.w3d", "war3map.w3q", "war3map.w3h"
        };

        // 地图文件是 lni 导出的小伪文件（头部含 W2L）、且旁边有 <地图名>\map\war3map.j 时，
        // 返回那个 <地图名> 文件夹。这种图按源码检查，不用碰包体。
        public static string FindLniProject(string mapPath)
        {
            // Example: for D:\maps\Foo.w3x that is at most 64 KB and holds "W2L" in its first 4
            // KB, the method checks D:\maps\Foo\map\war3map.j and returns D:\maps\Foo if that file
            // exists. Every other outcome, including any exception, returns "".
            try
            {
                var f = new FileInfo(mapPath);
                if (f.Exists == false || f.Length > 65536)
                {
                    return "";
                }
                var b = new byte[(int)Math.Min(4096, f.Length)];
                using (FileStream s = File.OpenRead(mapPath)) { s.Read(b, 0, b.Length); }
                string head = Encoding.ASCII.GetString(b);
                if (head.IndexOf("W2L", StringComparison.Ordinal) < 0)
                {
                    return ""; // 不像 lni 导出的伪文件
                }
                string d = Path.GetDirectoryName(Path.GetFullPath(mapPath)) ?? "";
                string stem = Path.GetFileNameWithoutExtension(mapPath);
                // If the file name has no stem (for example ".w3x"), the file's own directory is
                // taken as the project folder.
                string p = stem.Length > 0 ? Path.Combine(d, stem) : d;
                if (File.Exists(Path.Combine(p, "map", "war3map.j")))
                {
                    return p;
                }
                return "";
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// No archive is opened here: the project's map subfolder serves as the unpack folder, and
        /// the only hard requirement is war3map.j. A missing war3map.wtg just leaves WtgPath empty.
        /// </summary>
        public static MapPackResult FromLniProject(string projDir)
        {
            var r = new MapPackResult();
            // Trimming trailing separators keeps GetFileName from returning empty for a path such
            // as C:\p\Foo\, which gives "Foo".
            r.Label = Path.GetFileName(projDir.TrimEnd('\\', '/'));
            r.MapPath = projDir;
            r.UnpackDir = Path.Combine(projDir, "map");
            r.Kept = true;
            r.SrcKind = "lni 工程（w3x2lni 解包目录）";
            string j = Path.Combine(r.UnpackDir, "war3map.j");
            if (File.Exists(j) == false)
            {
                r.Error = @"工程目录里没找到 map\war3map.j";
                return r;
            }
            r.JPath = j;
            string wtg = Path.Combine(r.UnpackDir, "war3map.wtg");
            if (File.Exists(wtg))
            {
                r.WtgPath = wtg;
            }
            r.SrcNote = "按工程目录 source 检查（物体数据取自 table\\*.ini）";
            r.Ok = true;
            return r;
        }

        /// <summary>
        /// Extracts the needed files, recovers a renamed script or trigger table by content,
        /// rejects the map if no script is found, and then loads the object tables. The finally
        /// block disposes the archive on every return path once it has opened.
        /// </summary>
        public static MapPackResult Import(string mapPath, string outDir, bool keep)
        {
            var r = new MapPackResult();
            r.MapPath = mapPath;
            r.Label = Program.LabelOf(mapPath);
            MpqArchive mpq = MpqArchive.Open(mapPath);
            if (mpq == null)
            {
                r.Error = "打不开地图包（" + MpqArchive.LastError + "）";
                return r;
            }
            try
            {
                // A Lua map is rejected only when it has no war3map.j. A map that carries both
                // files is checked as JASS.
                if (mpq.Has("war3map.lua") && mpq.Has("war3map.j") == false)
                {
                    r.Error = "这是 Lua 地图（war3map.lua），本工具只支持 JASS 图（war3map.j）";
                    return r;
                }
                // 保留时解包到 <输出目录>\_解包，否则放到临时目录
                string unp = keep
                    ? Path.Combine(outDir, "_解包", SanDir(r.Label))
                    : Path.Combine(Path.GetTempPath(), "war3map检查器_解包", SanDir(r.Label));
                // The folder path depends only on the sanitised label, so two maps with the same
                // label reuse one folder. This is why missing files are deleted in the loop below.
                Directory.CreateDirectory(unp);
                r.UnpackDir = unp;
                r.Kept = keep;

                var notes = new List<string>();
                foreach (string nm in NeedFiles)
                {
                    string why;
                    byte[] data = mpq.Read(nm, out why);
                    if (data == null)
                    {
                        if (why.Length > 0)
                        {
                            notes.Add(nm + " 读取失败: " + why);
                        }
                        File.Delete(Path.Combine(unp, nm));   // 同名图上次解出的旧文件不能当成这张图的
                        continue;
                    }
                    string dst = Path.Combine(unp, nm.Replace('/', '_'));
                    File.WriteAllBytes(dst, data);
                    r.Extracted.Add(nm + " " + Size(data.Length));
                    if (nm == "war3map.j")
                    {
                        r.JPath = dst;
                    }
                    if (nm == "war3map.wtg")
                    {
                        r.WtgPath = dst;
                    }
                }

                // 脚本或触发器表被改了名时，按内容认回来
                if (r.JPath.Length == 0 || r.WtgPath.Length == 0)
                {
                    var rg = ScanRenamed(mpq, unp, r.JPath, r.WtgPath);
                    string rj;
                    if (r.JPath.Length == 0 && rg.TryGetValue("war3map.j", out rj))
                    {
                        r.JPath = rj;
                        notes.Add(@"脚本被改名为非标准名，已按内容识别并提取为 war3map.j");
                    }
                    string rw;
                    if (r.WtgPath.Length == 0 && rg.TryGetValue("war3map.wtg", out rw))
                    {
                        r.WtgPath = rw;
                        notes.Add(@"war3map.wtg 被改名，已按内容识别并提取");
                    }
                    string rt;
                    if (rg.TryGetValue("war3map.wts", out rt))
                    {
                        notes.Add(@"war3map.wts 被改名，已按内容识别并提取");
                    }
                    // Records which names the scan recovered, or "无" if it recovered none.
                    r.Extracted.Add("（内容识别：" + (rg.Count > 0 ? string.Join("、",
                        new List<string>(rg.Keys).ToArray()) : "无") + "）");
                }
                r.Notes = notes.ToArray();

                if (r.JPath.Length == 0)
                {
                    r.Error = "地图包里没有 war3map.j，按内容扫描也没找到 JASS 脚本。"
                        + "这种图通常是平台加密图（脚本被加密而非仅改名）；请用未加密版或作者给的 lni 工程。";
                    return r;
                }

                // Lists wtg and wts files that appeared through the content scan. A file is
                // skipped when the identical "name size" string is already listed, for example
                // "war3map.wts 2.0 KB" for 2048 bytes.
                foreach (string nm in new string[] { "war3map.wtg", "war3map.wts" })
                {
                    string p = Path.Combine(unp, nm);
                    if (File.Exists(p) && r.Extracted.IndexOf(nm + " " + Size(new FileInfo(p).Length)) < 0)
                    {
                        r.Extracted.Add(nm + " " + Size(new FileInfo(p).Length));
                    }
                }

                // The standard table loads first, then each object file adds its profiles. The
                // abLayout flag is true for .w3a, .w3q and .w3d, which carry two extra integers
                // per modification. Object names from the .wts strings are resolved during
                // loading, so the .wts file must be read before the object files.
                var tbl = new ObjTable();
                tbl.LoadStd();
                tbl.SourceDir = unp;
                int total = 0;
                var wts = WtsTable.Load(Path.Combine(unp, "war3map.wts"));
                total += ObjBin.Load(Path.Combine(unp, "war3map.w3u"), "单位", tbl.Unit, wts, false);
                total += ObjBin.Load(Path.Combine(unp, "war3map.w3a"), "技能", tbl.Ability, wts, true);
                total += ObjBin.Load(Path.Combine(unp, "war3map.w3t"), "物品", tbl.Item, wts, false);
                total += ObjBin.Load(Path.Combine(unp, "war3map.w3h"), "魔法效果", tbl.Buff, wts, false);
                total += ObjBin.Load(Path.Combine(unp, "war3map.w3q"), "科技", tbl.Upgrade, wts, true);
                total += ObjBin.Load(Path.Combine(unp, "war3map.w3b"), "可破坏物", tbl.Destructable, wts, false);
                total += ObjBin.Load(Path.Combine(unp, "war3map.w3d"), "装饰物", tbl.Doodad, wts, true);
                // Base names are filled only after all seven files are loaded, so a custom object
                // can borrow a name from its parent in the same table.
                FillBaseNames(tbl);
                if (total > 0)
                {
                    r.Obj = tbl;
                    r.ObjSource = "地图包内 war3map.w3u/.w3a/.w3t/.w3b/.w3d/.w3q/.w3h"
                        + "（名字经 war3map.wts 的 TRIGSTR 解析）";
                }
                r.SrcNote = "已解包到 " + unp;
                r.Ok = true;
                return r;
            }
            finally
            {
                mpq.Dispose();
            }
        }

        // 按内容签名挑出脚本、wtg 和 wts，每类取最大的一块
        private static Dictionary<string, string> ScanRenamed(MpqArchive mpq, string dir,
            string jDone, string wtgDone)
        {
            var got = new Dictionary<string, string>(StringComparer.Ordinal);
            int jBlock = -1;
            int wtgBlock = -1;
            int wtsBlock = -1;
            long jSize = 0;
            long wtgSize = 0;
            long wtsSize = 0;
            for (int i = 0; i < mpq.BlockCount; i++)
            {
                long size;
                uint flags;
                if (mpq.BlockInfo(i, out size, out flags) == false
                    || size < 256 || size > 96L * 1024 * 1024
                    || (flags & MpqArchive.F_ENCRYPTED) != 0)
                {
                    continue;
                }
                byte[] head = mpq.ReadBlockHead(i, 2048);
                if (head == null || head.Length < 8)
                {
                    continue;
                }
                // bom is 3 when the head starts with the UTF-8 byte order mark, so the "STRING"
                // test reads from just after it.
                int bom = (head.Length > 3 && head[0] == 0xEF && head[1] == 0xBB && head[2] == 0xBF) ? 3 : 0;
                if (head.Length > bom + 7
                    && Encoding.ASCII.GetString(head, bom, 6) == "STRING"
                    && size > wtsSize)
                {
                    wtsSize = size;
                    wtsBlock = i;
                }
                if (head.Length > 8
                    && head[0] == 'W' && head[1] == 'T' && head[2] == 'G' && head[3] == '!'
                    && size > wtgSize)
                {
                    wtgSize = size;
                    wtgBlock = i;
                }
                // The script is scored only when no script was extracted by name. A score of at
                // least 2 makes a block a candidate. A head containing just "endglobals" scores 2,
                // because it also matches "globals". A head with only "endfunction" scores 1 and
                // is ignored.
                if (jDone.Length == 0)
                {
                    string text = Encoding.UTF8.GetString(head);
                    int score = 0;
                    if (text.IndexOf("globals", StringComparison.Ordinal) >= 0) { score += 1; }
                    if (text.IndexOf("endglobals", StringComparison.Ordinal) >= 0) { score += 1; }
                    if (text.IndexOf("function main", StringComparison.Ordinal) >= 0) { score += 2; }
                    if (text.IndexOf("endfunction", StringComparison.Ordinal) >= 0) { score += 1; }
                    if (text.IndexOf("native ", StringComparison.Ordinal) >= 0) { score += 1; }
                    if (text.IndexOf("//W3x2lni Data", StringComparison.Ordinal) >= 0) { score += 2; }
                    if (score >= 2 && size > jSize)
                    {
                        jSize = size;
                        jBlock = i;
                    }
                }
            }
            // When the script was already found, jBlock stays -1 and this Dump does nothing. The
            // trigger table is scanned either way but written only if it was missing.
            Dump(mpq, jBlock, dir, "war3map.j", got);
            if (wtgDone.Length == 0)
            {
                Dump(mpq, wtgBlock, dir, "war3map.wtg", got);
            }
            Dump(mpq, wtsBlock, dir, "war3map.wts", got);
            return got;
        }

        /// <summary>
        /// Writes a block under a standard name and records its path in got, but only if the read
        /// returned data and the write succeeded. A negative index, an empty read or a write error
        /// leaves got unchanged.
        /// </summary>
        private static void Dump(MpqArchive mpq, int bi, string dir, string name,
            Dictionary<string, string> got)
        {
            if (bi < 0)
            {
                return;
            }
            string why;
            byte[] data = mpq.ReadBlock(bi, out why);
            if (data == null || data.Length == 0)
            {
                return;
            }
            string dst = Path.Combine(dir, name);
            try
            {
                File.WriteAllBytes(dst, data);
            }
            catch
            {
                return;
            }
            got[name] = dst;
        }

        private static void FillBaseNames(ObjTable o)
        {
            Fill(o, o.Unit);
            Fill(o, o.Ability);
            Fill(o, o.Item);
            Fill(o, o.Buff);
            Fill(o, o.Upgrade);
            Fill(o, o.Destructable);
            Fill(o, o.Doodad);
        }

        // 没名字的自定义物体借用基础物体的名字：先找本图里的父物体，再找标准表
        private static void Fill(ObjTable o, Dictionary<string, ObjEntry> d)
        {
            foreach (ObjEntry ce in d.Values)
            {
                if (ce.Name.Length > 0)
                {
                    continue;
                }
                ObjEntry parent;
                string std;
                if (ce.Parent.Length > 0 && d.TryGetValue(ce.Parent, out parent) && parent.Name.Length > 0)
                {
                    ce.Name = parent.Name;
                    ce.NameFromBase = true;
                }
                else if (ce.Parent.Length > 0 && o.StdName.TryGetValue(ce.Parent, out std))
                {
                    ce.Name = std;
                    ce.NameFromBase = true;
                }
            }
        }

        /// <summary>
        /// Example: 1536 gives "1.5 KB", 1048576 gives "1.0 MB", and 800 gives "800 B".
        /// </summary>
        public static string Size(long n)
        {
            if (n >= 1024 * 1024)
            {
                return (n / (1024.0 * 1024.0)).ToString("0.0") + " MB";
            }
            if (n >= 1024)
            {
                return (n / 1024.0).ToString("0.0") + " KB";
            }
            return n + " B";
        }

        /// <summary>
        /// Turns a label into a folder name by replacing every character that is invalid in a file
        /// name with '_' and trimming the ends. Example: "a:b" becomes "a_b". A result that ends up
        /// empty falls back to "地图".
        /// </summary>
        private static string SanDir(string s)
        {
            char[] bad = Path.GetInvalidFileNameChars();
            var sb = new StringBuilder();
            foreach (char ch in s)
            {
                sb.Append(Array.IndexOf(bad, ch) >= 0 ? '_' : ch);
            }
            string res = sb.ToString().Trim();
            return res.Length > 0 ? res : "地图";
        }
    }
}
