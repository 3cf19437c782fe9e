using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using ATHENA.Integration;
using Xunit;

namespace MenuIntegration.Tests
{
    public class MenuSyncServiceTests
    {
        /// <summary>The calling program's part: an ERP that hands over a ready table.</summary>
        private sealed class TableProvider : IErpProvider
        {
            private readonly DataTable _table = new DataTable();

            /// <summary>
            /// The columns are typed object, so rows can carry decimals, numeric strings such as
            /// "4,50", or null images.
            /// </summary>
            public TableProvider(params object[][] rows)
            {
                foreach (var column in new[] { "ID", "AD", "KATEGORI", "FIYAT", "RESIM" })
                    _table.Columns.Add(column, typeof(object));
                foreach (var row in rows) _table.Rows.Add(row);
            }

            public string Name => "Test";
            public string Code => "TEST";
            public DataTable GetProducts(string connectionString) => _table;
            public bool TestConnection(string connectionString) => true;
        }

        [Fact]
        public void Sync_AddsUpdatesSkipsAndDeletes()
        {
            using (var standIn = new StandIn())
            {
                var client = standIn.Client();
                client.CreateProduct(new ProductDto { UrunAdi = "Ayran", Kategori = "İçecek", Fiyat = 5m });
                client.CreateProduct(new ProductDto { UrunAdi = "Su", Kategori = "İçecek", Fiyat = 3m });
                client.CreateProduct(new ProductDto { UrunAdi = "Eski", Fiyat = 1m });

                // The server holds Ayran 5, Su 3 and Eski 1. " ayran " matches Ayran by normalized
                // name and is the one update, 5 to 6. Su is unchanged, Çay is the one add, and
                // Eski is the one delete. The five rows count as four local items.
                var erp = new TableProvider(
                    new object[] { "1", " ayran ", "İçecek", 6m, null },
                    new object[] { "2", "Su", "İçecek", 3m, null },
                    new object[] { "3", "Çay", "Sıcak", "4,50", StandIn.Png },
                    new object[] { "4", " ", "İçecek", 1m, null },
                    new object[] { "5", "çay ", "Sıcak", 4m, null });
                var sync = new MenuSyncService(client, erp, "erp");
                var events = new List<SyncProgressEventArgs>();
                sync.Progress += (s, e) => events.Add(e);

                // The sync runs under tr-TR, where "4,50" is expected to read as 4.5. The old
                // culture comes back in finally so other tests are not affected.
                var culture = CultureInfo.CurrentCulture;
                CultureInfo.CurrentCulture = new CultureInfo("tr-TR");
                SyncResult result;
                try { result = sync.Sync(); }
                finally { CultureInfo.CurrentCulture = culture; }

                Assert.True(result.Success, string.Join("; ", result.Errors));
                Assert.Equal(new[] { 4, 1, 1, 2, 1 }, new[] { result.TotalLocalItems, result.Added, result.Updated, result.Skipped, result.Deleted });
                foreach (var action in new[] { SyncAction.Adding, SyncAction.Updating, SyncAction.Skipping, SyncAction.Deleting })
                    Assert.Contains(events, e => e.Action == action);
                // The last progress event reports 100 percent.
                Assert.Equal(100, events.Last().Percentage);

                var server = sync.GetServerProducts().Data.ToDictionary(p => LocalProduct.NormalizeName(p.URUN_ADI));
                // The server keeps the first Çay row's 4.5, not 4 from "çay ".
                Assert.Equal(new[] { "ayran", "su", "çay" }, server.Keys);
                Assert.Equal(6m, server["ayran"].FIYAT);
                Assert.Equal(4.5m, server["çay"].FIYAT);
                Assert.EndsWith(".png", server["çay"].RESIM_YOL);
            }
        }

        [Fact]
        public void Sync_HonoursSkipWithoutImageAndDeleteOrphans()
        {
            using (var standIn = new StandIn())
            {
                var client = standIn.Client();
                client.CreateProduct(new ProductDto { UrunAdi = "Eski", Fiyat = 1m });
                var sync = new MenuSyncService(client, new TableProvider(new object[] { "1", "Yeni", "", 2m, null }), "erp");

                // "Yeni" has no image and is skipped with a warning naming it. DeleteOrphans false
                // keeps "Eski".
                var result = sync.Sync(new SyncOptions { SkipWithoutImage = true, DeleteOrphans = false });

                Assert.True(result.Success);
                Assert.Equal(new[] { 0, 1, 0 }, new[] { result.Added, result.Skipped, result.Deleted });
                Assert.Contains(result.Warnings, w => w.Contains("Yeni"));
                Assert.Equal("Eski", client.GetProducts().Data.Single().URUN_ADI);
            }
        }

        [Fact]
        public void Sync_WithWrongPassword_FailsAtToken()
        {
            using (var standIn = new StandIn())
            {
                // The empty table is never reached, because the sync stops at the token and
                // reports one error.
                var result = new MenuSyncService(standIn.Client("wrong"), new TableProvider(), "erp").Sync();

                Assert.False(result.Success);
                Assert.StartsWith("Token alınamadı", result.Errors.Single());
            }
        }
    }
}
