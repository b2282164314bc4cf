/*
 * Sends one HTTP request to a scanner and packs the status, content type, Location header, full
 * body, elapsed time and any transport error into an HttpResult, logging each exchange. A static
 * constructor sets process-wide ServicePointManager options before the first request. HTTP error
 * statuses come back as normal results with their bodies. Only failures with no response at all
 * become Status -1 with Error set.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace VelmeRio.Core.Escl {
    /// <summary>
    /// Low-level HTTP(S) POST with eSCL-safe defaults: no Expect:100-continue, keep-alive off,
    /// TLS 1.3/1.2 (+1.1/1.0 fallback for old printers), self-signed certificates accepted (SANE
    /// default: verification disabled), traffic logged at Debug level.
    /// </summary>
    public static class EsclHttp {
        static EsclHttp() {
            // If the runtime rejects Tls13, the assignment throws and the catch sets the list
            // again without it.
            try { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls13 | SecurityProtocolType.Tls12 | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls; }
            catch { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls; }
            // This is process-wide, so it applies to every request made through
            // ServicePointManager, not only to eSCL ones.
            ServicePointManager.Expect100Continue = false;
        }

        public static HttpResult Send(string method, string url, string body, int timeoutMs, bool logBody = true) {
            var sw = Stopwatch.StartNew();
            var result = new HttpResult();
            HttpWebResponse resp = null;
            try {
                var req = (HttpWebRequest)WebRequest.Create(url);
                req.Method = method;
                req.KeepAlive = false;
                // The same limit covers waiting for the response and each read or write on the
                // request and response streams.
                req.Timeout = timeoutMs;
                req.ReadWriteTimeout = timeoutMs;
                req.Proxy = null;               // direct; a TLS-inspecting proxy would break eSCL
                // Redirects are not followed, so a Location header reaches the caller through
                // result.Location.
                req.AllowAutoRedirect = false;
                req.UserAgent = "VelmeRio/" + Log.AppVersion;
                req.ServerCertificateValidationCallback = (s, cert, chain, errors) => true; // self-signed → yes, that's the protocol

                if (body != null) {
                    // The body is UTF-8 encoded once, so ContentLength is the byte count, not the
                    // character count.
                    byte[] data = Encoding.UTF8.GetBytes(body);
                    req.ContentType = "text/xml";
                    req.ContentLength = data.Length;
                    using (var os = req.GetRequestStream()) os.Write(data, 0, data.Length);
                    if (logBody) Log.Block(LogLevel.Debug, "escl", method + " " + url + " body:", body, 6000);
                }
                try { resp = (HttpWebResponse)req.GetResponse(); }
                catch (WebException we) when (we.Response is HttpWebResponse hr) { resp = hr; } // 404/409/503 still carry bodies we need
                // Status is set before the body is read; if reading then throws, the outer catch
                // overwrites it with -1.
                result.Status = (int)resp.StatusCode;
                result.ContentType = resp.ContentType ?? "";
                result.Location = resp.Headers["Location"];
                using (var rs = resp.GetResponseStream())
                using (var ms = new MemoryStream()) { rs.CopyTo(ms); result.Body = ms.ToArray(); }
            } catch (WebException we) {
                result.Status = -1;
                result.Error = we.Status + ": " + we.Message;
            } catch (Exception ex) {
                result.Status = -1;
                result.Error = ex.GetType().Name + ": " + ex.Message;
            } finally {
                // The finally block runs on success and on failure, so the response is closed and
                // Ms records the elapsed time either way.
                if (resp != null) resp.Close();
                result.Ms = sw.ElapsedMilliseconds;
            }
            // Body.Length is only touched when Status is non-negative, which here means the body
            // was copied in full.
            string line = method + " " + url + " -> " + (result.Status < 0
                ? "ERROR " + result.Error
                : result.Status + " " + result.ContentType + " " + result.Body.Length + " B")
                + (result.Location != null ? " Location=" + result.Location : "")
                + " (" + result.Ms + " ms)";
            Log.D("escl", line);
            if (logBody && result.Status >= 0 && result.IsXml && result.Body.Length > 0)
                Log.Block(LogLevel.Debug, "escl", "  response body:", result.Text, 3000);
            return result;
        }
    }
}
