using System.Linq;
using ATHENA.Integration;
using Xunit;

namespace MenuIntegration.Tests
{
    public class MenuApiClientTests
    {
        [Fact]
        public void EnsureToken_WithWrongPassword_Fails401()
        {
            using (var standIn = new StandIn())
            {
                var client = standIn.Client("wrong");
                var tok = client.EnsureToken();
                Assert.False(tok.Ok);
                Assert.Equal(401, tok.Error.StatusCode);
                Assert.False(client.HasValidToken);
            }
        }

        [Fact]
        public void Product_IsCreatedListedUpdatedAndDeleted()
        {
            using (var standIn = new StandIn())
            {
                var client = standIn.Client();
                // No token is requested beforehand; the create call gets one itself, as
                // HasValidToken shows afterwards.
                var created = client.CreateProduct(new ProductDto { UrunAdi = "Ayran", Kategori = "İçecek", Fiyat = 12.5m, ResimBase64 = StandIn.Png });
                Assert.True(created.Ok);
                Assert.True(client.HasValidToken);

                var row = client.GetProducts().Data.Single(p => p.ID == created.Data);
                Assert.Equal(12.5m, row.FIYAT);
                Assert.Equal("İçecek", row.KATEGORI);
                Assert.EndsWith(".png", row.RESIM_YOL);

                var updated = client.UpdateProduct(created.Data, new ProductDto { UrunAdi = "Ayran", Kategori = "İçecek", Fiyat = 7.25m });
                Assert.True(updated.Ok && updated.Data);
                row = client.GetProducts().Data.Single();
                Assert.Equal(7.25m, row.FIYAT);
                Assert.EndsWith(".png", row.RESIM_YOL);

                var deleted = client.DeleteProduct(created.Data);
                Assert.True(deleted.Ok && deleted.Data);
                deleted = client.DeleteProduct(created.Data);
                Assert.True(deleted.Ok);
                Assert.False(deleted.Data);
            }
        }

        [Fact]
        public void CreateProduct_WithEmptyName_Fails400()
        {
            using (var standIn = new StandIn())
            {
                var created = standIn.Client().CreateProduct(new ProductDto { UrunAdi = "", Fiyat = 1m });
                Assert.False(created.Ok);
                Assert.Equal(400, created.Error.StatusCode);
            }
        }

        [Fact]
        public void DeleteAllProducts_CountsAndEmptiesTheList()
        {
            using (var standIn = new StandIn())
            {
                var client = standIn.Client();
                client.CreateProduct(new ProductDto { UrunAdi = "Su", Fiyat = 3m });
                client.CreateProduct(new ProductDto { UrunAdi = "Çay", Fiyat = 4m });

                var all = client.DeleteAllProducts();
                Assert.True(all.Ok);
                Assert.Equal(2, all.Data);
                Assert.Empty(client.GetProducts().Data);
            }
        }
    }
}
