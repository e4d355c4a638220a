/*
 * Wraps another IPrinterConnector so that each printer command first waits for access through
 * PrinterAccessGate for the printer described by the connection details, then forwards the call to
 * the inner connector while that access object is held. Each operation has its own maximum wait.
 * Receipts get a priority from their source and report a retryable failure when the wait runs out.
 * Most other commands throw PrinterBusyException with a shared message instead. The access object
 * is disposed when the method ends, after the inner call has finished, except for memory reads,
 * which hand the inner connector a function to enter the gate step by step.
 */
using FenteBex.Printers.Diagnostics;
using FenteBex.Printers.Interfaces;
using FenteBex.Printers.Memory;
using FenteBex.Printers.Models;

namespace FenteBex.Printers.Printers
{
    public sealed class GatedPrinterConnector : IPrinterConnector
    {
        /// <summary>Maksymalny czas oczekiwania na wystawienie paragonu.</summary>
        internal static TimeSpan ReceiptWait { get; set; } = TimeSpan.FromSeconds(150);

        /// <summary>Maksymalny czas oczekiwania na zamknięcie dobowe.</summary>
        internal static TimeSpan DailyReportWait { get; set; } = TimeSpan.FromSeconds(150);

        /// <summary>Domyślny czas oczekiwania dla pozostałych komend (odczyty statusu, konfiguracja).</summary>
        internal static TimeSpan DefaultWait { get; set; } = TimeSpan.FromSeconds(20);

        /// <summary>Krótki czas oczekiwania na sam test łącza.</summary>
        internal static TimeSpan PingWait { get; set; } = TimeSpan.FromSeconds(5);

        /// <summary>
        /// Limits for ReadDiagnostics and for each single step of a memory read. Like the other
        /// waits they are static and settable, so a change affects every instance at once.
        /// </summary>
        internal static TimeSpan DiagnosticsWait { get; set; } = TimeSpan.FromSeconds(10);
        internal static TimeSpan MemoryStepWait { get; set; } = TimeSpan.FromSeconds(60);

        /// <summary>
        /// Shared text of every PrinterBusyException thrown here when the gate is not entered in
        /// time.
        /// </summary>
        internal const string BusyMessage = "Drukarka jest zajęta — trwa wystawianie paragonu albo inna operacja na drukarce. Spróbuj ponownie za chwilę.";

        /// <summary>
        /// Passed to every gate call and to WaitingCount, so it selects which printer's access is
        /// being requested.
        /// </summary>
        private readonly PrinterConnectionDetails _details;

        public GatedPrinterConnector(PrinterConnectionDetails details, IPrinterConnector inner)
        {
            _details = details;
            Inner = inner;
        }

        /// <summary>Wnętrze — dostęp do typowanych metod drukarek; wszystko wspólne idzie przez interfejs.</summary>
        public IPrinterConnector Inner { get; }

        /// <summary>Źródło paragonu wyznacza priorytet dostępu do drukarki: kasa najwyżej,
        /// API pośrodku, pozostałe źródła na końcu.</summary>
        internal static PrinterAccessPriority PriorityFor(Receipt r) => r.Source switch
        {
            "KASA" => PrinterAccessPriority.High,
            "API" => PrinterAccessPriority.Normal,
            _ => PrinterAccessPriority.Low
        };

        /// <summary>
        /// The priority comes from PriorityFor. For example, Source "KASA" gives High and "API"
        /// gives Normal. Any other value, including null, matches the discard and gives Low.
        /// ReceiptId is passed along to the gate with the request.
        /// </summary>
        public async Task<PrintReceiptResponse> PrintReceipt(Receipt r)
        {
            using var access = await PrinterAccessGate.TryEnterAsync(_details, ReceiptWait, PriorityFor(r), r.ReceiptId).ConfigureAwait(false);
            // Null means access was not obtained within ReceiptWait. The inner connector is never
            // called, so no receipt was started, and the caller gets NotPrintedRetry instead of an
            // exception.
            if (access is null)
            {
                return new PrintReceiptResponse
                {
                    Sucess = false,
                    Outcome = PrintOutcome.NotPrintedRetry,
                    Message = "Zamówienie " + r.OrderNumber + " | Drukarka jest zajęta inną operacją — paragon nie został wystawiony, ponowię później."
                };
            }
            return await Inner.PrintReceipt(r).ConfigureAwait(false);
        }

        /// <summary>Test łącza czeka krótko — jeśli drukarka jest zajęta, melduje niedostępność.</summary>
        public async Task<bool> Ping()
        {
            // A busy printer returns false after PingWait, exactly like an unreachable one.
            using var access = await PrinterAccessGate.TryEnterAsync(_details, PingWait).ConfigureAwait(false);
            if (access is null) return false;
            return await Inner.Ping().ConfigureAwait(false);
        }

        /// <summary>Diagnostyka odczytuje wprost z drukarki — przy zajętej drukarce melduje to od razu.</summary>
        public async Task<string> ReadElzabJws(int receiptNo, int fiscalRepNo, CancellationToken ct = default)
        {
            // Waits only one second and honours the token while queuing.
            using var access = await PrinterAccessGate.TryEnterAsync(_details, TimeSpan.FromSeconds(1), ct).ConfigureAwait(false)
                ?? throw new PrinterBusyException(BusyMessage);
            // The ELZAB type check runs only after access is held. A different inner connector
            // throws while holding access, and the using declaration disposes it as the exception
            // leaves.
            return await (Inner as ElzabConnector
                ?? throw new InvalidOperationException("Odczyt dJR wymaga drukarki ELZAB.")).ReadJws(receiptNo, fiscalRepNo, ct).ConfigureAwait(false);
        }

        /// <summary>
        /// The Run wrappers enter the gate without a token. In GetLastDailyReportNumber and
        /// ReadDailyReport, the token reaches only the inner call, not the wait.
        /// </summary>
        public Task<PrinterDetails> CheckDeviceDetails()
            => Run(Inner.CheckDeviceDetails, DefaultWait);

        public async Task<string> ReadElzabErrorText(int errorCode, CancellationToken ct = default)
        {
            using var access = await PrinterAccessGate.TryEnterAsync(_details, DefaultWait, ct).ConfigureAwait(false)
                ?? throw new PrinterBusyException(BusyMessage);
            return await (Inner as ElzabConnector
                ?? throw new InvalidOperationException("Odczyt opisu błędu wymaga drukarki ELZAB.")).ReadErrorText(errorCode, ct).ConfigureAwait(false);
        }

        public Task<bool> CheckIfEParagonExists()
            => Run(Inner.CheckIfEParagonExists, DefaultWait);

        public Task SaveEparagonDetails(string serverAddress)
            => Run(() => Inner.SaveEparagonDetails(serverAddress), DefaultWait);

        public Task SetEncoding()
            => Run(Inner.SetEncoding, DefaultWait);

        /// <summary>
        /// Uses DailyReportWait, longer than DefaultWait, like receipts.
        /// </summary>
        public Task PrintDailyReport()
            => Run(Inner.PrintDailyReport, DailyReportWait);

        public Task CancelTransaction()
            => Run(Inner.CancelTransaction, DefaultWait);

        public Task<TotalizerStatus> GetTotalizerStatus()
            => Run(Inner.GetTotalizerStatus, DefaultWait);

        public Task<EparagonConnectionTestResult> TestEparagonConnection()
            => Run(Inner.TestEparagonConnection, DefaultWait);

        public Task<NetworkConfig> GetNetworkConfig()
            => Run(Inner.GetNetworkConfig, DefaultWait);

        public Task SetNetworkConfig(NetworkConfig config)
            => Run(() => Inner.SetNetworkConfig(config), DefaultWait);

        public Task<DailyReportPointer> GetLastDailyReportNumber(CancellationToken ct = default)
            => Run(() => Inner.GetLastDailyReportNumber(ct), DefaultWait);

        public Task<DailyReportData> ReadDailyReport(int number, CancellationToken ct = default)
            => Run(() => Inner.ReadDailyReport(number, ct), DefaultWait);

        public Task<PaperlessDailyReportState> GetPaperlessDailyReport()
            => Run(Inner.GetPaperlessDailyReport, DefaultWait);

        public Task SetPaperlessDailyReport(bool enabled)
            => Run(() => Inner.SetPaperlessDailyReport(enabled), DefaultWait);

        /// <summary>
        /// Unlike the Run wrappers, the token here also cancels the wait for access.
        /// </summary>
        public async Task<PrinterDiagnosticsSnapshot> ReadDiagnostics(CancellationToken ct = default)
        {
            using var access = await PrinterAccessGate.TryEnterAsync(_details, DiagnosticsWait, ct).ConfigureAwait(false)
                ?? throw new PrinterBusyException(BusyMessage);
            return await Inner.ReadDiagnostics(ct).ConfigureAwait(false);
        }

        public Task<PrinterMemoryReadResult> ReadMemoryDocuments(PrinterMemoryQuery query,
            IProgress<PrinterMemoryProgress>? progress, CancellationToken ct = default)
        {
            // Builds a copy of the query with EnterStep and OthersWaiting replaced; the caller's
            // query is not changed. Each step waits up to MemoryStepWait at Normal priority with
            // no receipt id, under the step's own token. OthersWaiting tells the inner reader
            // whether anyone is queued for this printer.
            var gated = query with
            {
                EnterStep = async stepCt =>
                    await PrinterAccessGate.TryEnterAsync(_details, MemoryStepWait, PrinterAccessPriority.Normal, null, stepCt).ConfigureAwait(false) ??
                        throw new PrinterBusyException(BusyMessage),
                OthersWaiting = () => PrinterAccessGate.WaitingCount(_details) > 0
            };
            // No access is taken around the whole read, so between steps other commands can obtain
            // the printer.
            return Inner.ReadMemoryDocuments(gated, progress, ct);
        }

        /// <summary>Czeka na drukarkę najwyżej zadany czas — gdy ta się nie zwolni,
        /// zgłasza zajętość wyjątkiem zamiast wykonywać komendę.</summary>
        private async Task<T> Run<T>(Func<Task<T>> action, TimeSpan wait)
        {
            // Uses the gate overload without priority or token, and throws the busy exception
            // rather than running the action when the wait runs out.
            using var access = await PrinterAccessGate.TryEnterAsync(_details, wait).ConfigureAwait(false)
                ?? throw new PrinterBusyException(BusyMessage);
            return await action().ConfigureAwait(false);
        }

        /// <summary>
        /// Twin of Run&lt;T&gt; for commands that return no value.
        /// </summary>
        private async Task Run(Func<Task> action, TimeSpan wait)
        {
            using var access = await PrinterAccessGate.TryEnterAsync(_details, wait).ConfigureAwait(false)
                ?? throw new PrinterBusyException(BusyMessage);
            await action().ConfigureAwait(false);
        }
    }
}
