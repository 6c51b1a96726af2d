using System;
using System.IO;
using System.Net;
using System.Text;

namespace VL {
    /// <summary>
    /// Plain HTTP for the launcher. Every call returns the status; 0 means no answer at all, and
    /// the body then holds the error's text.
    /// </summary>
    public static class Net {
        public static void Setup() {
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            // Updater runs 8 download workers against one server.
            ServicePointManager.DefaultConnectionLimit = Math.Max(ServicePointManager.DefaultConnectionLimit, 16);
        }

        public static int Send(string method, string url, string contentType, byte[] data, string auth, out byte[] body, int timeoutMs) {
            string enc;
            return Send(method, url, contentType, data, auth, out body, out enc, null, timeoutMs);
        }

        /// <summary>
        /// headers are "Name: value" lines. enc is the answer's X-Enc header, "deflate" when the
        /// server compressed it for "X-Accept-Enc: deflate".
        /// </summary>
        public static int Send(string method, string url, string contentType, byte[] data, string auth, out byte[] body, out string enc, string[] headers, int timeoutMs) {
            body = new byte[0];
            enc = "";
            try {
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
                req.Method = method;
                req.Timeout = timeoutMs;
                req.ReadWriteTimeout = timeoutMs;
                if (auth != null) req.Headers["Authorization"] = auth;
                if (headers != null) foreach (string h in headers) {
                    int c = h.IndexOf(':');
                    req.Headers[h.Substring(0, c).Trim()] = h.Substring(c + 1).Trim();
                }
                if (data != null) {
                    req.ContentType = contentType ?? "application/octet-stream";
                    req.ContentLength = data.Length;
                    using (Stream s = req.GetRequestStream()) s.Write(data, 0, data.Length);
                }
                HttpWebResponse resp;
                try { resp = (HttpWebResponse)req.GetResponse(); }
                catch (WebException we) {
                    // An error status is still an answer, with its code and body.
                    resp = we.Response as HttpWebResponse;
                    if (resp == null) throw;
                }
                using (resp) {
                    enc = resp.Headers["X-Enc"] ?? "";
                    using (Stream s = resp.GetResponseStream())
                    using (MemoryStream ms = new MemoryStream()) {
                        s.CopyTo(ms);
                        body = ms.ToArray();
                    }
                    return (int)resp.StatusCode;
                }
            } catch (Exception e) {
                body = Encoding.UTF8.GetBytes(e.Message);
                enc = "";
                return 0;
            }
        }

        public static string Text(byte[] body) { return body == null ? "" : Encoding.UTF8.GetString(body); }
    }
}
