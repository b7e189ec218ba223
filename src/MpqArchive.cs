/*
 * Opens an MPQ archive read-only by finding its header in the first 0x440 bytes and loading the
 * hash and block tables. It works out whether each table is encrypted by scoring all four
 * plain/decrypted combinations for plausibility. After a successful Open, FindBlock maps a name to
 * a block index through three name hashes, and ReadBlockData turns that block into bytes. It
 * decrypts with a name-derived key, then inflates either one single unit or each sector listed in
 * the sector offset table. A lazily built 0x500-word table is shared by hashing and decryption,
 * and failures come back as null plus Error, LastError or an err string.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace War3MapCheck
{
    /// <summary>只读的 MPQ 包读取器：能读文件、能给出 (hash, block) 表，给"读不到不乱猜"兜底。
    /// 参照 NenMPQ 的实现重写。</summary>
    internal class MpqArchive : IDisposable
    {
        /// <summary>
        /// Opened in Open with FileShare.ReadWrite and closed by Close, Dispose or Fail; ReadAt
        /// moves its Position, so reads on one instance must not overlap.
        /// </summary>
        private FileStream _fs;
        private long _base;                       // MPQ 头在文件里的偏移（有自解压垃圾时不为 0）
        /// <summary>
        /// Positions are relative to _base; counts are entries of 16 bytes, i.e. four uint words
        /// each.
        /// </summary>
        private uint _hashPos, _blockPos;
        private uint _hashCount, _blockCount;
        /// <summary>
        /// Hash entry words 0 and 1 are the name checks and word 3 is the block index; block entry
        /// words are offset, stored size, file size and flags, in that order.
        /// </summary>
        private uint[] _hash = new uint[0], _block = new uint[0];
        /// <summary>
        /// 512 shifted left by the header field at offset 14, e.g. a field of 3 gives 4096-byte
        /// sectors.
        /// </summary>
        private uint _sectorSize;
        public string Path = "";
        public bool Ok;
        public string Error = "";
        public bool HashEncrypted;                // 魔兽魔改地图的表常常是加密的
        public bool BlockEncrypted;
        /// <summary>
        /// Static and overwritten by every Open and Fail, so it only reflects the most recent
        /// attempt.
        /// </summary>
        public static string LastError = "";

        /// <summary>
        /// Flag bits are tested against block word 3; FREE marks an empty hash slot in words 0 and
        /// 1 and is also accepted as a hash slot's block reference during scoring.
        /// </summary>
        internal const uint F_EXISTS = 0x80000000, F_COMPRESS = 0x00000200, F_ENCRYPTED = 0x00010000,
                   F_FIXKEY = 0x00020000, F_SINGLE = 0x01000000, FREE = 0xFFFFFFFF;

        static uint[] _crypt;
        /// <summary>
        /// Built once and cached; entry i of group j sits at i + j*0x100, and each word takes the
        /// low 16 bits of two successive seed steps, high half first.
        /// </summary>
        static uint[] Crypt()
        {
            if (_crypt != null) return _crypt;
            var t = new uint[0x500];
            uint seed = 0x00100001;
            for (int i = 0; i < 0x100; i++)
            {
                int idx = i;
                for (int j = 0; j < 5; j++, idx += 0x100)
                {
                    seed = (seed * 125 + 3) % 0x2AAAAB;
                    uint hi = (seed & 0xFFFF) << 16;
                    seed = (seed * 125 + 3) % 0x2AAAAB;
                    t[idx] = hi | (seed & 0xFFFF);
                }
            }
            _crypt = t;
            return t;
        }

        /// <summary>
        /// Case- and slash-insensitive: each char is uppercased, '/' becomes '\\' and only the low
        /// 8 bits are used, so "a/b" and "A\\B" hash alike. type picks the 256-word group
        /// type&lt;&lt;8; FindBlock uses 0 for the start slot and 1 and 2 for the check words, and
        /// 3 yields keys.
        /// </summary>
        public static uint Hash(string name, int type)
        {
            var c = Crypt();
            uint s1 = 0x7FED7FED, s2 = 0xEEEEEEEE;
            for (int i = 0; i < name.Length; i++)
            {
                char ch = char.ToUpperInvariant(name[i]);
                if (ch == '/') ch = '\\';
                uint v = (uint)ch & 0xFF;
                s1 = c[(type << 8) + (int)v] ^ (s1 + s2);
                s2 = v + s1 + s2 + (s2 << 5) + 3;
            }
            return s1;
        }

        /// <summary>
        /// Works in place; each word is XORed with key+seed, then the key is scrambled and the
        /// decrypted word feeds the seed, so a key only fits the first word of the run it was made
        /// for.
        /// </summary>
        static void Decrypt(uint[] data, uint key)
        {
            var c = Crypt();
            uint seed = 0xEEEEEEEE;
            for (int i = 0; i < data.Length; i++)
            {
                seed += c[0x400 + (int)(key & 0xFF)];
                uint v = data[i] ^ (key + seed);
                data[i] = v;
                key = ((~key << 21) + 0x11111111) | (key >> 11);
                seed = v + seed + (seed << 5) + 3;
            }
        }

        /// <summary>
        /// On any failure returns null with the message in LastError and the stream already closed;
        /// a returned archive must be disposed by the caller.
        /// </summary>
        public static MpqArchive Open(string path)
        {
            LastError = "";
            var m = new MpqArchive { Path = path };
            try
            {
                m._fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                // Only this prefix is searched for the signature, so a header after byte 0x43C is
                // not found.
                byte[] head = new byte[0x440];
                long flen = m._fs.Length;
                int got = ReadFull(m._fs, head, 0, head.Length);
                int basePos = -1;
                for (int i = 0; i + 4 <= got; i++)
                    if (head[i] == 'M' && head[i + 1] == 'P' && head[i + 2] == 'Q' && head[i + 3] == 0x1A) { basePos = i; break; }
                if (basePos < 0) return Fail(m, "没有找到 MPQ 头（不是地图包？）");
                m._base = basePos;
                uint headerSize = BitConverter.ToUInt32(head, basePos + 4);
                uint archiveSize = BitConverter.ToUInt32(head, basePos + 8);
                m._hashPos = BitConverter.ToUInt32(head, basePos + 16);
                m._blockPos = BitConverter.ToUInt32(head, basePos + 20);
                m._hashCount = BitConverter.ToUInt32(head, basePos + 24);
                m._blockCount = BitConverter.ToUInt32(head, basePos + 28);
                // 16-bit little-endian value; anything above 20 is rejected so the shift stays in
                // range.
                uint fmt = (uint)(head[basePos + 14] | (head[basePos + 15] << 8));
                if (fmt > 20) return Fail(m, "扇区大小异常");
                m._sectorSize = (uint)(512 << (int)fmt);
                if (headerSize < 32 || m._hashCount == 0 || m._hashCount > 0x400000 ||
                    m._blockCount == 0 || m._blockCount > 0x400000)
                    return Fail(m, "MPQ 头字段异常");
                // A truncated copy whose declared size exceeds the bytes after _base fails here.
                if (archiveSize > flen - m._base) return Fail(m, "包大小与文件不符（可能只拷了一半）");

                // ReadAt yields null if either table runs past the end of the file.
                byte[] hb = m.ReadAt(m._base + m._hashPos, (int)m._hashCount * 16);
                byte[] bb = m.ReadAt(m._base + m._blockPos, (int)m._blockCount * 16);
                if (hb == null || bb == null) return Fail(m, "读不到 hash/block 表");
                var hash = BytesToWords(hb);
                var block = BytesToWords(bb);

                // 表常以"加密"保存（魔兽魔改地图的特征）。自己试解密并用"解出来够不够像真表"来判断，
                // 而不是只信标志位。
                uint[] rh = hash, rb = block; int best = int.MinValue;
                // The outer loop picks plain or decrypted hash, the inner plain or decrypted
                // block. The score is one per block entry with both sizes nonzero, the exists flag
                // set and its end inside the archive, plus one per eight hash slots whose block
                // reference is valid or one of two markers. The strict > keeps the earliest best,
                // so ties favour plain tables.
                bool hE = false, bE = false;
                for (int hi = 0; hi <= 1; hi++)
                    for (int bi = 0; bi <= 1; bi++)
                    {
                        // Keys are the type-3 hashes of fixed table names; DecryptCopy leaves the
                        // raw words untouched, so each combination starts fresh.
                        var h = hi == 1 ? DecryptCopy(hash, Hash("(hash table)", 3)) : hash;
                        var b = bi == 1 ? DecryptCopy(block, Hash("(block table)", 3)) : block;
                        int plausible = 0;
                        for (uint ti = 0; ti < m._blockCount; ti++)
                        {
                            uint off = b[ti * 4], rsz = b[ti * 4 + 1], fsz = b[ti * 4 + 2], fl = b[ti * 4 + 3];
                            if (fsz > 0 && rsz > 0 && (fl & F_EXISTS) != 0 && off + rsz <= archiveSize) plausible++;
                        }
                        int freeH = 0;
                        for (uint i = 0; i < m._hashCount; i++)
                        {
                            uint bref = h[i * 4 + 3];
                            if (bref < m._blockCount || bref == FREE || bref == 0xFFFFFFFE) freeH++;
                        }
                        // E.g. 10 plausible block entries and 64 acceptable hash slots score 10 +
                        // 64/8 = 18.
                        plausible += freeH / 8;
                        if (plausible > best) { best = plausible; rh = h; rb = b; hE = hi == 1; bE = bi == 1; }
                    }
                // 还不像 → 放弃（野生的加噪包、被特殊保护工具处理过的包）
                int okB = 0;
                // Only the winning block table is rechecked; at least half its entries must pass,
                // e.g. 3 of 7 since 7/2 is 3.
                for (uint ti = 0; ti < m._blockCount; ti++)
                {
                    uint off = rb[ti * 4], rsz = rb[ti * 4 + 1], fsz = rb[ti * 4 + 2], fl = rb[ti * 4 + 3];
                    if (fsz > 0 && rsz > 0 && (fl & F_EXISTS) != 0 && off + rsz <= archiveSize) okB++;
                }
                if (okB < (int)m._blockCount / 2)
                    return Fail(m, "hash/block 表无法解析（被特殊保护工具处理过？）");
                m._hash = rh; m._block = rb;
                m.HashEncrypted = hE; m.BlockEncrypted = bE;

                // Ok is set only here, and FindBlock, BlockInfo and Read refuse to work without
                // it.
                m.Ok = true;
                return m;
            }
            catch (Exception e) { return Fail(m, e.Message); }
        }

        /// <summary>
        /// Closes the stream before returning null, so the caller sees only the message.
        /// </summary>
        static MpqArchive Fail(MpqArchive m, string msg) { m.Error = msg; LastError = msg; m.Close(); return null; }

        /// <summary>
        /// Little-endian per BitConverter; 1 to 3 trailing bytes are dropped.
        /// </summary>
        static uint[] BytesToWords(byte[] b)
        {
            var w = new uint[b.Length / 4];
            for (int i = 0; i < w.Length; i++) w[i] = BitConverter.ToUInt32(b, i * 4);
            return w;
        }

        static uint[] DecryptCopy(uint[] src, uint key)
        {
            var c = (uint[])src.Clone();
            Decrypt(c, key);
            return c;
        }

        /// <summary>
        /// Loops because Stream.Read may return fewer bytes than asked; a shorter count means the
        /// stream ended.
        /// </summary>
        static int ReadFull(Stream s, byte[] buf, int off, int len)
        {
            int n = 0;
            while (n < len)
            {
                int r = s.Read(buf, off + n, len - n);
                if (r <= 0) break;
                n += r;
            }
            return n;
        }

        /// <summary>
        /// Null on a range outside the file, a short read or any exception.
        /// </summary>
        byte[] ReadAt(long pos, int len)
        {
            try
            {
                if (pos < 0 || pos + len > _fs.Length) return null;
                var b = new byte[len];
                _fs.Position = pos;
                if (ReadFull(_fs, b, 0, len) != len) return null;
                return b;
            }
            catch { return null; }
        }

        public void Dispose() { Close(); }
        /// <summary>
        /// Closing errors are swallowed, so calling it after Fail has already closed is harmless.
        /// </summary>
        public void Close() { try { if (_fs != null) _fs.Close(); } catch { } }

        /// <summary>按文件名查块序号：名字算出三个哈希，一个定起点，两个用来比对表项。
        /// 名字是对的才能查到。</summary>
        public int FindBlock(string name)
        {
            if (!Ok) return -1;
            uint ha = Hash(name, 0), hb = Hash(name, 1), hc = Hash(name, 2);
            // The start slot is ha masked with count-1, and probing steps one slot at a time, so
            // with 16 slots and a start of 14 it visits 14, 15, 0, 1 and so on. It stops at an
            // empty slot, a match on both check hashes, or after _hashCount probes; word 2 of the
            // entry is never compared.
            uint mask = _hashCount - 1;
            uint idx = ha & mask, start = 1;
            for (uint i = 0; i < _hashCount; i++)
            {
                uint p = idx * 4;
                uint a = _hash[p], b = _hash[p + 1], e = _hash[p + 3];
                if (a == FREE && b == FREE) return -1;       // 空位：没查到过
                if (a == hb && b == hc)
                {
                    if (e >= _blockCount) return -1;         // 防脏数据
                    return (int)e;
                }
                idx = (idx + start) & mask;
            }
            return -1;
        }

        public bool Has(string name) { return FindBlock(name) >= 0; }
        public int BlockCount { get { return (int)_blockCount; } }

        public bool BlockInfo(int bi, out long fsize, out uint flags)
        {
            // When the exists flag is clear, size and flags are still filled in but false is
            // returned.
            fsize = 0; flags = 0;
            if (!Ok || bi < 0 || bi >= (int)_blockCount) return false;
            fsize = _block[bi * 4 + 2];
            flags = _block[bi * 4 + 3];
            return (flags & F_EXISTS) != 0;
        }

        /// <summary>只读一个块的头部若干字节（目录扫描找模型用，不解压整文件）。</summary>
        public byte[] ReadBlockHead(int bi, int maxBytes) { string e; return ReadBlockData(bi, null, maxBytes, out e); }
        /// <summary>按块序号读（审计用）。</summary>
        public byte[] ReadBlock(int bi, out string err) { return ReadBlockData(bi, null, 0, out err); }
        /// <summary>按文件名读（解密和扇区解压要用到名字）。读不到返回 null。</summary>
        public byte[] Read(string name, out string err)
        {
            err = "";
            // An archive that failed to open reports its own Error.
            if (!Ok) { err = Error; return null; }
            int bi = FindBlock(name);
            if (bi < 0) return null;    // 没有
            return ReadBlockData(bi, name, 0, out err);
        }

        // 参照 NenMPQ ArchiveFile.Extract：流程是读 → 单块则解；否则若加密先解密 → 扇区解压。
        // 注意标志里有 FIXKEY 时密钥是 hash 再加上块偏移、再异或一遍（掉了这步就解不成）。
        // 能解就解出来，只有加密块没给名字时才放弃。maxBytes>0 是扫描模式：解够就停。
        byte[] ReadBlockData(int bi, string name, int maxBytes, out string err)
        {
            err = "";
            if (bi < 0 || bi >= (int)_blockCount) { err = "块序号越界"; return null; }
            uint off = _block[bi * 4], rsz = _block[bi * 4 + 1], fsz = _block[bi * 4 + 2], fl = _block[bi * 4 + 3];
            if ((fl & F_EXISTS) == 0) return null;     // 不存在
            // A zero-size file returns an empty array even when encrypted and unnamed.
            if (fsz == 0) return new byte[0];
            if ((fl & F_ENCRYPTED) != 0 && name == null) { err = "加密块（不知文件名，无法解密）"; return null; }
            if (rsz == 0 || rsz > 512 * 1024 * 1024) { err = "块大小异常"; return null; }
            var raw = ReadAt(_base + off, (int)rsz);
            if (raw == null) { err = "读块失败"; return null; }
            if (fsz > 512 * 1024 * 1024) { err = "文件过大(" + fsz + ")"; return null; }
            // ReadBlockHead and ReadBlock pass no name, so the key is 0, but encrypted blocks were
            // already refused above.
            uint key = name != null ? Hash(name.Substring(name.LastIndexOfAny(new[] { '\\', '/' }) + 1), 3) : 0;   // 密钥只取不带目录的文件名
            // C# binds + tighter than ^, so this is (key + off) ^ fsz.
            if (name != null && (fl & F_FIXKEY) != 0) key = key + off ^ fsz;

            if ((fl & F_SINGLE) != 0)                  // 数据直接连着，不是扇区包
            {
                if ((fl & F_ENCRYPTED) != 0) raw = DecryptBytes(raw, key);
                if ((fl & F_COMPRESS) == 0 || rsz >= fsz) return Trim(raw, (int)fsz);   // 没压小的原样存着，没有掩码字节
                if (raw.Length < 1) { err = "空块"; return null; }
                // 扫描模式只取头几百字节用来找模型，别为单个大块申请十几 MB 以上内存（会中断整次扫描）
                if (maxBytes > 0 && fsz > 16 << 20) { err = "单块过大，跳过扫描"; return null; }
                // The first byte is the compression mask and the rest is the compressed body,
                // inflated to fsz bytes.
                var data = new byte[raw.Length - 1];
                Buffer.BlockCopy(raw, 1, data, 0, data.Length);
                var r = Inflate(raw[0], data, (int)fsz);
                if (r == null) err = "压缩类型 " + raw[0] + " 不支持（PKWare/Huffman 等旧压缩）";
                return r;
            }
            if ((fl & F_COMPRESS) == 0)                // 未压缩
            {
                if ((fl & F_ENCRYPTED) != 0) raw = DecryptBytes(raw, key);
                return Trim(raw, (int)fsz);
            }
            // Ceiling division, e.g. fsz 10000 with 4096-byte sectors gives 3 sectors and 4 offset
            // words.
            uint sectors = ((uint)fsz + _sectorSize - 1) / _sectorSize;
            if ((sectors + 1) * 4 > raw.Length) { err = "扇区表越界"; return null; }
            var offs = new uint[sectors + 1];
            for (uint i = 0; i <= sectors; i++) offs[i] = BitConverter.ToUInt32(raw, (int)i * 4);
            // The offset table is decrypted with key-1, while sector i uses key+i.
            if ((fl & F_ENCRYPTED) != 0) Decrypt(offs, key - 1);
            int expLen = (int)(fsz > int.MaxValue ? int.MaxValue : fsz);
            // Only a capacity hint; scan mode caps it near maxBytes.
            var ms = new MemoryStream(maxBytes > 0 ? Math.Min(expLen, maxBytes + 64) : expLen);
            for (uint i = 0; i < sectors; i++)
            {
                // Offsets are relative to the start of raw and must be non-decreasing and inside
                // the block.
                if (offs[i] > offs[i + 1] || (long)offs[i + 1] > raw.Length) { err = "扇区偏移异常"; return null; }
                int len = (int)(offs[i + 1] - offs[i]);
                if (len < 1) { err = "空扇区"; return null; }
                var sec = new byte[len];
                Buffer.BlockCopy(raw, (int)offs[i], sec, 0, len);
                if ((fl & F_ENCRYPTED) != 0) sec = DecryptBytes(sec, key + i);
                byte mask = sec[0];
                var body = new byte[len - 1];
                Buffer.BlockCopy(sec, 1, body, 0, body.Length);
                // Each sector expects a full sector except the last, e.g. 10000 bytes gives 4096,
                // 4096 and then 10000-8192 = 1808.
                expLen = (int)Math.Min((long)_sectorSize, fsz - ms.Length);
                // A stored length not smaller than expected means the sector is raw, so the whole
                // sector is used including its first byte.
                var d = len < expLen ? Inflate(mask, body, expLen) : sec;   // 没压小的扇区原样存着，没有掩码字节
                if (d == null) { err = "扇区压缩类型 " + mask + " 不支持"; return null; }
                ms.Write(d, 0, d.Length);
                if (maxBytes > 0 && ms.Length >= maxBytes) break;   // 扫描模式：够用就停，别解完整个大文件
            }
            // Trim pads with zeros or truncates to fsz, so after an early scan stop the undecoded
            // tail is zeros.
            return Trim(ms.ToArray(), (int)fsz);
        }

        // 按掩码解压一段数据；只支持不压缩和 zlib
        static byte[] Inflate(byte mask, byte[] body, int expected)
        {
            // Mask 0 returns the body unchanged; any nonzero mask without bit 0x2 returns null.
            if (mask == 0) return body;                 // 不压缩
            // 注意：0x01 是 PKWare DCL "内爆"，不是 zlib，不能走 zlib 解。
            if ((mask & 0x2) != 0)                      // zlib（带少量补齐垃圾时走 raw）
            {
                // DeflateStream reads raw deflate, so the first try treats the whole body as raw
                // and the second skips two leading bytes; other mask bits alongside 0x2 are
                // ignored.
                var d = Deflate(body, 0);               // zlib
                if (d == null) d = Deflate(body, 2);    // 2 字节标准 zlib 头跳过后当 raw 流再试
                if (d == null) return null;
                // Short output is zero-padded and long output cut, so the result is exactly
                // expected bytes when expected is positive.
                if (expected > 0 && d.Length < expected) Array.Resize(ref d, expected);
                return expected > 0 ? Trim(d, expected) : d;
            }
            return null;
        }

        /// <summary>
        /// Null on any decompression exception or when skip leaves no data; the full output is
        /// collected in memory.
        /// </summary>
        static byte[] Deflate(byte[] body, int skip)
        {
            try
            {
                if (body.Length <= skip) return null;
                using (var src = new MemoryStream(body, skip, body.Length - skip))
                using (var ds = new DeflateStream(src, CompressionMode.Decompress))
                using (var dst = new MemoryStream())
                {
                    var buf = new byte[65536];
                    int n;
                    while ((n = ds.Read(buf, 0, buf.Length)) > 0) dst.Write(buf, 0, n);
                    return dst.ToArray();
                }
            }
            catch { return null; }
        }

        /// <summary>
        /// Only whole 4-byte words are decrypted and written back at their original offsets.
        /// </summary>
        static byte[] DecryptBytes(byte[] b, uint key)
        {
            var w = BytesToWords(b);
            Decrypt(w, key);
            var o = (byte[])b.Clone();     // 不满 4 字节的尾巴没加密，原样留着
            for (int i = 0; i < w.Length; i++) BitConverter.GetBytes(w[i]).CopyTo(o, i * 4);
            return o;
        }

        /// <summary>
        /// Returns the same array when the length already matches, otherwise a new zero-padded or
        /// truncated copy.
        /// </summary>
        static byte[] Trim(byte[] b, int len)
        {
            if (b.Length == len) return b;
            var r = new byte[len];
            Buffer.BlockCopy(b, 0, r, 0, Math.Min(len, b.Length));
            return r;
        }
    }
}
