/*
 * Declares the asynchronous operations every printer connector offers: printing, reports,
 * e-receipt setup, network settings and diagnostics. ReadDiagnostics and ReadMemoryDocuments are
 * default interface members, so a connector that does not override them throws
 * NotSupportedException or returns a not-supported result. Because they are default members, they
 * are reachable only through an IPrinterConnector reference, not through the implementing class
 * type.
 */
using FenteBex.Printers.Diagnostics;
using FenteBex.Printers.Memory;
using FenteBex.Printers.Models;

namespace FenteBex.Printers.Interfaces;

public interface IPrinterConnector
{
    Task<PrintReceiptResponse> PrintReceipt(Receipt r);
    Task<PrinterDetails> CheckDeviceDetails();
    Task<bool> CheckIfEParagonExists();
    Task SaveEparagonDetails(string serverAddress);
    Task SetEncoding();
    Task PrintDailyReport();
    Task CancelTransaction();
    Task<TotalizerStatus> GetTotalizerStatus();
    Task<EparagonConnectionTestResult> TestEparagonConnection();
    Task<NetworkConfig> GetNetworkConfig();
    Task SetNetworkConfig(NetworkConfig config);
    Task<bool> Ping();
    /// <summary>
    /// Both daily-report reads take an optional cancellation token that defaults to none, unlike
    /// the members above.
    /// </summary>
    Task<DailyReportPointer> GetLastDailyReportNumber(CancellationToken ct = default);
    Task<DailyReportData> ReadDailyReport(int number, CancellationToken ct = default);
    Task<PaperlessDailyReportState> GetPaperlessDailyReport();
    Task SetPaperlessDailyReport(bool enabled);

    /// <summary>
    /// Odczyt stanu diagnostycznego drukarki.
    /// Tylko odczyty, zero zmian w drukarce.
    /// </summary>
    Task<PrinterDiagnosticsSnapshot> ReadDiagnostics(CancellationToken ct = default)
        => throw new NotSupportedException("Ta drukarka nie obsługuje sprawdzania stanu.");

    /// <summary>
    /// Odczyt dokumentów z pamięci drukarki.
    /// </summary>
    Task<PrinterMemoryReadResult> ReadMemoryDocuments(
        PrinterMemoryQuery query,
        IProgress<PrinterMemoryProgress> progress,
        CancellationToken ct = default)
        => Task.FromResult(PrinterMemoryReadResult.NotSupported("Ta drukarka nie udostępnia odczytu pamięci."));
}
