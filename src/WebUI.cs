/*
 * Serves HTML reports and an edit API over HTTP on a loopback port chosen by the OS. An accept
 * loop on a background thread hands each connection to the thread pool. The handler reads the
 * request, checks the Host and Origin headers, then answers one request and closes the connection.
 * Reports are WebSession objects registered through Add and addressed by their list position. Page
 * rendering and edit operations run their session's delegates while holding the Sync lock, so they
 * never overlap.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace War3MapCheck
{
    // 本地交互服务。请求在线程池里处理，共享状态用 Sync 锁住。
    class WebSession
    {
        /// <summary>
        /// Set by WebUi.Add to the session's position in the list. That position forms the
        /// /r/&lt;n&gt;/ path and the "s" form field that edit requests send back.
        /// </summary>
        public int Index;
        public string Title = "";
        public string ProfileName = "";
        public List<Finding> Cards = new List<Finding>();
        /// <summary>
        /// Each delegate falls back to a harmless default, so a session missing a handler renders
        /// an empty page or answers edits with a failure result instead of throwing.
        /// </summary>
        public Func<string> Render = delegate { return ""; };
        public Func<int, string, WebResult> AddExempt = delegate { return WebUi.Fail("未实现"); };
        public Func<string, WebResult> DelExempt = delegate { return WebUi.Fail("未实现"); };
        public Func<string, string, WebResult> AddKind = delegate { return WebUi.Fail("未实现"); };
        public Func<string, WebResult> DelKind = delegate { return WebUi.Fail("未实现"); };
    }

    class WebResult
    {
        /// <summary>
        /// Sent back to the page as a JSON object with ok and msg fields by Json.
        /// </summary>
        public bool Ok;
        public string Msg = "";
    }

    static class WebUi
    {
        // 多报告交互：线程池并发处理请求
        static readonly object Sync = new object();
        static readonly List<WebSession> Sess = new List<WebSession>();
        /// <summary>
        /// Number of registered reports; this also decides whether the root path redirects or lists
        /// them.
        /// </summary>
        public static int Count { get { return Sess.Count; } }

        public static WebSession Add(WebSession s)
        {
            // The index is taken and the session appended under the same lock, so concurrent Add
            // calls never get the same index.
            lock (Sync) { s.Index = Sess.Count; Sess.Add(s); }
            return s;
        }
        public static int Port = 0;
        static TcpListener _ls;

        public static bool Start()
        {
            try
            {
                // Binding port 0 on the loopback address lets the OS pick a free port, which is
                // read back into Port. UrlRoot, ApiUrl and UrlFor are valid only after this
                // succeeds.
                TcpListener l = new TcpListener(IPAddress.Loopback, 0);
                l.Start();
                _ls = l;
                Port = ((IPEndPoint)l.LocalEndpoint).Port;
                // The accept loop runs on a background thread, so it does not keep the process
                // alive once the main program ends.
                new Thread(delegate() { Loop(l); }) { IsBackground = true, Name = "webui" }.Start();
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine("[提示] 本地交互服务启动失败（" + ex.Message + "），本次改为直接打开 html 文件。");
                return false;
            }
        }

        // 多报告：URL 只到工具根（列表页），每份报告自己一条路径 /r/<序号>/
        public static string UrlRoot { get { return "http://127.0.0.1:" + Port + "/"; } }
        public static string ApiUrl { get { return "http://127.0.0.1:" + Port + "/api/exempt"; } }
        public static string UrlFor(WebSession s) { return "http://127.0.0.1:" + Port + "/r/" + s.Index + "/"; }

        static void Loop(TcpListener l)
        {
            while (true)
            {
                TcpClient c;
                // Any accept error ends the loop. Each accepted client is closed in the finally
                // below, whether or not Handle succeeded.
                try { c = l.AcceptTcpClient(); }
                catch { break; }                    // 监听停止时走到这里
                ThreadPool.QueueUserWorkItem(delegate(object o)
                {
                    try { Handle(c); }
                    catch { /* 单次请求失败不能带崩整个工具 */ }
                    finally { try { c.Close(); } catch { } }
                });
            }
        }

        // 一条连接收完整个请求头再处理（TCP 是流，一次 Read 读到几百字节也属正常）。
        static void Handle(TcpClient c)
        {
            // A client that sends nothing for 20 s makes Read throw, which drops the connection
            // instead of tying up a pool thread.
            try { c.ReceiveTimeout = 20000; } catch { }
            NetworkStream ns = c.GetStream();
            byte[] buf = new byte[65536];
            MemoryStream ms = new MemoryStream();
            int headEnd = -1;
            while (true)
            {
                int r;
                try { r = ns.Read(buf, 0, buf.Length); }
                catch { return; }                   // 读超时 / 对端断开
                if (r <= 0) return;
                ms.Write(buf, 0, r);
                // 头/正文边界：CRLF CRLF。
                byte[] arr = ms.GetBuffer();
                int len = (int)ms.Length;
                // The whole buffer is searched again after each read, so a CRLF CRLF split across
                // two reads is still found. headEnd is the offset of the first body byte.
                for (int i = 0; i + 3 < len; i++)
                {
                    if (arr[i] == 13 && arr[i + 1] == 10 && arr[i + 2] == 13 && arr[i + 3] == 10)
                    { headEnd = i + 4; break; }
                }
                if (headEnd >= 0) break;
                // Ends the connection when 1 MiB has arrived without a complete header block.
                if (len > 1048576) return;          // 超过 1 MiB 还没看到头尾分隔，直接断
            }
            byte[] raw = ms.GetBuffer();
            string head = Encoding.UTF8.GetString(raw, 0, headEnd);
            string[] lines = head.Replace("\r\n", "\n").Split('\n');
            // The request line is split on spaces into method and target. A line with fewer than
            // two parts closes the connection with no reply.
            string[] first = (lines.Length > 0 ? lines[0] : "").Split(' ');
            if (first.Length < 2) return;
            string method = first[0].ToUpperInvariant();
            string url = first[1];
            int contentLength = 0;
            string host = "", origin = "";
            for (int i = 1; i < lines.Length; i++)
            {
                int colon = lines[i].IndexOf(':');
                if (colon < 0) continue;
                string hk = lines[i].Substring(0, colon).Trim().ToLowerInvariant();
                string hv = lines[i].Substring(colon + 1).Trim();
                // A missing or non-numeric Content-Length leaves contentLength at 0, and then no
                // body is read.
                if (hk == "content-length") int.TryParse(hv, out contentLength);
                else if (hk == "host") host = hv;
                else if (hk == "origin") origin = hv;
            }
            // 只认 127.0.0.1 / localhost 的 Host 头。
            if (!host.StartsWith("127.0.0.1:", StringComparison.Ordinal) &&
                !host.StartsWith("localhost:", StringComparison.OrdinalIgnoreCase))
            {
                // A Host header without a port, such as plain localhost, fails both prefix tests
                // and gets this 403, as does any other host name.
                SendText(c, "403 Forbidden", "text/plain; charset=utf-8", "本服务只对 127.0.0.1 提供");
                return;
            }
            // 浏览器里别的网页也能向本机端口发 POST，但会带上它自己的 Origin：改档案只认本服务自己的报告页
            if (method == "POST" && origin.Length > 0 && origin != "http://127.0.0.1:" + Port &&
                !origin.Equals("http://localhost:" + Port, StringComparison.OrdinalIgnoreCase))
            {
                // Only POSTs that carry an Origin header are checked. A POST with no Origin header
                // goes on to routing.
                SendText(c, "403 Forbidden", "text/plain; charset=utf-8", "只接受本服务报告页发来的修改");
                return;
            }
            // url 可能带 query string，路由只匹配路径部分
            string path = url;
            int qm = path.IndexOf('?');
            if (qm >= 0) path = path.Substring(0, qm);

            // 读齐请求正文
            byte[] body = new byte[0];
            if (contentLength > 0 && method == "POST")
            {
                MemoryStream bs = new MemoryStream();
                // Body bytes that arrived in the same reads as the headers are taken from the
                // header buffer first; the rest is read from the socket.
                int have = (int)ms.Length - headEnd;
                if (have > 0) bs.Write(raw, headEnd, have);
                // Reading stops at Content-Length, on timeout, or when the peer closes, so a
                // cut-off request gives a shorter body rather than an error.
                while (bs.Length < contentLength)
                {
                    int r;
                    try { r = ns.Read(buf, 0, buf.Length); }
                    catch { break; }
                    if (r <= 0) break;
                    bs.Write(buf, 0, r);
                }
                body = bs.ToArray();
            }

            // The root path is served for any method. With no sessions it answers 404, with
            // exactly one it redirects, and otherwise it lists every report.
            if (path == "/" || path.Length == 0)
            {
                // 只有一份报告就直接跳过去；多份则出一个列表页。
                lock (Sync)
                {
                    if (Sess.Count == 0) { SendText(c, "404 Not Found", "text/plain; charset=utf-8", "没有报告"); return; }
                    if (Sess.Count == 1) { SendRedirect(c, "/r/0/"); return; }
                    StringBuilder li = new StringBuilder();
                    li.Append("<!DOCTYPE html><html lang=\"zh-CN\"><head><meta charset=\"utf-8\"><title>检查报告列表</title>")
                      .Append("<style>body{font-family:'Microsoft YaHei',sans-serif;background:#f5f6f8;color:#222;margin:0;padding:26px 30px;line-height:1.9}")
                      .Append("a{color:#0b5cad;text-decoration:none}a:hover{text-decoration:underline}h1{font-size:20px}</style></head><body><h1>本次共 ")
                      .Append(Sess.Count).Append(" 份报告</h1><ul>");
                    foreach (WebSession s in Sess)
                        li.Append("<li><a href=\"/r/").Append(s.Index).Append("/\">").Append(Reporter.E(s.Title)).Append("</a></li>");
                    li.Append("</ul></body></html>");
                    SendText(c, "200 OK", "text/html; charset=utf-8", li.ToString());
                }
            }
            else if (method == "GET" && path.StartsWith("/r/", StringComparison.Ordinal))
            {
                int idx = -1;
                int.TryParse(path.Substring(3).TrimEnd('/'), out idx);
                WebSession s = null;
                // The session is fetched under the lock because Add may be growing the list at the
                // same time.
                lock (Sync) { if (idx >= 0 && idx < Sess.Count) s = Sess[idx]; }
                if (s == null) { SendText(c, "404 Not Found", "text/plain; charset=utf-8", "报告不存在"); return; }
                string html;
                // Rendering also holds the lock, so a page never reflects an edit that is only
                // half applied.
                lock (Sync) { html = s.Render(); }
                SendText(c, "200 OK", "text/html; charset=utf-8", html);
            }
            else if (method == "POST" && path == "/api/exempt")
            {
                Dictionary<string, string> q = Form(Encoding.UTF8.GetString(body));
                WebResult r;
                lock (Sync)
                {
                    // A missing or invalid "s" field parses to 0 and targets the first report. An
                    // index outside the list gets the stale-page failure.
                    int sidx = 0; int.TryParse(Get(q, "s"), out sidx);
                    WebSession s = (sidx >= 0 && sidx < Sess.Count) ? Sess[sidx] : null;
                    if (s == null) r = Fail("页面和工具对不上（工具可能重启过），刷新一下报告页");
                    else if (Get(q, "op") == "add")
                    {
                        int idx = -1; int.TryParse(Get(q, "idx"), out idx);
                        r = s.AddExempt(idx, Get(q, "rsn"));
                    }
                    else if (Get(q, "op") == "del") r = s.DelExempt(Get(q, "exid"));
                    else if (Get(q, "op") == "addkind") r = s.AddKind(Get(q, "kind"), Get(q, "rsn"));
                    else if (Get(q, "op") == "delkind") r = s.DelKind(Get(q, "kind"));
                    else r = Fail("未知操作");
                }
                // Edit results always come back as 200 with a JSON body; success or failure is
                // carried in the ok field.
                SendText(c, "200 OK", "application/json; charset=utf-8", Json(r));
            }
            else
                SendText(c, "404 Not Found", "text/plain; charset=utf-8", "not found");
        }

        // ---------------------------------------------------------------- 请求件
        static Dictionary<string, string> Form(string b)
        {
            // Decodes application/x-www-form-urlencoded text. A '+' becomes a space before
            // percent-decoding, so "rsn=a+b%21" yields rsn = "a b!". A pair without '=' maps its
            // key to an empty string.
            Dictionary<string, string> d = new Dictionary<string, string>(StringComparer.Ordinal);
            if (b.Length == 0) return d;
            foreach (string kv in b.Split('&'))
            {
                if (kv.Length == 0) continue;
                int e = kv.IndexOf('=');
                string k = e < 0 ? kv : kv.Substring(0, e);
                string v = e < 0 ? "" : kv.Substring(e + 1);
                try { k = Uri.UnescapeDataString(k.Replace('+', ' ')); }
                catch { /* 客户端喂坏的百分号编码，保留原样 */ }
                try { v = Uri.UnescapeDataString(v.Replace('+', ' ')); }
                catch { }
                // A repeated key overwrites the earlier value, so the last one wins.
                d[k] = v;
            }
            return d;
        }
        static string Get(Dictionary<string, string> d, string k)
        {
            // Missing keys read as an empty string, so handlers never receive null.
            string v; return d.TryGetValue(k, out v) ? v : "";
        }

        // ---------------------------------------------------------------- 回包
        static string Json(WebResult r) { return "{\"ok\":" + (r.Ok ? "true" : "false") + ",\"msg\":\"" + Js(r.Msg) + "\"}"; }
        /// <summary>
        /// Escapes quotes and backslashes for a JSON string, turns CR and LF into spaces and drops
        /// other control characters below 0x20. For example a"b + newline + c becomes a\"b c.
        /// </summary>
        static string Js(string t)
        {
            StringBuilder b = new StringBuilder();
            foreach (char ch in t)
            {
                if (ch == '"' || ch == '\\') b.Append('\\').Append(ch);
                else if (ch == '\r' || ch == '\n') b.Append(' ');
                else if (ch >= 0x20) b.Append(ch);
            }
            return b.ToString();
        }
        public static WebResult Ok(string m) { return new WebResult { Ok = true, Msg = m }; }
        public static WebResult Fail(string m) { return new WebResult { Ok = false, Msg = m }; }

        static void SendRedirect(TcpClient c, string loc)
        {
            // A redirect with an empty body that also closes the connection, matching SendText,
            // since every connection serves a single request.
            string s = "HTTP/1.1 302 Found\r\nLocation: " + loc + "\r\nContent-Length: 0\r\nCache-Control: no-store\r\nConnection: close\r\n\r\n";
            byte[] b = Encoding.ASCII.GetBytes(s);
            NetworkStream ns = c.GetStream(); ns.Write(b, 0, b.Length); ns.Flush();
        }

        static void SendText(TcpClient c, string status, string ct, string body)
        {
            // Content-Length is the UTF-8 byte count, not the character count. For example "没有报告"
            // is 4 characters but 12 bytes.
            byte[] bb = Encoding.UTF8.GetBytes(body);
            string head = "HTTP/1.1 " + status + "\r\nContent-Type: " + ct + "\r\n"
                        + "Content-Length: " + bb.Length + "\r\nCache-Control: no-store\r\nConnection: close\r\n\r\n";
            NetworkStream ns = c.GetStream();
            byte[] hb = Encoding.ASCII.GetBytes(head);
            ns.Write(hb, 0, hb.Length);
            // 正文分块写出
            int off = 0;
            // The body is written in pieces of at most 64 KiB; the bytes sent are the same as with
            // a single write.
            const int CHUNK = 65536;
            while (off < bb.Length)
            {
                int k = Math.Min(CHUNK, bb.Length - off);
                ns.Write(bb, off, k);
                off += k;
            }
            ns.Flush();
        }
    }
}
