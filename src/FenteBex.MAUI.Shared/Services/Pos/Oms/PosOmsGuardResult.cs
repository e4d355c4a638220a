namespace FenteBex.MAUI.Shared.Services.Pos.Oms;

/// <summary>Wynik kontroli przed eksportem.</summary>
public sealed record PosOmsGuardResult(
	PosOmsGuardAction Action, string? FiscalId = null, string? Layer = null, string? Reason = null)
	{ public static readonly PosOmsGuardResult Proceed = new(PosOmsGuardAction.Proceed); }
