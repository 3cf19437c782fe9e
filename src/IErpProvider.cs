/*
 * Defines the data shapes and the contract for pulling products from an ERP source. ProductDto
 * carries one product whose image may arrive as raw bytes or as Base64 text. MenuConfig converts
 * connection settings to and from a line-based key=value text. IErpProvider exposes a name, a
 * code, a product fetch returning a DataTable and a connection probe, and SyncAction lists
 * synchronisation steps.
 */
using System;
using System.Data;

namespace ATHENA.Integration
{
    public sealed class ProductDto
    {
        public string UrunAdi { get; set; }
        public string Kategori { get; set; }
        public decimal Fiyat { get; set; }

        public byte[] ResimBytes { get; set; }
        public string ResimBase64 { get; set; }

        /// <summary>Resmi bytes olarak döner; yoksa Base64 parse edilerek üretir.</summary>
        public byte[] GetResimBytes()
        {
            // Raw bytes take precedence, and Base64 is decoded only when no non-empty byte array
            // is set; each call decodes again.
            if (ResimBytes != null && ResimBytes.Length > 0) return ResimBytes;
            if (string.IsNullOrEmpty(ResimBase64)) return null;
            string s = ResimBase64.Trim();
            int comma = s.IndexOf(',');
            // A data-URI prefix such as "data:image/png;base64," is stripped only when the text
            // before the first comma mentions base64; a comma at index 0 leaves the string
            // unchanged.
            if (comma > 0)
            {
                string head = s.Substring(0, comma);
                if (head.IndexOf("base64", StringComparison.OrdinalIgnoreCase) >= 0)
                    s = s.Substring(comma + 1);
            }
            // Removing line breaks and spaces lets wrapped Base64 decode, while malformed text
            // yields null instead of an exception.
            s = s.Replace("\r", "").Replace("\n", "").Replace(" ", "");
            try { return Convert.FromBase64String(s); }
            catch { return null; }
        }

        /// <summary>
        /// Any non-empty Base64 text counts as an image even if it fails to decode, so
        /// GetResimBytes can still return null.
        /// </summary>
        public bool HasImage
        {
            get
            {
                if (ResimBytes != null && ResimBytes.Length > 0) return true;
                if (!string.IsNullOrEmpty(ResimBase64)) return true;
                return false;
            }
        }
    }

    /// <summary>
    /// Bağlantı bilgileri; düz metin hali "Guid=..\nUser=..\nPass=.." biçimindedir.
    /// </summary>
    public sealed class MenuConfig
    {
        public string Guid { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }

        /// <summary>Şifre öncesi kaydedilecek düz metin özü.</summary>
        public string ToPlain()
        {
            // Null fields become empty values, so the output always has three lines that Parse
            // reads back, unless a value itself contains a newline.
            return string.Format("Guid={0}\nUser={1}\nPass={2}",
                Guid ?? "", UserName ?? "", Password ?? "");
        }

        public static MenuConfig Parse(string plain)
        {
            var r = new MenuConfig();
            if (string.IsNullOrEmpty(plain)) return r;
            foreach (var line in plain.Replace("\r", "").Split('\n'))
            {
                var idx = line.IndexOf('=');
                // Lines lacking '=' or starting with it are skipped. Keys are trimmed and
                // case-insensitive, values stay untrimmed and may contain further '=', and a
                // repeated key keeps its last value.
                if (idx <= 0) continue;
                var k = line.Substring(0, idx).Trim().ToLowerInvariant();
                var v = line.Substring(idx + 1);
                switch (k)
                {
                    case "guid": r.Guid = v; break;
                    case "user": r.UserName = v; break;
                    case "pass": r.Password = v; break;
                }
            }
            return r;
        }
    }

    public interface IErpProvider
    {
        /// <summary>User-friendly provider name.</summary>
        string Name { get; }

        /// <summary>Short internal code.</summary>
        string Code { get; }

        /// <summary>
        /// Pulls products from the provider.
        /// </summary>
        DataTable GetProducts(string connectionString);

        /// <summary>Simple probe — attempts to connect and returns success/failure.</summary>
        bool TestConnection(string connectionString);
    }

    public enum SyncAction
    {
        None,
        Checking,
        Adding,
        Updating,
        Deleting,
        Skipping
    }
}
