/*
 * Example console run that syncs products from a semicolon-separated CSV file to the menu service.
 * With five arguments it first writes the given credentials, encrypted, into menu.dat beside the
 * exe. It then builds a client from that file, checks that the CSV exists, runs MenuSyncService
 * with one console line per progress step, and prints the result, its errors and warnings, and the
 * server's product list. It returns 0 only when the sync succeeded, otherwise 1.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using ATHENA.Integration;

namespace MenuSync
{
    /// <summary>
    /// Örnek ERP sağlayıcısı: bağlantı dizesi ';' ile ayrılmış bir CSV dosyasının yoludur.
    /// </summary>
    internal sealed class CsvErpProvider : IErpProvider
    {
        public string Name => "CSV";
        public string Code => "CSV";

        public DataTable GetProducts(string connectionString)
        {
            var lines = File.ReadAllLines(connectionString);
            var table = new DataTable("Products");
            foreach (var column in lines[0].Split(';'))
                table.Columns.Add(column.Trim(), typeof(string));
            // The split stops at the column count, so a last RESIM value such as
            // "data:image/png;base64,..." keeps its own ';'.
            foreach (var line in lines.Skip(1).Where(l => l.Trim() != ""))
                table.Rows.Add(line.Split(new[] { ';' }, table.Columns.Count));
            return table;
        }

        /// <summary>
        /// Only checks that the file exists; it does not open or parse it.
        /// </summary>
        public bool TestConnection(string connectionString) => File.Exists(connectionString);
    }

    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length != 2 && args.Length != 5)
            {
                Console.WriteLine("Kullanım: MenuSync.exe <baseUrl> <products.csv> [<guid> <user> <pass>]");
                return 1;
            }
            string baseUrl = args[0], csvPath = args[1];

            // Ayar ekranının yaptığı gibi menu.dat şifreli olarak exe'nin yanına yazılır.
            if (args.Length == 5)
            {
                var config = new MenuConfig { Guid = args[2], UserName = args[3], Password = args[4] };
                // Written before FromMenuDat below, so that call reads these new credentials.
                File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "menu.dat"), CryptoHelper.Encrypt(config.ToPlain()));
            }

            MenuApiClient client;
            // Only a missing menu.dat ends the run here with code 1; other exceptions are not
            // caught.
            try { client = MenuApiClient.FromMenuDat(baseUrl); }
            catch (FileNotFoundException ex)
            {
                Console.WriteLine(ex.Message);
                return 1;
            }

            var provider = new CsvErpProvider();
            if (!provider.TestConnection(csvPath))
            {
                Console.WriteLine("CSV dosyası bulunamadı: " + csvPath);
                return 1;
            }

            // The CSV path also serves as the provider's connection string.
            var sync = new MenuSyncService(client, provider, csvPath);
            sync.Progress += (s, e) => Console.WriteLine("[{0,3}%] {1,-8} {2} {3}", e.Percentage, e.Action, e.CurrentItem, e.Status);
            var result = sync.Sync();

            Console.WriteLine(result);
            foreach (var error in result.Errors) Console.WriteLine("Hata: " + error);
            foreach (var warning in result.Warnings) Console.WriteLine("Uyarı: " + warning);

            var server = sync.GetServerProducts();
            if (server.Ok)
                foreach (var row in server.Data) Console.WriteLine("  " + row);
            return result.Success ? 0 : 1;
        }
    }
}
