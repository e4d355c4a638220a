using FenteBex.Printers;

namespace FenteBex.MAUI.Shared.Services;

/// <summary>
/// Podgląd przywrócenia wpisu historii — stan, jaki powstanie w edytorze po zatwierdzeniu.
/// <para>
/// <see cref="Settings"/> to <b>te same obiekty</b> co aktualne ustawienia, z nałożoną migawką wpisu.
/// <see cref="Changes"/> to różnica względem stanu <i>sprzed</i> nałożenia — <c>OldValue</c> pokazuje
/// to, co zastąpi przywrócenie.
/// </para>
/// </summary>
public sealed record RestorePreview(FiscalUserSettings Settings, IReadOnlyList<SettingsChange> Changes,
    DateTime SourceChangedAt);
