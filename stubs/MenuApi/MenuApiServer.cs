// Stand-in for the online menu system's REST API, used by the tests and the example because the
// real server cannot be had here. It holds one menu in memory and answers only the routes that
// MenuApiClient calls; it is not the menu system itself.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using ATHENA.Integration;

namespace MenuApi
{
    public sealed class MenuApiServer : IDisposable
    {
        private static readonly Encoding Latin1 = Encoding.GetEncoding(28591);

        private readonly HttpListener _listener = new HttpListener();
        private readonly string _basePath;
        private readonly string _guid;
        private readonly string _userName;
        private readonly string _password;
        private readonly JavaScriptSerializer _json = new JavaScriptSerializer();

        // Requests are answered one at a time on the listening thread, so these need no lock.
        private readonly Dictionary<string, DateTime> _tokens = new Dictionary<string, DateTime>();
        private readonly List<ProductRow> _products = new List<ProductRow>();
        private readonly Dictionary<long, byte[]> _images = new Dictionary<long, byte[]>();
        private long _nextId = 1;

        public MenuApiServer(string prefix, string guid, string userName, string password)
        {
            _listener.Prefixes.Add(prefix);
            _basePath = new Uri(prefix).AbsolutePath.TrimEnd('/');
            _guid = guid;
            _userName = userName;
            _password = password;
        }

        public void Start()
        {
            _listener.Start();
            new Thread(Listen) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            _listener.Close();
        }

        public static int Main(string[] args)
        {
            if (args.Length != 4)
            {
                Console.WriteLine("Kullanım: MenuApi.exe <baseUrl> <guid> <user> <pass>");
                return 1;
            }
            var server = new MenuApiServer(args[0], args[1], args[2], args[3]);
            server.Start();
            Console.WriteLine("Menu API stand-in: " + args[0]);
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }

        private void Listen()
        {
            while (true)
            {
                HttpListenerContext ctx;
                try { ctx = _listener.GetContext(); }
                catch { return; /* listener closed */ }

                try { Handle(ctx); }
                catch (Exception ex) { Reply(ctx, 500, ex.Message); }
            }
        }

        private void Handle(HttpListenerContext ctx)
        {
            var req = ctx.Request;
            string path = req.Url.AbsolutePath;
            string[] segs = path.StartsWith(_basePath + "/api/integration/")
                ? path.Substring(_basePath.Length + "/api/integration/".Length).Split('/')
                : new string[0];

            if (req.HttpMethod == "POST" && segs.Length == 1 && segs[0] == "token")
            {
                IssueToken(ctx);
                return;
            }
            if (segs.Length < 2 || segs[1] != "products")
            {
                Reply(ctx, 404, "Bulunamadı");
                return;
            }

            DateTime expiry;
            string auth = req.Headers["Authorization"] ?? "";
            if (!auth.StartsWith("Bearer ") || !_tokens.TryGetValue(auth.Substring(7), out expiry) || expiry < DateTime.UtcNow)
            {
                Reply(ctx, 401, "Yetkisiz");
                return;
            }
            if (segs[0] != _guid)
            {
                Reply(ctx, 404, "Bulunamadı");
                return;
            }

            long id = 0;
            if (segs.Length > 2 && long.TryParse(segs[2], out id)) segs[2] = "{id}";
            ProductRow row = _products.FirstOrDefault(p => p.ID == id);
            switch (req.HttpMethod + " " + string.Join("/", segs.Skip(1)))
            {
                case "GET products/list":
                    Reply(ctx, 200, _json.Serialize(_products));
                    return;
                case "POST products":
                    row = new ProductRow { ID = _nextId++, MENU_ID = 1 };
                    if (SaveForm(ctx, row, false))
                    {
                        _products.Add(row);
                        Reply(ctx, 200, _json.Serialize(new Dictionary<string, object> { { "id", row.ID } }));
                    }
                    return;
                case "POST products/{id}":
                    if (row == null) break;
                    if (SaveForm(ctx, row, true)) Reply(ctx, 200, "{}");
                    return;
                case "POST products/{id}/delete":
                    if (row == null) break;
                    _products.Remove(row);
                    _images.Remove(row.ID);
                    Reply(ctx, 200, "{}");
                    return;
            }
            Reply(ctx, 404, "Bulunamadı");
        }

        private void IssueToken(HttpListenerContext ctx)
        {
            var body = _json.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(ReadBody(ctx.Request)));
            object guid, user, pass, hours;
            if (body == null || !body.TryGetValue("guid", out guid) || !body.TryGetValue("kullanıcı", out user)
                || !body.TryGetValue("şifre", out pass) || (string)guid != _guid || (string)user != _userName
                || (string)pass != _password)
            {
                Reply(ctx, 401, "Kimlik bilgileri hatalı");
                return;
            }
            string token = Guid.NewGuid().ToString("N");
            _tokens[token] = DateTime.UtcNow.AddHours(body.TryGetValue("hours", out hours) ? Convert.ToDouble(hours) : 24);
            Reply(ctx, 200, _json.Serialize(new Dictionary<string, object> { { "token", token } }));
        }

        /// <summary>
        /// Reads the multipart form of a create or update into the row; answers 400 and returns
        /// false when the name is empty or the price does not parse.
        /// </summary>
        private bool SaveForm(HttpListenerContext ctx, ProductRow row, bool isUpdate)
        {
            string contentType = ctx.Request.ContentType ?? "";
            int b = contentType.IndexOf("boundary=", StringComparison.OrdinalIgnoreCase);
            string boundary = b < 0 ? "" : contentType.Substring(b + 9).Trim('"');
            var fields = new Dictionary<string, string>();
            string fileName = null, image = null;

            // One char a byte, so an image's bytes come back unchanged from the text.
            string body = Latin1.GetString(ReadBody(ctx.Request));
            foreach (string part in body.Split(new[] { "--" + boundary }, StringSplitOptions.None))
            {
                int headEnd = part.IndexOf("\r\n\r\n");
                if (boundary == "" || headEnd < 0) continue;
                string head = part.Substring(0, headEnd);
                string value = part.Substring(headEnd + 4);
                if (value.EndsWith("\r\n")) value = value.Substring(0, value.Length - 2);
                string name = HeaderParam(head, "name");
                if (name == null) continue;
                string partFile = HeaderParam(head, "filename");
                if (name == "resim" && partFile != null)
                {
                    fileName = partFile;
                    image = value;
                }
                else
                    fields[name] = Encoding.UTF8.GetString(Latin1.GetBytes(value));
            }

            string urunAdi, fiyat, kategori;
            decimal price;
            fields.TryGetValue("kategori", out kategori);
            if (!fields.TryGetValue("urunAdi", out urunAdi) || urunAdi.Trim() == "")
            {
                Reply(ctx, 400, "Ürün adı boş olamaz");
                return false;
            }
            if (!fields.TryGetValue("fiyat", out fiyat)
                || !decimal.TryParse(fiyat, NumberStyles.Number, new CultureInfo("tr-TR"), out price))
            {
                Reply(ctx, 400, "Fiyat geçersiz");
                return false;
            }

            row.URUN_ADI = urunAdi;
            row.FIYAT = price;
            row.KATEGORI = kategori ?? "";
            if (isUpdate) row.GUNCELLEME_TARIHI = DateTime.Now;
            else row.EKLEME_TARIHI = DateTime.Now;
            if (fileName != null)
            {
                _images[row.ID] = Latin1.GetBytes(image);
                row.RESIM_YOL = "/uploads/" + _guid + "/" + row.ID + Path.GetExtension(fileName);
            }
            return true;
        }

        private static string HeaderParam(string head, string key)
        {
            string marker = " " + key + "=\"";
            int i = head.IndexOf(marker);
            if (i < 0) return null;
            i += marker.Length;
            return head.Substring(i, head.IndexOf('"', i) - i);
        }

        private static byte[] ReadBody(HttpListenerRequest req)
        {
            using (var ms = new MemoryStream())
            {
                req.InputStream.CopyTo(ms);
                return ms.ToArray();
            }
        }

        private static void Reply(HttpListenerContext ctx, int status, string body)
        {
            byte[] data = Encoding.UTF8.GetBytes(body);
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = status == 200 ? "application/json; charset=utf-8" : "text/plain; charset=utf-8";
            ctx.Response.ContentLength64 = data.Length;
            ctx.Response.OutputStream.Write(data, 0, data.Length);
            ctx.Response.Close();
        }
    }
}
