using System.Globalization;
using Microsoft.AspNetCore.Components;

namespace FenteBex.MAUI.Shared.Components;

/// <summary>
/// Selektor numeru pola OMS — partial. Opcje: "{id}: {nazwa}" z <see cref="Fields"/>.
/// Gdy zapisany numer jest spoza listy, pokazuje się jako "numer (brak na liście — sprawdź pole)",
/// a gdy listy brak — jako "numer (zapisane pole)".
/// </summary>
public partial class OmsFieldSelect
{
    /// <summary>Pola OMS: numer i nazwa; null — lista niedostępna.</summary>
    [Parameter]
    public IReadOnlyDictionary<int, string> Fields { get; set; }

    /// <summary>Wybrany numer pola OMS (0 — nie wybrano).</summary>
    [Parameter]
    public int Value { get; set; }

    /// <summary>Callback Blazor <c>@bind-Value</c> — dostaje wybraną wartość sparsowaną do <c>int</c>.</summary>
    [Parameter]
    public EventCallback<int> ValueChanged { get; set; }

    /// <summary>
    /// Label of the value 0 option, meaning nothing selected.
    /// </summary>
    [Parameter]
    public string Placeholder { get; set; } = "Wybierz pole";

    [Parameter]
    public bool Disabled { get; set; }

    [Parameter]
    public string Id { get; set; }

    /// <summary>
    /// Chooses the compact row style class instead of the standard input style.
    /// </summary>
    [Parameter]
    public bool Rows { get; set; }

    private Task OnChanged(ChangeEventArgs args)
    {
        var text = args.Value?.ToString();
        // Invariant culture keeps the option value parsing independent of device locale;
        // unparsable text leaves the bound value unchanged, and choosing the placeholder sends 0.
        return int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var num)
            ? ValueChanged.InvokeAsync(num)
            : Task.CompletedTask;
    }
}
