/*
 * Talks to the menu server's integration REST endpoints through HttpWebRequest: it obtains a
 * bearer token, then lists, creates, updates and deletes products under the menu's guid. Every
 * product operation first calls EnsureToken, so the cached _token and _tokenExpiry are state that
 * each request relies on. Create and update turn a ProductDto into a hand-built multipart body;
 * the token call sends JSON and delete sends no body. Apart from argument checks, failures come
 * back as failed ApiResults and are stored in LastError, and HTTP errors are also appended to a
 * log file in the application's base directory.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

namespace ATHENA.Integration
{
    /// <summary>
    /// Menü sistemine REST API üzerinden ürün aktarımı yapan istemci.
    /// </summary>
    public sealed class MenuApiClient
    {
        private readonly string _baseUrl;
        private readonly string _guid;
        private readonly string _userName;
        private readonly string _password;

        /// <summary>
        /// Set only by a successful RefreshToken and sent as the bearer header by AddAuthHeader; it
        /// stays null until the first token call.
        /// </summary>
        private string _token;
        /// <summary>
        /// UTC time after which HasValidToken reports false and EnsureToken fetches a new token.
        /// </summary>
        private DateTime _tokenExpiry;

        public string BaseUrl => _baseUrl;
        public string MenuGuid => _guid;
        public bool HasValidToken => !string.IsNullOrEmpty(_token) && DateTime.UtcNow < _tokenExpiry;
        /// <summary>
        /// Holds the most recent failure from the token, list, create, update or delete calls; it
        /// is not cleared by later successes.
        /// </summary>
        public ApiError LastError { get; private set; }

        // ---------------- Constructor & Factory ----------------

        private MenuApiClient(string baseUrl, string guid, string userName, string password)
        {
            if (string.IsNullOrEmpty(baseUrl)) throw new ArgumentNullException("baseUrl");
            if (string.IsNullOrEmpty(guid)) throw new ArgumentNullException("guid");

            _baseUrl = baseUrl.TrimEnd('/');
            _guid = guid;
            _userName = userName ?? "";
            _password = password ?? "";

            // ServicePointManager settings are static and affect every HttpWebRequest in the
            // AppDomain, not only this client's; the empty catch lets construction continue where
            // setting the protocol throws.
            try { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12; }
            catch { /* eski framework'te uyarı sessizce geçilir */ }
            // With Expect100Continue off, POST bodies are sent at once instead of waiting for a
            // 100-Continue reply from the server.
            ServicePointManager.Expect100Continue = false;
        }

        public static MenuApiClient Create(string baseUrl, string guid, string userName, string password)
        {
            return new MenuApiClient(baseUrl, guid, userName, password);
        }

        /// <summary>
        /// Lokal menu.dat dosyasından bilgileri okuyarak istemci oluşturur.
        /// </summary>
        public static MenuApiClient FromMenuDat(string baseUrl, string menuDatPath = null)
        {
            // Without an explicit path, menu.dat is looked up in the application's base directory.
            string path = menuDatPath ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "menu.dat");
            if (!File.Exists(path))
                throw new FileNotFoundException("menu.dat bulunamadı: " + path);

            string encrypted = File.ReadAllText(path);
            string decrypted = CryptoHelper.Decrypt(encrypted);

            string guid = null, user = null, pass = null;
            // The decrypted text is read as key=value lines; carriage returns are removed first so
            // both CRLF and LF line endings split cleanly.
            foreach (var line in decrypted.Replace("\r", "").Split('\n'))
            {
                int idx = line.IndexOf('=');
                // Skips lines without '=' (idx -1) and lines starting with '=' (idx 0), since
                // neither has a key.
                if (idx <= 0) continue;
                // Keys are trimmed and lowercased while values are kept as written; " GUID =abc"
                // gives key "guid" and value "abc", and a repeated key overwrites the earlier one.
                var key = line.Substring(0, idx).Trim().ToLowerInvariant();
                var val = line.Substring(idx + 1);
                switch (key)
                {
                    case "guid": guid = val; break;
                    case "user": user = val; break;
                    case "pass": pass = val; break;
                }
            }

            // Only the guid is required; a missing user or pass is passed as null and becomes an
            // empty string in the constructor.
            if (string.IsNullOrEmpty(guid))
                throw new InvalidDataException("menu.dat içinde Guid bulunamadı.");

            return new MenuApiClient(baseUrl, guid, user, pass);
        }

        // ---------------- Auth ----------------

        public ApiResult<string> EnsureToken(int hours = 24)
        {
            // Reuses the cached token while it is valid; otherwise a network call is made through
            // RefreshToken.
            if (HasValidToken) return ApiResult<string>.Success(_token);
            return RefreshToken(hours);
        }

        public ApiResult<string> RefreshToken(int hours = 24)
        {
            try
            {
                // Posts guid, credentials and the requested lifetime in hours as a JSON object,
                // and expects a JSON object with a "token" member back.
                string url = _baseUrl + "/api/integration/token";
                var req = CreateRequest(url, "POST");
                req.ContentType = "application/json; charset=utf-8";

                var serializer = new JavaScriptSerializer();
                string body = serializer.Serialize(new Dictionary<string, object>
                {
                    { "guid", _guid },
                    { "kullanıcı", _userName },
                    { "şifre", _password },
                    { "hours", hours }
                });

                WriteRequestBody(req, body);

                using (var resp = (HttpWebResponse)req.GetResponse())
                {
                    string json = ReadResponseBody(resp);
                    var dict = serializer.Deserialize<Dictionary<string, object>>(json);

                    // A 2xx reply whose JSON is null or lacks "token" is a failure with status 0,
                    // and the raw reply text is kept in the message.
                    if (dict == null || !dict.ContainsKey("token"))
                    {
                        LastError = new ApiError(0, "Token yanıtı geçersiz: " + json);
                        return ApiResult<string>.Fail(LastError);
                    }

                    _token = Convert.ToString(dict["token"]);
                    // Expiry is set five minutes before the requested lifetime ends, so a token is
                    // replaced before the server would reject it; hours = 24 gives 23 h 55 min,
                    // and hours = 0 leaves the token already expired for HasValidToken.
                    _tokenExpiry = DateTime.UtcNow.AddHours(hours).AddMinutes(-5);
                    return ApiResult<string>.Success(_token);
                }
            }
            catch (WebException wex)
            {
                // WebException covers HTTP error statuses as well as connection failures and
                // timeouts; ParseWebException extracts the status and body when a response exists.
                LastError = ParseWebException("Token", wex);
                return ApiResult<string>.Fail(LastError);
            }
            catch (Exception ex)
            {
                LastError = new ApiError(0, "Token hatası: " + ex.Message);
                return ApiResult<string>.Fail(LastError);
            }
        }

        // ---------------- Liste & CRUD ----------------

        /// <summary>Sunucudaki tüm ürünleri getirir.</summary>
        public ApiResult<List<ProductRow>> GetProducts()
        {
            // A failed token call is returned with its own error and LastError is not touched
            // here, since RefreshToken has already set it.
            var tok = EnsureToken();
            if (!tok.Ok) return ApiResult<List<ProductRow>>.Fail(tok.Error);

            try
            {
                string url = _baseUrl + "/api/integration/" + _guid + "/products/list";
                var req = CreateRequest(url, "GET");
                AddAuthHeader(req);

                using (var resp = (HttpWebResponse)req.GetResponse())
                {
                    string json = ReadResponseBody(resp);
                    var ser = new JavaScriptSerializer();
                    // The reply is expected to be a JSON array whose member names match
                    // ProductRow's properties; a null result becomes an empty list so callers can
                    // enumerate it without a null check.
                    var list = ser.Deserialize<List<ProductRow>>(json);
                    return ApiResult<List<ProductRow>>.Success(list ?? new List<ProductRow>());
                }
            }
            catch (WebException wex)
            {
                LastError = ParseWebException("GetProducts", wex);
                return ApiResult<List<ProductRow>>.Fail(LastError);
            }
            catch (Exception ex)
            {
                LastError = new ApiError(0, "Liste hatası: " + ex.Message);
                return ApiResult<List<ProductRow>>.Fail(LastError);
            }
        }

        /// <summary>Tek ürün ekler.</summary>
        public ApiResult<long> CreateProduct(ProductDto product)
        {
            if (product == null) throw new ArgumentNullException("product");
            // An empty name fails locally with status 400 and makes no request; LastError is not
            // set on this path.
            if (string.IsNullOrEmpty(product.UrunAdi))
                return ApiResult<long>.Fail(new ApiError(400, "Ürün adı boş olamaz"));

            var tok = EnsureToken();
            if (!tok.Ok) return ApiResult<long>.Fail(tok.Error);

            try
            {
                string url = _baseUrl + "/api/integration/" + _guid + "/products";
                // Each call gets a new boundary derived from the current ticks; BuildMultipartBody
                // must use the same string as the Content-Type header.
                string boundary = GenerateBoundary();
                var req = CreateRequest(url, "POST");
                req.ContentType = "multipart/form-data; boundary=" + boundary;
                AddAuthHeader(req);

                byte[] body = BuildMultipartBody(boundary, product);
                // ContentLength is set from the complete body before the request stream is opened,
                // because HttpWebRequest requires the length before writing.
                req.ContentLength = body.Length;

                using (var stream = req.GetRequestStream())
                    stream.Write(body, 0, body.Length);

                using (var resp = (HttpWebResponse)req.GetResponse())
                {
                    string json = ReadResponseBody(resp);
                    var ser = new JavaScriptSerializer();
                    var dict = ser.Deserialize<Dictionary<string, object>>(json);

                    // When the reply has no "id" or it does not parse as a long, the call still
                    // succeeds with id 0, so 0 means "created, id unknown".
                    long id = 0;
                    if (dict != null && dict.ContainsKey("id"))
                        long.TryParse(Convert.ToString(dict["id"]), out id);
                    return ApiResult<long>.Success(id);
                }
            }
            catch (WebException wex)
            {
                LastError = ParseWebException("CreateProduct", wex);
                return ApiResult<long>.Fail(LastError);
            }
            catch (Exception ex)
            {
                LastError = new ApiError(0, "Ürün oluşturma hatası: " + ex.Message);
                return ApiResult<long>.Fail(LastError);
            }
        }

        /// <summary>Mevcut ürünü günceller.</summary>
        public ApiResult<bool> UpdateProduct(long productId, ProductDto product)
        {
            if (product == null) throw new ArgumentNullException("product");

            var tok = EnsureToken();
            if (!tok.Ok) return ApiResult<bool>.Fail(tok.Error);

            try
            {
                // Updates also use POST, to /products/{id}, and send the same multipart fields as
                // create.
                string url = _baseUrl + "/api/integration/" + _guid + "/products/" + productId;
                string boundary = GenerateBoundary();
                var req = CreateRequest(url, "POST");
                req.ContentType = "multipart/form-data; boundary=" + boundary;
                AddAuthHeader(req);

                byte[] body = BuildMultipartBody(boundary, product);
                req.ContentLength = body.Length;

                using (var stream = req.GetRequestStream())
                    stream.Write(body, 0, body.Length);

                // Only 200 and 204 give true; any other non-error status gives Ok with false and
                // leaves LastError unchanged.
                using (var resp = (HttpWebResponse)req.GetResponse())
                    return ApiResult<bool>.Success(
                        resp.StatusCode == HttpStatusCode.OK ||
                        resp.StatusCode == HttpStatusCode.NoContent);
            }
            catch (WebException wex)
            {
                LastError = ParseWebException("UpdateProduct", wex);
                return ApiResult<bool>.Fail(LastError);
            }
            catch (Exception ex)
            {
                LastError = new ApiError(0, "Güncelleme hatası: " + ex.Message);
                return ApiResult<bool>.Fail(LastError);
            }
        }

        /// <summary>Ürünü siler.</summary>
        public ApiResult<bool> DeleteProduct(long productId)
        {
            var tok = EnsureToken();
            if (!tok.Ok) return ApiResult<bool>.Fail(tok.Error);

            try
            {
                // Deletion is a bodiless POST to /products/{id}/delete.
                string url = _baseUrl + "/api/integration/" + _guid + "/products/" + productId + "/delete";
                var req = CreateRequest(url, "POST");
                AddAuthHeader(req);
                // The POST has no body; Content-Length: 0 is set so that runtimes which would
                // otherwise leave the header out do not get 411 Length Required.
                req.ContentLength = 0;

                using (var resp = (HttpWebResponse)req.GetResponse())
                    return ApiResult<bool>.Success(
                        resp.StatusCode == HttpStatusCode.OK ||
                        resp.StatusCode == HttpStatusCode.NoContent);
            }
            catch (WebException wex)
            {
                var httpResp = wex.Response as HttpWebResponse;
                // A 404 is treated as "already gone": the result is Ok with Data false, and no
                // error is logged or stored.
                if (httpResp != null && httpResp.StatusCode == HttpStatusCode.NotFound)
                {
                    // The error response is closed here because this branch does not read its
                    // stream, which would otherwise hold the connection open.
                    httpResp.Close();
                    return ApiResult<bool>.Success(false);
                }

                LastError = ParseWebException("DeleteProduct", wex);
                return ApiResult<bool>.Fail(LastError);
            }
            catch (Exception ex)
            {
                LastError = new ApiError(0, "Silme hatası: " + ex.Message);
                return ApiResult<bool>.Fail(LastError);
            }
        }

        /// <summary>Tüm ürünleri siler (dikkatli kullan).</summary>
        public ApiResult<int> DeleteAllProducts()
        {
            // Works from the current server list, one delete request per product, and stops only
            // if the list itself cannot be fetched.
            var products = GetProducts();
            if (!products.Ok) return ApiResult<int>.Fail(products.Error);

            int count = 0;
            foreach (var p in products.Data)
            {
                var del = DeleteProduct(p.ID);
                // Only deletes answered with 200 or 204 are counted; 404s and failures are passed
                // over without stopping the loop.
                if (del.Ok && del.Data) count++;
            }
            return ApiResult<int>.Success(count);
        }

        // ---------------- Helpers ----------------

        private HttpWebRequest CreateRequest(string url, string method)
        {
            var req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = method;
            req.Accept = "application/json";
            req.UserAgent = "ATHENA-Client/2.0";
            // KeepAlive is off, so each request opens and closes its own connection.
            req.KeepAlive = false;
            req.PreAuthenticate = true;
            // Timeout is in milliseconds, so each request waits at most 30 seconds for the server.
            req.Timeout = 30000;
            return req;
        }

        private void AddAuthHeader(HttpWebRequest req)
        {
            // With no token yet, the request is sent with no Authorization header at all.
            if (!string.IsNullOrEmpty(_token))
                req.Headers[HttpRequestHeader.Authorization] = "Bearer " + _token;
        }

        private void WriteRequestBody(HttpWebRequest req, string body)
        {
            byte[] data = Encoding.UTF8.GetBytes(body);
            // ContentLength counts UTF-8 bytes, not characters; Turkish letters such as "ş" take
            // two bytes each.
            req.ContentLength = data.Length;
            using (var s = req.GetRequestStream())
                s.Write(data, 0, data.Length);
        }

        private string ReadResponseBody(HttpWebResponse resp)
        {
            // The response is decoded as UTF-8 whatever charset the server declares.
            using (var sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                return sr.ReadToEnd();
        }

        private string GenerateBoundary()
        {
            // Ticks in hex give a boundary such as "----ATHENA8dc1f2a3b4c5d6e" that changes on
            // every call.
            return "----ATHENA" + DateTime.Now.Ticks.ToString("x");
        }

        /// <summary>
        /// Multipart framing requires CRLF line endings, so a fixed "\r\n" is used rather than
        /// Environment.NewLine.
        /// </summary>
        private static readonly string CRLF = "\r\n";

        /// <summary>Multipart form body oluşturur.</summary>
        private byte[] BuildMultipartBody(string boundary, ProductDto p)
        {
            // Parts are written in a fixed order (urunAdi, fiyat, kategori, then resim when
            // present), followed by the closing boundary.
            using (var ms = new MemoryStream())
            {
                // urunAdi
                WriteFormField(ms, boundary, "urunAdi", Truncate(p.UrunAdi, 100));

                // fiyat - tr-TR biçiminde iki ondalık
                string fiyatStr = p.Fiyat.ToString("F2", new System.Globalization.CultureInfo("tr-TR"));
                // Every product sent appends a line to api_debug.log showing the decimal price
                // next to the string actually posted.
                LogDebug(string.Format("Ürün: {0}, Fiyat (decimal): {1}, Fiyat (string): {2}", p.UrunAdi, p.Fiyat, fiyatStr));
                WriteFormField(ms, boundary, "fiyat", fiyatStr);

                // kategori
                WriteFormField(ms, boundary, "kategori", Truncate(p.Kategori ?? "", 100));

                // resim (varsa)
                byte[] img = p.GetResimBytes();
                // The image part is omitted when there are no bytes, so the server receives only
                // the three text fields.
                if (img != null && img.Length > 0)
                {
                    // The MIME type is inferred from the leading bytes, and the file name is
                    // always "image" plus the matching extension, such as "image.png".
                    string mime = DetectMimeType(img);
                    string ext = GetExtensionFromMime(mime);
                    WriteFormFile(ms, boundary, "resim", "image" + ext, mime, img);
                }

                // kapanış
                byte[] end = Encoding.UTF8.GetBytes("--" + boundary + "--" + CRLF);
                // The closing delimiter is the boundary with two trailing dashes, which marks the
                // end of the multipart body.
                ms.Write(end, 0, end.Length);

                return ms.ToArray();
            }
        }

        /// <summary>
        /// Writes one text part: boundary line, Content-Disposition header, blank line, value,
        /// CRLF; a null value is written as empty.
        /// </summary>
        private void WriteFormField(MemoryStream ms, string boundary, string name, string value)
        {
            var sb = new StringBuilder();
            sb.Append("--").Append(boundary).Append(CRLF);
            sb.Append("Content-Disposition: form-data; name=\"").Append(name).Append("\"").Append(CRLF);
            sb.Append(CRLF);
            sb.Append(value ?? "").Append(CRLF);
            byte[] bytes = Encoding.UTF8.GetBytes(sb.ToString());
            ms.Write(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// Same framing as WriteFormField, with a filename and Content-Type header, and the raw
        /// image bytes are written unencoded between the headers and the trailing CRLF.
        /// </summary>
        private void WriteFormFile(MemoryStream ms, string boundary, string name, string fileName, string contentType, byte[] data)
        {
            var sb = new StringBuilder();
            sb.Append("--").Append(boundary).Append(CRLF);
            sb.Append("Content-Disposition: form-data; name=\"").Append(name).Append("\"; filename=\"").Append(fileName).Append("\"").Append(CRLF);
            sb.Append("Content-Type: ").Append(contentType).Append(CRLF);
            sb.Append(CRLF);
            byte[] head = Encoding.UTF8.GetBytes(sb.ToString());
            ms.Write(head, 0, head.Length);
            ms.Write(data, 0, data.Length);
            byte[] crlf = Encoding.UTF8.GetBytes(CRLF);
            ms.Write(crlf, 0, crlf.Length);
        }

        private string DetectMimeType(byte[] bytes)
        {
            // Fewer than four bytes cannot be matched against the signatures, so they fall back to
            // a generic binary type.
            if (bytes == null || bytes.Length < 4) return "application/octet-stream";

            // PNG: 89 50 4E 47
            if (bytes[0] == 0x89 && bytes[1] == 0x50 && bytes[2] == 0x4E && bytes[3] == 0x47) return "image/png";
            // JPEG: FF D8 FF
            if (bytes[0] == 0xFF && bytes[1] == 0xD8 && bytes[2] == 0xFF) return "image/jpeg";
            // GIF: 47 49 46 38
            if (bytes[0] == 0x47 && bytes[1] == 0x49 && bytes[2] == 0x46 && bytes[3] == 0x38) return "image/gif";
            // WEBP: 52 49 46 46
            if (bytes[0] == 0x52 && bytes[1] == 0x49 && bytes[2] == 0x46 && bytes[3] == 0x46) return "image/webp";

            return "application/octet-stream";
        }

        /// <summary>
        /// Any MIME type not listed maps to ".bin", which is the extension used for the generic
        /// binary fallback.
        /// </summary>
        private string GetExtensionFromMime(string mime)
        {
            switch (mime)
            {
                case "image/png": return ".png";
                case "image/jpeg": return ".jpg";
                case "image/gif": return ".gif";
                case "image/webp": return ".webp";
                default: return ".bin";
            }
        }

        private string Truncate(string s, int max)
        {
            if (string.IsNullOrEmpty(s)) return "";
            // Truncates by UTF-16 characters, so max 100 keeps the first 100 characters whatever
            // their byte size.
            return s.Length <= max ? s : s.Substring(0, max);
        }

        private ApiError ParseWebException(string operation, WebException ex)
        {
            int code = 0;
            string msg = ex.Message;

            try
            {
                // Without an HTTP response (DNS failure, timeout) the status stays 0 and the
                // exception message is kept.
                var httpResp = ex.Response as HttpWebResponse;
                if (httpResp != null)
                {
                    code = (int)httpResp.StatusCode;
                    // When a response exists, its body replaces the exception message, so
                    // server-supplied error text reaches LastError; if reading it throws, the
                    // original message is kept.
                    using (var sr = new StreamReader(httpResp.GetResponseStream(), Encoding.UTF8))
                        msg = sr.ReadToEnd();
                }
            }
            catch { /* fallback orijinal mesaj */ }

            // Each parsed HTTP error is appended to api_errors.log before it is returned.
            LogError(operation, code, msg);
            return new ApiError(code, msg);
        }

        private void LogError(string operation, int statusCode, string message)
        {
            try
            {
                // Appends to api_errors.log in the base directory: a timestamped header with
                // operation and status, the message, then a 50-dash separator; failures to write
                // are swallowed so logging never changes the API result.
                string logPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "api_errors.log");
                using (var sw = new StreamWriter(logPath, true, Encoding.UTF8))
                {
                    sw.WriteLine("[{0}] {1} - HTTP {2}", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), operation, statusCode);
                    sw.WriteLine(message);
                    sw.WriteLine(new string('-', 50));
                }
            }
            catch { /* log yazma hatası sessiz geçilir */ }
        }

        /// <summary>
        /// Appends timestamped lines to api_debug.log in the base directory, ignoring any write
        /// failure.
        /// </summary>
        private void LogDebug(string message)
        {
            try
            {
                string logPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "api_debug.log");
                using (var sw = new StreamWriter(logPath, true, Encoding.UTF8))
                {
                    sw.WriteLine("[{0}] {1}", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), message);
                }
            }
            catch { /* sessiz geç */ }
        }
    }
}
