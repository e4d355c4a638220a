using Microsoft.JSInterop;

namespace FenteBex.MAUI.Shared.Services.Scanning;

/// <summary>Formaty kodów do rozpoznania.</summary>
[Flags]
public enum ScanFormats
{
    None = 0,
    Ean13 = 1,
    Ean8 = 2,
    UpcA = 4,
    UpcE = 8,
    Code128 = 16,
    Code39 = 32,
    Itf = 64,
    QrCode = 128,
    /// <summary>Kody towarów w sklepie.</summary>
    Retail = Ean13 | Ean8 | UpcA | UpcE,
    All = Retail | Code128 | Code39 | Itf | QrCode
}

/// <summary>Skąd przyszedł kod.</summary>
public enum BarcodeSource
{
    Camera,
    /// <summary>Czytnik USB emulujący klawiaturę.</summary>
    HidKeyboard,
    /// <summary>Wpisany ręcznie.</summary>
    Manual
}

/// <summary>Czytanie kodów kreskowych (aparat albo czytnik USB).</summary>
public interface IBarcodeScanner
{
    event EventHandler<BarcodeScan>? Scanned;

    CameraScanRequest? PendingRequest { get; }

    event Action? PendingRequestChanged;

    bool CameraAvailable { get; }

    string? CameraUnavailableHint { get; }

    IJSObjectReference? Module { get; }

    Task<BarcodeScan?> ScanOnceAsync(ScanFormats formats, CancellationToken ct = default);

    Task ScanContinuousAsync(ScanFormats formats, CancellationToken ct = default);

    void SetHidListening(bool on);

    void Submit(string code, BarcodeSource source = BarcodeSource.Manual);

    Task AttachAsync(CancellationToken ct = default);

    void Detach();
}

/// <summary>Natywny skaner aparatem (host MAUI).</summary>
public interface INativeCameraScanner
{
    bool HasCamera { get; }

    Task<BarcodeScan?> ScanOnceAsync(ScanFormats formats, bool sound, CancellationToken ct);

    Task ScanContinuousAsync(ScanFormats formats, bool sound, Action<BarcodeScan> onScan, CancellationToken ct);
}

/// <summary>Natywne źródło odczytów czytnika USB (host MAUI).</summary>
public interface INativeHidSource
{
    event Action<string>? Scanned;

    bool Listening { get; set; }
}

/// <summary>Czy urządzenie ma aparat.</summary>
public interface ICameraPresence
{
    bool HasCamera { get; }
}
