/*
 * Helpers the tests share. Start and Run launch War3MapChecker.exe under mono with UTF-8 output,
 * and other helpers create temp directories, read the only report and parse a script into a Model.
 * The rest write binary fixtures: a wtg trigger file from Trig and Eca trees, a w3u object table,
 * and an MPQ archive. The MPQ writer can encrypt its tables and files and store files as zlib
 * sectors.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace War3MapCheck.Tests
{
    // 测试用的小工具：跑 exe、临时目录、按 MpqArchive / WtgLoader / ObjBin 读的格式写测试数据。
    internal static class H
    {
        /// <summary>
        /// The path is resolved beside the test assembly, so the executable has to be copied to the
        /// test output folder.
        /// </summary>
        public static string Exe { get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "War3MapChecker.exe"); } }

        public static string TempDir()
        {
            string d = Path.Combine(Path.GetTempPath(), "wmc_test_" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(d);
            return d;
        }

        public static Process Start(string[] args, Dictionary<string, string> env = null)
        {
            // All three streams are redirected. Callers must close stdin and drain stdout and
            // stderr, as RunEnv does.
            var psi = new ProcessStartInfo("mono") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true };
            var sb = new StringBuilder(Q(Exe));
            foreach (string a in args) sb.Append(' ').Append(Q(a));
            psi.Arguments = sb.ToString();
            psi.StandardOutputEncoding = Encoding.UTF8;
            // LANG is set to C.UTF-8 so mono writes UTF-8 output, matching StandardOutputEncoding.
            // Entries in env are applied afterwards and can override it.
            psi.EnvironmentVariables["LANG"] = "C.UTF-8";
            if (env != null) foreach (var kv in env) psi.EnvironmentVariables[kv.Key] = kv.Value;
            return Process.Start(psi);
        }

        // 跑到结束，返回退出码，输出放 out
        public static int Run(out string output, params string[] args) { return RunEnv(null, out output, args); }

        public static int RunEnv(Dictionary<string, string> env, out string output, params string[] args)
        {
            using (Process p = Start(args, env))
            {
                // Closing stdin gives any prompt an immediate end of input. Stderr is read
                // asynchronously while stdout is read, so neither pipe can fill up and stall the
                // child.
                p.StandardInput.Close();
                var err = p.StandardError.ReadToEndAsync();
                output = p.StandardOutput.ReadToEnd();
                // After 240 s the process is killed, and the stdout gathered so far becomes the
                // message of the TimeoutException.
                if (!p.WaitForExit(240000)) { p.Kill(); throw new TimeoutException(output); }
                // Stderr is appended after all of stdout, not interleaved with it, so asserts only
                // search for text and do not rely on order.
                output += err.Result;
                return p.ExitCode;
            }
        }

        /// <summary>
        /// Wraps an argument in double quotes and escapes inner quotes with a backslash, so paths
        /// with spaces stay one argument.
        /// </summary>
        static string Q(string s) { return "\"" + s.Replace("\"", "\\\"") + "\""; }

        public static string OnlyReport(string dir)
        {
            string[] f = Directory.GetFiles(dir, "*.html");
            // Zero reports or more than one throws, so tests cannot pass while reading the wrong
            // report.
            if (f.Length != 1) throw new Exception("报告数 " + f.Length + " in " + dir);
            return File.ReadAllText(f[0], Encoding.UTF8);
        }

        public static Model Parse(string script)
        {
            var m = new Model();
            // CRLF is folded to LF before splitting, so each entry of m.L is one source line
            // without a trailing CR.
            m.L = script.Replace("\r\n", "\n").Split('\n');
            Parser.Build(m);
            return m;
        }

        // ------------------------------------------------------------ war3map.wtg
        public sealed class Eca
        {
            /// <summary>
            /// Type defaults to 2. Ev, Cond, Act and Call set 0, 1, 2 and 3. ChildId is written
            /// only for nested children.
            /// </summary>
            public int Type = 2, ChildId;
            public string Name;
            public object[] Args = new object[0];             // string = 预设值；Eca = 函数调用参数
            public List<Eca> Kids = new List<Eca>();
        }
        public static Eca Ev(string n, params object[] a) { return new Eca { Type = 0, Name = n, Args = a }; }
        public static Eca Cond(string n, params object[] a) { return new Eca { Type = 1, Name = n, Args = a }; }
        public static Eca Act(string n, params object[] a) { return new Eca { Type = 2, Name = n, Args = a }; }
        public static Eca Call(string n, params object[] a) { return new Eca { Type = 3, Name = n, Args = a }; }
        /// <summary>
        /// Extension method that tags each kid with the given child id, attaches it in order and
        /// returns the parent for chaining.
        /// </summary>
        public static Eca In(this Eca e, int child, params Eca[] kids)
        {
            foreach (Eca k in kids) { k.ChildId = child; e.Kids.Add(k); }
            return e;
        }

        public sealed class Trig
        {
            public string Name, Category = "默认";
            public int Run;
            public Eca[] Roots = new Eca[0];
        }

        public static byte[] Wtg(params Trig[] trigs)
        {
            var cats = new List<string>();
            // Categories are collected once each, in the order they first appear. A trigger's
            // category field is its position in this list.
            foreach (Trig t in trigs) if (!cats.Contains(t.Category)) cats.Add(t.Category);
            var w = new BinaryWriter(new MemoryStream());
            w.Write(Encoding.ASCII.GetBytes("WTG!")); w.Write(7);
            w.Write(cats.Count);
            for (int i = 0; i < cats.Count; i++) { w.Write(i); Z(w, cats[i]); w.Write(0); }
            w.Write(2); w.Write(1);
            // Writes one fixed variable record, Count of type integer with initial value "0",
            // before the trigger list.
            Z(w, "Count"); Z(w, "integer"); w.Write(1); w.Write(0); w.Write(0); w.Write(0); Z(w, "0");
            w.Write(trigs.Length);
            foreach (Trig t in trigs)
            {
                // After the name, an empty string and a fixed run of integers, Run is written as
                // given, followed by the category index.
                Z(w, t.Name); Z(w, ""); w.Write(0); w.Write(1); w.Write(0); w.Write(0); w.Write(t.Run); w.Write(cats.IndexOf(t.Category));
                w.Write(t.Roots.Length);
                foreach (Eca e in t.Roots) WriteEca(w, e, false);
            }
            return ((MemoryStream)w.BaseStream).ToArray();
        }

        static void WriteEca(BinaryWriter w, Eca e, bool child)
        {
            w.Write(e.Type);
            // Only child nodes carry ChildId. Root nodes and calls nested as arguments are written
            // without it.
            if (child) w.Write(e.ChildId);
            Z(w, e.Name); w.Write(1);
            foreach (object a in e.Args)
            {
                Eca call = a as Eca;
                // A string argument is written as 0, its text and a 0 flag. An Eca argument is
                // written as 2, its name and a 1 flag followed by the nested call. Each argument
                // then ends with a 0.
                w.Write(call != null ? 2 : 0);
                Z(w, call != null ? call.Name : (string)a);
                w.Write(call != null ? 1 : 0);
                if (call != null) WriteEca(w, call, false);
                w.Write(0);
            }
            w.Write(e.Kids.Count);
            foreach (Eca k in e.Kids) WriteEca(w, k, true);
        }

        /// <summary>
        /// Strings are written as UTF-8 bytes followed by a NUL terminator.
        /// </summary>
        static void Z(BinaryWriter w, string s) { w.Write(Encoding.UTF8.GetBytes(s)); w.Write((byte)0); }

        // ------------------------------------------------------------ war3map.w3u（无技能布局）
        // (新ID, 原ID, 名字)；原ID 为 "\0\0\0\0" 的写进原表，名字 null 表示不改名
        public static byte[] W3u(params string[][] objs)
        {
            var w = new BinaryWriter(new MemoryStream());
            w.Write(2);
            var orig = new List<string[]>(); var cust = new List<string[]>();
            // A null second element puts the object in the first table. Everything else goes in
            // the second table with its base ID written before its new ID.
            foreach (string[] o in objs) (o[1] == null ? orig : cust).Add(o);
            foreach (var list in new[] { orig, cust })
            {
                w.Write(list.Count);
                foreach (string[] o in list)
                {
                    if (o[1] == null) { w.Write(Encoding.ASCII.GetBytes(o[0])); w.Write(0); }
                    else { w.Write(Encoding.ASCII.GetBytes(o[1])); w.Write(Encoding.ASCII.GetBytes(o[0])); }
                    // Every object gets one uhpm change with value 400. A non-null name adds a
                    // unam string change, so the change count is 2.
                    int n = o[2] != null ? 2 : 1;
                    w.Write(n);
                    w.Write(Encoding.ASCII.GetBytes("uhpm")); w.Write(0); w.Write(400); w.Write(0);
                    if (o[2] != null) { w.Write(Encoding.ASCII.GetBytes("unam")); w.Write(3); Z(w, o[2]); w.Write(0); }
                }
            }
            return ((MemoryStream)w.BaseStream).ToArray();
        }

        // ------------------------------------------------------------ MPQ（v0 头，哈希冲突放下一格）
        static uint[] _crypt;
        static uint[] Crypt()
        {
            // The 0x500-entry table is built once and cached in a static field shared by every
            // archive these helpers write.
            if (_crypt != null) return _crypt;
            var t = new uint[0x500]; uint seed = 0x00100001;
            for (int i = 0; i < 0x100; i++)
                for (int j = 0, idx = i; j < 5; j++, idx += 0x100)
                {
                    seed = (seed * 125 + 3) % 0x2AAAAB; uint hi = (seed & 0xFFFF) << 16;
                    seed = (seed * 125 + 3) % 0x2AAAAB; t[idx] = hi | (seed & 0xFFFF);
                }
            return _crypt = t;
        }
        /// <summary>
        /// Encrypts the words in place. The key and seed change after each word, so the same word
        /// encrypts differently at different positions.
        /// </summary>
        static void Encrypt(uint[] d, uint key)
        {
            var c = Crypt(); uint seed = 0xEEEEEEEE;
            for (int i = 0; i < d.Length; i++)
            {
                seed += c[0x400 + (int)(key & 0xFF)];
                uint plain = d[i]; d[i] = plain ^ (key + seed);
                key = ((~key << 21) + 0x11111111) | (key >> 11);
                seed = plain + seed + (seed << 5) + 3;
            }
        }
        // 按字节加密：整 4 字节的部分逐字加密，末尾不满 4 字节的原样留着（MPQ 就是这样存的）
        static byte[] EncryptBytes(byte[] b, uint key)
        {
            var w = new uint[b.Length / 4];
            Buffer.BlockCopy(b, 0, w, 0, w.Length * 4);
            Encrypt(w, key);
            // The clone keeps the tail bytes. For 10 input bytes, 2 words are encrypted and the
            // last 2 bytes stay as they were.
            var o = (byte[])b.Clone();
            Buffer.BlockCopy(w, 0, o, 0, w.Length * 4);
            return o;
        }

        // single：单块存放、标着压缩但没压小，原样存（没有掩码字节）
        public static byte[] Mpq(Dictionary<string, byte[]> files, int hashCount = 16, bool encrypt = false, bool zlib = false, bool single = false)
        {
            var body = new MemoryStream();
            var blocks = new List<uint[]>();
            var hash = new uint[hashCount * 4];
            // 0xFFFFFFFF in the block-index slot marks an empty entry. The probe below relies on
            // this.
            for (int i = 0; i < hash.Length; i++) hash[i] = 0xFFFFFFFF;
            foreach (var kv in files)
            {
                uint key = MpqArchive.Hash(kv.Key.Substring(kv.Key.LastIndexOf('\\') + 1), 3);   // encrypt：哈希表、块表和文件都加密；密钥取不带目录的文件名
                byte[] data = zlib ? Sectors(kv.Value, encrypt, key) : encrypt ? EncryptBytes(kv.Value, key) : kv.Value;
                blocks.Add(new uint[] { (uint)(32 + body.Length), (uint)data.Length, (uint)kv.Value.Length,
                    0x80000000u | (zlib || single ? 0x200u : 0u) | (encrypt ? 0x10000u : 0u) | (single ? 0x01000000u : 0u) });
                body.Write(data, 0, data.Length);
                // Masking with hashCount - 1 only covers the whole table when hashCount is a power
                // of two. A collision moves to the next slot, wrapping around.
                uint idx = MpqArchive.Hash(kv.Key, 0) & (uint)(hashCount - 1);
                while (hash[idx * 4 + 3] != 0xFFFFFFFF) idx = (idx + 1) & (uint)(hashCount - 1);
                hash[idx * 4] = MpqArchive.Hash(kv.Key, 1); hash[idx * 4 + 1] = MpqArchive.Hash(kv.Key, 2);
                hash[idx * 4 + 2] = 0; hash[idx * 4 + 3] = (uint)(blocks.Count - 1);
            }
            var block = new uint[blocks.Count * 4];
            for (int i = 0; i < blocks.Count; i++) blocks[i].CopyTo(block, i * 4);
            // Table encryption uses keys hashed from the fixed names "(hash table)" and "(block
            // table)", so a reader can find them without knowing any file name.
            if (encrypt) { Encrypt(hash, MpqArchive.Hash("(hash table)", 3)); Encrypt(block, MpqArchive.Hash("(block table)", 3)); }
            uint hashPos = (uint)(32 + body.Length), blockPos = hashPos + (uint)hash.Length * 4;
            var w = new BinaryWriter(new MemoryStream());
            w.Write(Encoding.ASCII.GetBytes("MPQ\x1A")); w.Write(32); w.Write(blockPos + (uint)block.Length * 4);
            // The sector-size shift of 3 gives 512 << 3 = 4096-byte sectors, matching the chunk
            // size in Sectors.
            w.Write((ushort)0); w.Write((ushort)3); w.Write(hashPos); w.Write(blockPos); w.Write(hashCount); w.Write(blocks.Count);
            w.Write(body.ToArray());
            foreach (uint u in hash) w.Write(u);
            foreach (uint u in block) w.Write(u);
            return ((MemoryStream)w.BaseStream).ToArray();
        }

        // 扇区包：偏移表 + 每个 4096 字节扇区各自 zlib（掩码 0x02），压不小的扇区原样存；加密时偏移表用 key-1、第 i 扇区用 key+i
        static byte[] Sectors(byte[] data, bool encrypt, uint key)
        {
            // For example, 5000 bytes give n = 2 sectors, of 4096 and 904 bytes.
            int n = (data.Length + 4095) / 4096;
            var secs = new List<byte[]>();
            for (int i = 0; i < n; i++)
            {
                int len = Math.Min(4096, data.Length - i * 4096);
                var ms = new MemoryStream();
                // Each sector starts with the compression mask byte and a zlib header, followed by
                // raw deflate output.
                ms.WriteByte(2); ms.WriteByte(0x78); ms.WriteByte(0x9C);
                using (var ds = new DeflateStream(ms, CompressionMode.Compress, true)) ds.Write(data, i * 4096, len);
                ms.Write(new byte[4], 0, 4);                      // adler32 位置（读取方不校验）
                byte[] sec = ms.ToArray();
                // When compression does not shrink a sector, the raw bytes are stored. A reader
                // can tell from the stored length equalling the sector length.
                if (sec.Length >= len) { sec = new byte[len]; Buffer.BlockCopy(data, i * 4096, sec, 0, len); }
                secs.Add(encrypt ? EncryptBytes(sec, key + (uint)i) : sec);
            }
            var o = new BinaryWriter(new MemoryStream());
            var offs = new uint[n + 1];
            // Offsets count from the start of the package. The first offset is the table's own
            // size, (n + 1) * 4, which is 12 for n = 2, and each later offset adds the previous
            // sector's stored length.
            offs[0] = (uint)(n + 1) * 4;
            for (int i = 0; i < n; i++) offs[i + 1] = offs[i] + (uint)secs[i].Length;
            if (encrypt) Encrypt(offs, key - 1);
            foreach (uint u in offs) o.Write(u);
            foreach (byte[] s in secs) o.Write(s);
            return ((MemoryStream)o.BaseStream).ToArray();
        }
    }
}
