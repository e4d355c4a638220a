namespace FenteBex.MAUI.Shared.Services.Scanning;

/// <summary>Wynik skanowania kodu kreskowego.</summary>
public sealed record BarcodeScan(string Code, string Format, BarcodeSource Source, DateTimeOffset At);
