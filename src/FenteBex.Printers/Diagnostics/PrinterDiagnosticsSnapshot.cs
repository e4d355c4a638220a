using FenteBex.Printers.Models;

namespace FenteBex.Printers.Diagnostics;

/// <summary>
/// Uprawnienie do sprzedaży przez bieżące połączenie, tak jak podaje je drukarka.
/// </summary>
public enum SalePermission
{
    Allowed,
    /// <summary>NOVITUS: port pomocniczy PC2; POSNET: brak przypisania portu PC; inne: interfejs zablokowany pierwszym paragonem.</summary>
    WrongInterface,
    OtherInterfaceTransaction,
    DailyReportRequired,
    Refused,
}

/// <summary>Jeden odczyt diagnostyczny: rozkaz, odpowiedź albo błąd i czas.</summary>
public sealed record DiagnosticRead(string Command, string? Response, string? Error, long Ms);

/// <summary>
/// Stan drukarki zebrany przez „Sprawdź drukarkę”. Null w polu oznacza „drukarka nie podała”.
/// </summary>
public sealed class PrinterDiagnosticsSnapshot
{
    public PrinterProtocol Protocol { get; init; }
    public ConnectionType Connection { get; init; }
    /// <summary>
    /// Each entry holds either a response or an error for one command, so failed reads stay listed
    /// next to successful ones.
    /// </summary>
    public List<DiagnosticRead> Reads { get; } = [];

    // Połączenie
    public bool Responded { get; set; }
    /// <summary>
    /// The ELZAB reader sets this together with Responded, after the first status reply; the time
    /// covers that whole first exchange.
    /// </summary>
    public long? ResponseMs { get; set; }
    public string? ConnectError { get; set; }
    public bool ConnectionLost { get; set; }

    // Mechanizm i transakcja
    public bool? MenuOpen { get; set; }
    public bool? WaitingForUser { get; set; }
    public bool? MechanismError { get; set; }
    public bool? QueueEmpty { get; set; }
    public bool? PaperNearEnd { get; set; }
    public bool? PaperOut { get; set; }
    public bool? CoverOpen { get; set; }
    public int? MechanismStatusCode { get; set; }
    public bool? TransactionOpen { get; set; }

    // Port i sprzedaż
    public string? ActivePort { get; set; }
    public bool? OtherInterfaceHoldsTransaction { get; set; }
    public SalePermission? SalePermission { get; set; }
    public string? SalePermissionCode { get; set; }
    public string? SalePermissionText { get; set; }
    public bool? ThermalOverTcp { get; set; }
    public string? CodePageRaw { get; set; }
    public bool? CodePageOk { get; set; }
    public string? PortProtocolRaw { get; set; }

    // Tryb pracy
    public bool? FiscalMode { get; set; }
    public bool? ReadOnlyMode { get; set; }
    public bool? TrainingMode { get; set; }
    public bool? SaleBlocked { get; set; }
    public bool? NoFiscalMemory { get; set; }
    public bool? ServiceJumper { get; set; }
    public bool? RamCleared { get; set; }
    public string? UniqueNo { get; set; }

    // Raporty i zegar
    public DateTime? LastDailyReportDate { get; set; }
    public bool? DailyReportOverdue { get; set; }
    public bool? MonthlyReportDue { get; set; }
    public DateTimeOffset? PrinterClock { get; set; }
    /// <summary>
    /// Not nullable, so false stands both for no offset and for a clock that was never read.
    /// </summary>
    public bool ClockHasOffset { get; set; }

    // Sieć i repozytorium
    public NetworkConfig? Network { get; set; }
    public string? CurrentIp { get; set; }
    public string? CurrentMask { get; set; }
    public string? CurrentGateway { get; set; }
    public DateTimeOffset? RepositoryLastOk { get; set; }
    public bool? RepositoryLastResultOk { get; set; }
    public bool? InternetAvailable { get; set; }
    public bool? RepositoryOverdue { get; set; }
    public bool? ProducerServerInitialized { get; set; }
    public string? UsbDriverType { get; set; }

    // E-paragony
    public bool? EparagonEnabled { get; set; }
    public string? EparagonServer { get; set; }
    public string? EparagonMode { get; set; }
    public int? EdocPending { get; set; }
    public int? EdocFailed { get; set; }
    public int? EdocFree { get; set; }
    public bool? LastEparagonDeferred { get; set; }

    public string? Model { get; set; }
    public string? Firmware { get; set; }
}

/// <summary>Ustawienia programu potrzebne do oceny stanu drukarki.</summary>
public sealed class PrinterCheckContext
{
    public PrinterProtocol Protocol { get; init; }
    public ConnectionType Connection { get; init; }
    /// <summary>
    /// Address and serial port default to empty rather than null, so they can be read without a
    /// null check whichever connection is configured.
    /// </summary>
    public string IpAddress { get; init; } = "";
    public int IpPort { get; init; }
    public string SerialPort { get; init; } = "";
    public int SerialSpeed { get; init; }
    public bool PaperOnly { get; init; }
    public bool LicenseKeyPresent { get; init; }
    public bool EparagonActiveInProgram { get; init; }
    public string? ExpectedEparagonServer { get; init; }
    public string? AlternativeEparagonServer { get; init; }
    public bool BackupServerSwitchOn { get; init; }
    public bool? ProgramConnectedToEparagonServer { get; init; }
    public DateTimeOffset? EparagonServerLastConnected { get; init; }
    public string? EparagonServerLastError { get; init; }
    public int? PendingElzabJwsCount { get; init; }
    public TimeSpan? PcClockSkewVsServer { get; init; }
}
