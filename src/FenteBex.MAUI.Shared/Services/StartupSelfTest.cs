/*
 * Runs an unattended self-test chosen by a mode value and reports the result as a process exit
 * code (0 or 1), not a window. Values come from Overrides first and then from environment
 * variables, so Overrides must be set (for example from ParseEnvFile) before Run. The modes
 * eparagon and papier print one test receipt over IP. Any other mode runs independent checks for
 * PDF generation, SQLite and serial ports. Each path builds a text report, writes it to a file in
 * the data directory and echoes it to the console.
 */
namespace FenteBex.MAUI.Shared.Services;

using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using FenteBex.Printers;
using FenteBex.Printers.Models;
using FenteBex.Printers.Printers;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using PdfSharp.Pdf.IO;

/// <summary>
/// Autotest uruchamiany przez zmienną środowiskową <c>FENTEBEX_SELFTEST</c> (tryby <c>pdf</c>, <c>eparagon</c>,
/// <c>papier</c>) — sprawdza bez klikania generowanie PDF, bazę SQLite i porty szeregowe albo druk paragonu.
/// Wyjście: konsola oraz plik raportu w katalogu danych.
/// </summary>
public static class StartupSelfTest
{
    public const string EnvironmentVariable = "FENTEBEX_SELFTEST";

    /// <summary>Z czym łączyć automat eParagonu/papieru, postać: <c>PROTOKÓŁ|adres|port</c>,
    /// np. <c>POSNET|192.168.50.173|6666</c>. Dla <c>POSNET</c> cena pozycji jest mnożona przez 100.</summary>
    public const string PrinterVariable = "FENTEBEX_SELFTEST_PRINTER";

    /// <summary>Numer transakcji (IDZ): musi zaczynać się od <c>HWTEST-</c> i mieć najwyżej 40 znaków.</summary>
    public const string OrderVariable = "FENTEBEX_SELFTEST_ORDER";

    /// <summary>Alternatywa dla zmiennych środowiskowych: plik w katalogu danych,
    /// linie <c>NAZWA=wartość</c>, <c>#</c> to komentarz.
    /// Kolejność pierwszeństwa: wartości z pliku, potem zmienne środowiskowe.</summary>
    public const string EnvFileName = "selftest.env";

    /// <summary>Wartości z pliku — zmienne odczyta się najpierw stąd.
    /// Porównanie nazw z rozróżnianiem wielkości liter.</summary>
    public static IReadOnlyDictionary<string, string>? Overrides { get; set; }

    /// <summary>
    /// Each line that is not blank and not a # comment is split at its first '=', so "A=b=c" gives
    /// key "A" and value "b=c". A later duplicate key overwrites an earlier one, and null text
    /// gives an empty dictionary.
    /// </summary>
    public static Dictionary<string, string> ParseEnvFile(string text)
    {
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var line in (text ?? "").Split('\n'))
        {
            // Splitting only on '\n' leaves a '\r' at the end of CRLF lines, and Trim removes it.
            // The leading byte-order mark is stripped so that the first key of a file saved with
            // one still matches.
            var t = line.Trim().TrimStart('\uFEFF');
            if (t.Length == 0 || t.StartsWith('#')) continue;
            var eq = t.IndexOf('=');
            // eq is -1 when there is no '=' and 0 when the key is empty. Both cases are skipped.
            if (eq <= 0) continue;
            values[t[..eq].Trim()] = t[(eq + 1)..].Trim();
        }
        return values;
    }

    /// <summary>
    /// A name found in Overrides hides the environment variable even when its value is empty. With
    /// a dictionary from ParseEnvFile the lookup is case-sensitive.
    /// </summary>
    private static string? Get(string name) => Overrides != null && Overrides.TryGetValue(name, out var v) ? v : Environment.GetEnvironmentVariable(name);

    /// <summary>Tryb, w którym sam uruchomiony program coś wykonuje bez klikania
    /// (autotest wraca kodem wyjścia, nie okienkiem).</summary>
    private static string? Mode => Get(EnvironmentVariable)?.Trim().ToLowerInvariant();

    /// <summary>Czy tryb autotestu jest włączony.</summary>
    public static bool IsRequested() => Mode is "pdf" or "eparagon" or "papier";

    public static int Run(string dataDir)
    {
        // Running the async path on the thread pool before blocking keeps its awaits off any
        // synchronization context of the calling thread, which could otherwise deadlock on
        // GetResult.
        if (Mode is "eparagon" or "papier")
            return Task.Run(() => RunEReceiptAsync(dataDir, Mode == "papier")).GetAwaiter().GetResult();

        var report = new System.Text.StringBuilder();
        var ok = true;
        report.AppendLine($"AB eParagon — autotest {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
        report.AppendLine($"System: {RuntimeInformation.OSDescription}, {RuntimeInformation.ProcessArchitecture}, .NET {Environment.Version}");
        report.AppendLine($"Wersja programu: {typeof(StartupSelfTest).Assembly.GetName().Version}");
        report.AppendLine($"Katalog danych: {dataDir}");
        // The data directory is created up front because the checks below write their files into
        // it.
        Directory.CreateDirectory(dataDir);

        // Each check goes through New, so an exception fails only that line and the remaining
        // checks still run.
        New("PDF techniczny e-paragonu", () =>
        {
            // A long dotted string is passed both inside the JSON and as a separate argument. The
            // Polish diacritics in the product name test non-ASCII text in the PDF.
            var att = "eyJhbGciOiJFUzI1NiJ9." + new string('A', 900) + "." + new string('Z', 120);
            var json = "{\"protoVersion\":\"1.0\",\"IDZ\":\"SELFTEST|R-1\",\"deviceType\":\"selftest\",\"printed\":true,"
                     + $"\"data\":\"{att}\",\"body\":[{{\"line\":\"Produkt próbny ąęłóśżźćń\",\"price\":\"0,01\"}}]}}";
            var pdf = Convert.FromBase64String(EReceiptTechnicalPdf.BuildForReceipt(json, att, false));
            return Save(dataDir, "selftest-eparagon.pdf", pdf);
        });

        New("PDF raportu dobowego", () =>
        {
            // The single rate row agrees with the totals: net 1.00 plus VAT 0.23 equals gross
            // 1.23.
            var rep = new DailyReport
            {
                Protocol = PrinterProtocol.POSNET, PrinterUniqueNumber = "SELFTEST0001", ReportNumber = 1,
                ReportAt = DateTime.Now, SalesFrom = DateTime.Now.AddHours(-8), SalesTo = DateTime.Now,
                GrossTotal = 1.23m, TaxTotal = 0.23m, ReceiptCount = 1, Signature = "SELFTEST",
                OriginalDocument = "{\"selftest\":\"Zażółć gęślą jaźń\"}",
                Source = DailyReportSource.Parsed, ReadAt = DateTime.Now,
                RatesJson = System.Text.Json.JsonSerializer.Serialize(new List<DailyReportRate>
                {
                    new() { Id = "A", Rate = 23m, Gross = 1.23m, Net = 1.00m, Vat = 0.23m },
                }),
            };
            return Save(dataDir, "selftest-raport-dobowy.pdf", DailyReportPdf.BuildSingle(rep, "Autotest"));
        });

        New("Baza SQLite", () =>
        {
            var path = Path.Combine(dataDir, "selftest.sqlite");
            // With pooling turned off, disposing the connection really closes it and releases the
            // database file.
            using var c = new SqliteConnection("Data Source=" + path + ";Pooling=False");
            c.Open();
            using var cmd = c.CreateCommand();
            // CREATE and INSERT return no rows, so ExecuteScalar returns the version from the
            // SELECT. Because of IF NOT EXISTS, the table is kept between runs and gains one row
            // per run.
            cmd.CommandText = "CREATE TABLE IF NOT EXISTS t(x TEXT); INSERT INTO t VALUES('ąę'); SELECT sqlite_version();";
            var r = cmd.ExecuteScalar();
            return $"SQLite {r}, plik {path}";
        });

        New("Porty szeregowe", () =>
        {
            var ports = SerialPortList.GetPorts();
            // Having no ports is still a pass; it is reported as "brak".
            return ports.Length == 0 ? "brak" : string.Join(", ", ports);
        });

        report.AppendLine(ok ? "WYNIK: OK" : "WYNIK: BŁĄD");
        // A failed write of the report file fails the run, but the report is still printed to the
        // console.
        try { File.WriteAllText(Path.Combine(dataDir, "selftest.txt"), report.ToString(), new System.Text.UTF8Encoding(false)); }
        catch { ok = false; }
        Console.WriteLine(report.ToString());
        return ok ? 0 : 1;

        // The local function captures report and ok. A failure records the full exception text,
        // including the stack trace.
        void New(string name, Func<string> action)
        {
            try { report.AppendLine($"OK    {name}: {action()}"); }
            catch (Exception ex) { ok = false; report.AppendLine($"BŁĄD  {name}: {ex}"); }
        }
    }

    /// <summary>Druk paragonu testowego na 0,01 zł na drukarce z <see cref="PrinterVariable"/> — jako e-paragon
    /// albo paragon papierowy (<paramref name="paper"/> = <c>true</c>), z numerem transakcji z
    /// <see cref="OrderVariable"/>.</summary>
    private static async Task<int> RunEReceiptAsync(string dataDir, bool paper = false)
    {
        var report = new System.Text.StringBuilder();
        report.AppendLine($"AB eParagon — autotest {(paper ? "paragonu papierowego" : "e-paragonu")} {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
        report.AppendLine($"System: {RuntimeInformation.OSDescription}, {RuntimeInformation.ProcessArchitecture}, .NET {Environment.Version}");
        report.AppendLine($"Wersja programu: {typeof(StartupSelfTest).Assembly.GetName().Version}");

        // ok stays false unless the printer call completes, so any exception ends as a failure.
        var ok = false;
        try
        {
            var spec = (Get(PrinterVariable) ?? "").Split('|');
            var order = Get(OrderVariable)?.Trim() ?? "";
            if (spec.Length != 3 || !Enum.TryParse<PrinterProtocol>(spec[0], true, out var protocol) || !int.TryParse(spec[2], out var port))
                throw new ArgumentException("FENTEBEX_SELFTEST_PRINTER ma mieć postać PROTOKÓŁ|adres|port, np. POSNET|192.168.50.173|6666");
            // The prefix check is ordinal, so "hwtest-" is rejected.
            if (!order.StartsWith("HWTEST-", StringComparison.Ordinal) || order.Length > 40)
                throw new ArgumentException("FENTEBEX_SELFTEST_ORDER musi zaczynać się od HWTEST- (najwyżej 40 znaków).");

            // Log messages from the connector go into the same report, between the header and the
            // result lines.
            var log = new ReportLogger(report);
            var settings = new PrinterConnectionDetails
            {
                ConnectionType = ConnectionType.Ip, PrinterProtocol = protocol, IpAddress = spec[1], IpPort = port,
                MaxLineLength = 40, eParagonActive = true, CashierName = "TEST", MachineNumber = "1",
            };
            settings.SetPrinterConnector(log);
            // The "N" format gives 32 hex digits with no hyphens, and the first 10 become the
            // receipt id. That id is shared by the receipt and its product.
            var id = Guid.NewGuid().ToString("N")[..10];
            var receipt = new Receipt
            {
                PriceCurrency = "PLN", ReceiptId = id, OrderNumber = order, ReceiptFullNr = order, DateAdd = DateTime.Now,
                PaymentMethod = "gotówka", Nip = "", BypassEParagon = paper, Source = "API",
                Products =
                [
                    new ReceiptProduct { Sku = "TEST", Name = "TEST", PriceBrutto = 0.01m, Quantity = 1m, TaxRate = 23m, ReceiptId = id },
                ],
            };
            // Dla tego protokołu cena pozycji jest mnożona przez 100.
            if (protocol == PrinterProtocol.POSNET)
                foreach (var p in receipt.Products) p.PriceBrutto *= 100m;
            report.AppendLine($"Drukarka: {protocol} {spec[1]}:{port}, IDZ {order}|{id}, 0,01 zł, {(paper ? "PAPIER" : "e-paragon")}");
            var sw = System.Diagnostics.Stopwatch.StartNew();
            var response = await settings.PrinterConnector!.PrintReceipt(receipt).ConfigureAwait(false);
            sw.Stop();
            // Both the success flag and an effective outcome of Printed are needed. A successful
            // response with any other outcome still fails the run.
            ok = response.Sucess && response.EffectiveOutcome == PrintOutcome.Printed;
            report.AppendLine($"WYNIK DRUKARKI: Outcome={response.Outcome} Sucess={response.Sucess} Nr={response.ReceiptNumber} czas={sw.ElapsedMilliseconds} ms");
            if (!string.IsNullOrEmpty(response.Message)) report.AppendLine($"Komunikat: {response.Message}");
        }
        catch (Exception ex)
        {
            // Validation errors from the spec and order checks also end up here, as report lines.
            report.AppendLine($"BŁĄD: {ex}");
        }

        report.AppendLine(ok ? "WYNIK: OK" : "WYNIK: BŁĄD");
        try
        {
            // This path does not go through the directory creation in Run, so the directory is
            // created here before the write.
            Directory.CreateDirectory(dataDir);
            // The report file name depends on the mode, so e-receipt and paper runs do not
            // overwrite each other.
            File.WriteAllText(Path.Combine(dataDir, paper ? "selftest-papier.txt" : "selftest-eparagon.txt"),
                              report.ToString(), new System.Text.UTF8Encoding(false));
        }
        catch { ok = false; }
        Console.WriteLine(report.ToString());
        return ok ? 0 : 1;
    }

    private static string Save(string dir, string name, byte[] pdf)
    {
        // The file is rejected if it has fewer than 100 bytes or does not start with "%P". The
        // exception makes New mark that check as failed.
        if (pdf.Length < 100 || pdf[0] != (byte)'%' || pdf[1] != (byte)'P')
            throw new InvalidOperationException($"To nie jest PDF ({pdf.Length} B).");
        var path = Path.Combine(dir, name);
        File.WriteAllBytes(path, pdf);
        return $"{pdf.Length} B → {path}";
    }

    /// <summary>
    /// Passes the connector's log entries into the report builder at Debug level and above, so
    /// Trace entries are dropped.
    /// </summary>
    private sealed class ReportLogger(System.Text.StringBuilder report) : ILogger<PrinterConnector>
    {
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;
        public bool IsEnabled(LogLevel logLevel) => logLevel >= LogLevel.Debug;
        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
        {
            // The lock on the builder keeps log calls made at the same time from mixing their
            // appends.
            lock (report) report.AppendLine($"  {DateTime.Now:HH:mm:ss.fff} {logLevel}: {formatter(state, exception)}" + (exception != null ? " | " + exception.Message : ""));
        }
    }
}
