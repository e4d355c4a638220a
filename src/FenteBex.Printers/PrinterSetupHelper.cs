/*
 * Pushes the e-receipt server address and the character encoding to a fiscal printer, and builds
 * the Polish confirmation text shown after a connection test that reached the printer.
 */
using FenteBex.Printers.Printers;
using Microsoft.Extensions.Logging;
using System.Threading.Tasks;

namespace FenteBex.Printers
{
    public static class PrinterSetupHelper
    {
        public const string MainEparagonBaseUrl = "https://epar.example";

        // Wysyła na drukarkę bieżące ustawienia z konfiguratora: adres serwera e-paragonu (derywowany z klucza
        // licencji i bazy) oraz kodowanie znaków.
        // eparagonBaseUrl nadpisuje bazę serwera; brak = główny serwer e-paragonu.
        public static async Task SendSettingsAndEncodingAsync(FiscalUserSettings settings, ILogger<PrinterConnector> printerLogger, string eparagonBaseUrl = null)
        {
            PrinterConnectionDetails pcd = settings.PrinterConnectionDetails;
            // Runs before the PrinterConnector calls below, because they use the connector
            // attached to these details.
            pcd.SetPrinterConnector(printerLogger);
            // A null, empty or whitespace override falls back to MainEparagonBaseUrl. Trailing
            // slashes are trimmed, so an override ending in '/' does not produce '//' before
            // api/printer.
            string baseUrl = string.IsNullOrWhiteSpace(eparagonBaseUrl) ? MainEparagonBaseUrl : eparagonBaseUrl.TrimEnd('/');
            // The address is stored on the connection details as well as sent, and it ends in the
            // 16-character token from GetLicenseHash.
            pcd.eParagonServer = baseUrl + "/api/printer/" + FiscalTools.GetLicenseHash(settings.LicenseKey);
            await pcd.PrinterConnector.SaveEparagonDetails(pcd.eParagonServer);
            await pcd.PrinterConnector.SetEncoding();
        }

        public static string DescribeConnected(PrinterConnectionDetails pcd, string serialNumber)
        {
            string conn = pcd.ConnectionType == ConnectionType.SerialPort
                ? $"{pcd.PrinterProtocol}, {pcd.SerialPort}, {pcd.SerialPortSpeed} bit/s"
                : $"{pcd.PrinterProtocol}, {pcd.IpAddress}:{pcd.IpPort}";
            // A null or blank serial number gives the shorter message without the unique-number
            // part.
            string sn = serialNumber?.Trim();
            if (!string.IsNullOrEmpty(sn))
                return $"Połączenie prawidłowe — drukarka odpowiada ({conn}). Numer unikatowy: {sn}.";
            return $"Połączenie prawidłowe — drukarka odpowiada ({conn}).";
        }
    }
}
