/*
 * Synchronizes products from the ERP with the menu server: it fetches a token and the server list,
 * reads local rows through the ERP provider, and matches the two sides by trimmed,
 * case-insensitive name. Matched products are updated when NeedsUpdate finds a difference,
 * unmatched local ones are created, and server products with no local match can be deleted.
 * Counts, errors and warnings accumulate in a SyncResult, and each step raises Progress with a
 * running position out of a precomputed total. SyncOptions decides orphan deletion, skipping of
 * imageless new items, stopping on error, the pause between items and the price tolerance.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Threading;

namespace ATHENA.Integration
{
    /// <summary>
    /// Sync işlem ilerleme durumu için event args.
    /// </summary>
    public sealed class SyncProgressEventArgs : EventArgs
    {
        public int Current { get; private set; }
        public int Total { get; private set; }
        public string CurrentItem { get; private set; }
        public string Status { get; private set; }
        public SyncAction Action { get; private set; }

        public SyncProgressEventArgs(int current, int total, string currentItem, string status, SyncAction action = SyncAction.None)
        {
            Current = current;
            Total = total;
            CurrentItem = currentItem;
            Status = status;
            Action = action;
        }

        /// <summary>
        /// Integer division rounds down: Current 3 of Total 8 gives 37; a Total of 0, as in the
        /// early checking steps, gives 0.
        /// </summary>
        public int Percentage => Total > 0 ? (Current * 100 / Total) : 0;
    }

    /// <summary>
    /// Senkronizasyon sonucu.
    /// </summary>
    public sealed class SyncResult
    {
        /// <summary>
        /// Set to true only when the whole run finishes with no failed item; early returns and
        /// exceptions leave it false.
        /// </summary>
        public bool Success { get; set; }
        public int TotalLocalItems { get; set; }
        public int TotalServerItems { get; set; }
        public int Added { get; set; }
        public int Updated { get; set; }
        public int Deleted { get; set; }
        public int Skipped { get; set; }
        public int Failed { get; set; }
        /// <summary>
        /// Measured with local wall-clock time from the start of Sync until its finally block runs.
        /// </summary>
        public TimeSpan Duration { get; set; }
        public List<string> Errors { get; set; }
        public List<string> Warnings { get; set; }

        /// <summary>
        /// The lists are created here, so Sync can add messages without null checks.
        /// </summary>
        public SyncResult()
        {
            Errors = new List<string>();
            Warnings = new List<string>();
        }

        /// <summary>
        /// The duration shows only its minutes and seconds fields.
        /// </summary>
        public override string ToString()
        {
            return string.Format(
                "Lokal: {0}, Sunucu: {1}\nEklenen: {2}, Güncellenen: {3}, Silinen: {4}, Atlanan: {5}, Hatalı: {6}\nSüre: {7:mm\\:ss}",
                TotalLocalItems, TotalServerItems, Added, Updated, Deleted, Skipped, Failed, Duration);
        }
    }

    /// <summary>
    /// Senkronizasyon seçenekleri.
    /// </summary>
    public sealed class SyncOptions
    {
        /// <summary>
        /// Sunucuda olup lokalde olmayan (orphan) ürünleri sil mi?
        /// </summary>
        public bool DeleteOrphans { get; set; } = true;

        /// <summary>
        /// Resimsiz ürünleri atla mı? (true: atla, false: resimsiz gönder)
        /// </summary>
        public bool SkipWithoutImage { get; set; } = false;

        /// <summary>
        /// Mevcut ürünlerin resimlerini korusun mu? 
        /// Sadece ToDto'da resim seçimi için kullanılır.
        /// </summary>
        public bool PreserveServerImage { get; set; } = true;

        /// <summary>
        /// Hata oluşunca durma mı? Devam mı edilsin?
        /// </summary>
        public bool ContinueOnError { get; set; } = true;

        /// <summary>
        /// Her ürün için bekleme süresi (ms) - API'ye yük bindirmemek için
        /// </summary>
        public int DelayBetweenItems { get; set; } = 50;

        /// <summary>
        /// Fiyat değişikliği toleransı (bu kadar fark varsa değişmiş sayılmaz)
        /// </summary>
        public decimal PriceChangeTolerance { get; set; } = 0.01m;
    }

    /// <summary>
    /// Lokal ürün bilgisi (ERP'den okunan).
    /// </summary>
    public sealed class LocalProduct
    {
        public long Id { get; set; }
        public string Name { get; set; }
        public string Category { get; set; }
        public decimal Price { get; set; }
        public byte[] ImageBytes { get; set; }
        public string ImageBase64 { get; set; }

        /// <summary>
        /// An image counts as present if either raw bytes or a non-empty base64 string exist;
        /// GetLocalProducts fills only one of them per row.
        /// </summary>
        public bool HasImage => (ImageBytes != null && ImageBytes.Length > 0) || !string.IsNullOrEmpty(ImageBase64);

        /// <summary>
        /// Used as the dictionary key for matching against server rows; "  Ayran " and "ayran"
        /// yield the same key.
        /// </summary>
        public string MatchKey => NormalizeName(Name);

        public static string NormalizeName(string name)
        {
            if (string.IsNullOrEmpty(name)) return "";
            // Lowercasing is culture-invariant, so Turkish dotted and dotless i are not folded to
            // each other.
            return name.Trim().ToLowerInvariant();
        }

        /// <summary>
        /// With includeImage false both image fields stay null, so the multipart body carries no
        /// image part.
        /// </summary>
        public ProductDto ToDto(bool includeImage = true)
        {
            var dto = new ProductDto
            {
                UrunAdi = Name,
                Kategori = Category,
                Fiyat = Price
            };

            if (includeImage)
            {
                dto.ResimBytes = ImageBytes;
                dto.ResimBase64 = ImageBase64;
            }

            return dto;
        }
    }

    /// <summary>
    /// Ana senkronizasyon servis sınıfı.
    /// </summary>
    public sealed class MenuSyncService
    {
        /// <summary>
        /// Holds the token cache, so each Sync call reuses or refreshes the token held by this
        /// instance.
        /// </summary>
        private readonly MenuApiClient _api;
        private readonly IErpProvider _erp;
        private readonly string _connectionString;

        /// <summary>
        /// Raised synchronously on the thread running Sync, so a slow handler slows the whole
        /// synchronization.
        /// </summary>
        public event EventHandler<SyncProgressEventArgs> Progress;

        public MenuSyncService(MenuApiClient api, IErpProvider erp, string connectionString)
        {
            _api = api ?? throw new ArgumentNullException("api");
            _erp = erp ?? throw new ArgumentNullException("erp");
            _connectionString = connectionString ?? throw new ArgumentNullException("connectionString");
        }

        /// <summary>
        /// Lokal ile sunucu arasında tam senkronizasyon yapar.
        /// </summary>
        public SyncResult Sync(SyncOptions options = null)
        {
            // A null argument runs with the defaults: delete orphans, continue on error, 50 ms
            // delay, 0.01 tolerance.
            if (options == null) options = new SyncOptions();

            var result = new SyncResult();
            var startTime = DateTime.Now;

            try
            {
                // 1. Token al
                OnProgress(0, 0, "", "Token alınıyor...", SyncAction.Checking);
                // The token is fetched up front so that an authentication failure ends the run
                // before any list or write call.
                var tokenResult = _api.EnsureToken();
                if (!tokenResult.Ok)
                {
                    result.Errors.Add("Token alınamadı: " + tokenResult.Error);
                    return result;
                }

                // 2. Sunucu listesini al
                OnProgress(0, 0, "", "Sunucu listesi alınıyor...", SyncAction.Checking);
                var serverResult = _api.GetProducts();
                if (!serverResult.Ok)
                {
                    result.Errors.Add("Sunucu listesi alınamadı: " + serverResult.Error);
                    return result;
                }

                // The list is never null when Ok, but the fallback keeps the counts safe
                // regardless.
                var serverProducts = serverResult.Data ?? new List<ProductRow>();
                result.TotalServerItems = serverProducts.Count;

                // Sunucu listesini isim ile index'le
                var serverByName = new Dictionary<string, ProductRow>(StringComparer.OrdinalIgnoreCase);
                // Only the first server row of a given name is kept for matching, so later
                // same-named rows are never updated.
                foreach (var p in serverProducts)
                {
                    string key = LocalProduct.NormalizeName(p.URUN_ADI);
                    // Aynı isimde birden fazla varsa önce olan alınır
                    if (!serverByName.ContainsKey(key))
                        serverByName[key] = p;
                }

                // 3. Lokal ürünleri oku
                OnProgress(0, 0, "", "Lokal veriler çekiliyor...", SyncAction.Checking);
                // Rows with blank names are already dropped here, so TotalLocalItems counts only
                // usable products.
                var localProducts = GetLocalProducts();
                result.TotalLocalItems = localProducts.Count;

                // An empty local list is only a warning; the run continues, and with DeleteOrphans
                // every server product becomes an orphan.
                if (localProducts.Count == 0)
                {
                    result.Warnings.Add("Lokalde aktarılacak ürün bulunamadı.");
                }

                // Lokali isim ile index'le
                var localByName = new Dictionary<string, LocalProduct>(StringComparer.OrdinalIgnoreCase);
                // The first local row wins for each name; the loop below uses this to skip later
                // duplicates.
                foreach (var p in localProducts)
                {
                    if (!localByName.ContainsKey(p.MatchKey))
                        localByName[p.MatchKey] = p;
                }

                // 4. İşlem sayısını hesapla
                int totalOperations = localProducts.Count + (options.DeleteOrphans ? serverProducts.Count : 0);
                // Counts every local item plus every server item when orphans are deleted; 10
                // local and 8 server give 18, even though only unmatched server items raise
                // Progress.
                int currentOperation = 0;

                // 5. Lokal ürünleri ekle/güncelle
                foreach (var local in localProducts)
                {
                    // Incremented before any skip check, so skipped items still advance the
                    // progress position.
                    currentOperation++;

                    // Aynı isimde birden fazla lokal satır varsa yalnızca ilki gönderilir
                    if (!ReferenceEquals(localByName[local.MatchKey], local))
                    {
                        OnProgress(currentOperation, totalOperations, local.Name, "Aynı isimde ürün, atlanıyor", SyncAction.Skipping);
                        result.Skipped++;
                        result.Warnings.Add(string.Format("'{0}' - Aynı isimde ürün olduğu için atlandı", local.Name));
                        continue;
                    }

                    ProductRow matched;
                    // A match keeps the server row's ID, which UpdateProduct needs in its URL.
                    bool foundOnServer = serverByName.TryGetValue(local.MatchKey, out matched);

                    // Resimsiz ürünler için atla (options'a göre)
                    if (!foundOnServer && options.SkipWithoutImage && !local.HasImage)
                    {
                        OnProgress(currentOperation, totalOperations, local.Name, "Resim yok, atlanıyor", SyncAction.Skipping);
                        result.Skipped++;
                        result.Warnings.Add(string.Format("'{0}' - Resim olmadığı için atlandı", local.Name));
                        continue;
                    }

                    // Skipped items leave through continue and never reach the delay at the end of
                    // the loop body; added, updated and unchanged items do.
                    if (foundOnServer)
                    {
                        // Güncelleme gerekli mi kontrol et
                        bool needsUpdate = NeedsUpdate(local, matched, options);

                        if (needsUpdate)
                        {
                            // The ProductDto is built with images only when the local product has
                            // one, so an update without a local image sends no image part.
                            OnProgress(currentOperation, totalOperations, local.Name, "Güncelleniyor...", SyncAction.Updating);

                            // Resim stratejisi: Lokalde varsa gönder, yoksa gönderme
                            bool includeImage = local.HasImage;
                            if (!local.HasImage && options.PreserveServerImage)
                            {
                                // Lokalde resim yok → resim gönderilmez
                                includeImage = false;
                            }

                            var dto = local.ToDto(includeImage);
                            var updateResult = _api.UpdateProduct(matched.ID, dto);

                            // Both a transport failure and an Ok reply with a status other than
                            // 200/204 count as failed; in the latter case the error text is empty.
                            if (updateResult.Ok && updateResult.Data)
                            {
                                result.Updated++;
                            }
                            else
                            {
                                result.Failed++;
                                result.Errors.Add(string.Format("'{0}' güncelleme hatası: {1}", 
                                    local.Name, updateResult.Error));
                                // break ends only the add/update loop; orphan deletion below still
                                // runs.
                                if (!options.ContinueOnError) break;
                            }
                        }
                        else
                        {
                            OnProgress(currentOperation, totalOperations, local.Name, "Değişiklik yok", SyncAction.Skipping);
                            result.Skipped++;
                        }
                    }
                    else
                    {
                        // Yeni ürün ekle
                        OnProgress(currentOperation, totalOperations, local.Name, "Ekleniyor...", SyncAction.Adding);

                        // New products always carry the local image when there is one.
                        var dto = local.ToDto(true);
                        var createResult = _api.CreateProduct(dto);

                        // Any Ok result counts as added, including an unknown id of 0.
                        if (createResult.Ok)
                        {
                            result.Added++;
                        }
                        else
                        {
                            result.Failed++;
                            result.Errors.Add(string.Format("'{0}' ekleme hatası: {1}", 
                                local.Name, createResult.Error));
                            if (!options.ContinueOnError) break;
                        }
                    }

                    // Rate limit koruması
                    if (options.DelayBetweenItems > 0)
                        Thread.Sleep(options.DelayBetweenItems);
                }

                // 6. Orphan ürünleri sil (sunucuda var, lokalde yok)
                if (options.DeleteOrphans)
                {
                    // Iterates every server row, including same-named duplicates, and deletes
                    // those whose name has no local match.
                    foreach (var server in serverProducts)
                    {
                        currentOperation++;

                        string normalizedName = LocalProduct.NormalizeName(server.URUN_ADI);
                        // Matching uses the same normalized name as the add/update pass, so a
                        // product just updated by name is never deleted here.
                        if (!localByName.ContainsKey(normalizedName))
                        {
                            OnProgress(currentOperation, totalOperations, server.URUN_ADI, "Siliniyor...", SyncAction.Deleting);

                            var deleteResult = _api.DeleteProduct(server.ID);
                            // A 404 returns Ok with false and is still counted as deleted here,
                            // since only Ok is checked.
                            if (deleteResult.Ok)
                            {
                                result.Deleted++;
                            }
                            else
                            {
                                result.Failed++;
                                result.Errors.Add(string.Format("'{0}' silme hatası: {1}", 
                                    server.URUN_ADI, deleteResult.Error));
                                // break here ends the orphan pass, after which the run completes
                                // with Success false.
                                if (!options.ContinueOnError) break;
                            }

                            if (options.DelayBetweenItems > 0)
                                Thread.Sleep(options.DelayBetweenItems);
                        }
                    }
                }

                // Skipped items do not affect Success; only failed adds, updates or deletes do.
                result.Success = result.Failed == 0;
            }
            catch (Exception ex)
            {
                // An unexpected exception stops the run where it happened; the counts reached so
                // far stay in the result.
                result.Errors.Add("Genel hata: " + ex.Message);
            }
            finally
            {
                result.Duration = DateTime.Now - startTime;
                // Runs even after the early returns, so listeners always receive a final 100%
                // event.
                OnProgress(100, 100, "", "Tamamlandı", SyncAction.None);
            }

            return result;
        }

        /// <summary>
        /// Lokal ürünün sunucuda farkı var mı kontrol eder.
        /// İsim, fiyat, kategori karşılaştırması yapar + resim her zaman güncelleme sebebi sayılır
        /// (çünkü API byte karşılaştırması yapmıyoruz).
        /// </summary>
        private bool NeedsUpdate(LocalProduct local, ProductRow server, SyncOptions options)
        {
            // Fiyat farkı tolerans üstünde mi?
            decimal priceDiff = Math.Abs(local.Price - server.FIYAT);
            // The comparison is strict: with tolerance 0.01, 10.00 against 10.01 is no change,
            // while 10.00 against 10.02 is.
            if (priceDiff > options.PriceChangeTolerance)
                return true;

            // Kategori farkı var mı?
            string localCategory = (local.Category ?? "").Trim();
            // Categories are compared trimmed and case-insensitive, so "İçecek " and "içecek" are
            // not treated as a change.
            string serverCategory = (server.KATEGORI ?? "").Trim();
            if (!string.Equals(localCategory, serverCategory, StringComparison.OrdinalIgnoreCase))
                return true;

            // Ürün adı birebir aynı değil mi? (case-sensitive karşılaştırma - harf farkını da yakalar)
            string localName = (local.Name ?? "").Trim();
            string serverName = (server.URUN_ADI ?? "").Trim();
            // Names already matched case-insensitively, so an ordinal difference here means only
            // case or inner spacing differs; the update then sends the local spelling.
            if (!string.Equals(localName, serverName, StringComparison.Ordinal))
                return true;

            // Resim varsa ve sunucudan farklı olabilecek → API byte karşılaştırmıyoruz
            // bu yüzden resim olan her zaman güncelleme sebebi sayılıyor
            if (local.HasImage)
                return true;

            // Reached only when prices are within tolerance, categories and names agree, and there
            // is no local image.
            return false;
        }

        /// <summary>
        /// Lokal ürünleri ERP'den okur.
        /// </summary>
        private List<LocalProduct> GetLocalProducts()
        {
            // Expects columns named ID, AD, KATEGORI, FIYAT and optionally RESIM; a missing column
            // is read as empty or zero by the helpers.
            var table = _erp.GetProducts(_connectionString);
            var result = new List<LocalProduct>();

            foreach (DataRow row in table.Rows)
            {
                var product = new LocalProduct
                {
                    Id = GetLong(row, "ID"),
                    Name = GetString(row, "AD"),
                    Category = GetString(row, "KATEGORI"),
                    Price = GetDecimal(row, "FIYAT")
                };

                // Resim varsa oku
                if (table.Columns.Contains("RESIM"))
                {
                    // A byte array is kept as raw image bytes, and any other non-null value is
                    // converted to text and treated as base64.
                    var imageVal = row["RESIM"];
                    if (imageVal != null && imageVal != DBNull.Value)
                    {
                        if (imageVal is byte[])
                            product.ImageBytes = (byte[])imageVal;
                        else
                            product.ImageBase64 = Convert.ToString(imageVal);
                    }
                }

                // Rows whose name is empty or whitespace are dropped, since name is the only
                // matching key.
                if (!string.IsNullOrWhiteSpace(product.Name))
                    result.Add(product);
            }

            return result;
        }

        /// <summary>
        /// ERP ürün tablosunu olduğu gibi döndürür.
        /// </summary>
        public DataTable GetErpProducts()
        {
            // Calls the ERP provider again, separately from Sync, and applies none of the
            // filtering done by GetLocalProducts.
            return _erp.GetProducts(_connectionString);
        }

        /// <summary>
        /// Sunucu ürünlerini olduğu gibi döndürür.
        /// </summary>
        public ApiResult<List<ProductRow>> GetServerProducts()
        {
            // Makes a separate list call through the same client, reusing or refreshing its token.
            return _api.GetProducts();
        }

        // --- Helper methods ---

        private string GetString(DataRow row, string column)
        {
            // Missing columns and database nulls both read as "", so callers cannot tell the two
            // apart.
            if (!row.Table.Columns.Contains(column)) return "";
            object val = row[column];
            return val == DBNull.Value ? "" : Convert.ToString(val);
        }

        private long GetLong(DataRow row, string column)
        {
            if (!row.Table.Columns.Contains(column)) return 0;
            object val = row[column];
            if (val == DBNull.Value) return 0;

            long result;
            // Parses through the value's text form, so any value that does not parse as a whole
            // number becomes 0.
            return (long.TryParse(Convert.ToString(val), out result)) ? result : 0;
        }

        private decimal GetDecimal(DataRow row, string column)
        {
            if (!row.Table.Columns.Contains(column)) return 0;
            object val = row[column];
            if (val == DBNull.Value) return 0;

            // Eğer zaten decimal ise direkt dön
            if (val is decimal) return (decimal)val;
            // Numeric column types are converted directly, with no culture-dependent parsing.
            if (val is double) return (decimal)(double)val;
            if (val is float) return (decimal)(float)val;
            if (val is int) return (decimal)(int)val;
            if (val is long) return (decimal)(long)val;

            // String ise parse et
            string str = Convert.ToString(val);
            decimal result;

            // Önce invariant culture dene (binlik ayırıcısız, "12,50" yerel kültüre kalır)
            if (decimal.TryParse(str, NumberStyles.Any & ~NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out result))
                return result;

            // Sonra current culture dene
            if (decimal.TryParse(str, NumberStyles.Any, CultureInfo.CurrentCulture, out result))
                return result;

            // Text that fails both parses yields a price of 0.
            return 0;
        }

        private void OnProgress(int current, int total, string item, string status, SyncAction action)
        {
            // The delegate is copied to a local first, so a handler removed between the null check
            // and the call cannot cause a NullReferenceException.
            var handler = Progress;
            if (handler != null)
            {
                handler(this, new SyncProgressEventArgs(current, total, item, status, action));
            }
        }
    }
}
