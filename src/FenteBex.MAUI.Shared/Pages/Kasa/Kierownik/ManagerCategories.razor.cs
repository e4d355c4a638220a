/*
 * Backs a page for managing point-of-sale categories: it loads the categories, optionally with
 * archived ones, and counts catalog products per category. It also lets the user add, edit,
 * reorder and archive them. Each change goes through the category service and then calls
 * LoadAsync, so the list and the counts are fetched again. One cancellation source is shared by
 * all calls and is cancelled on disposal, and every handler swallows the resulting cancellation.
 */
using FenteBex.MAUI.Shared.Components.KasaManager;
using FenteBex.MAUI.Shared.Data;
using FenteBex.MAUI.Shared.Layout;
using FenteBex.MAUI.Shared.Services.Pos;
using Microsoft.AspNetCore.Components;

namespace FenteBex.MAUI.Shared.Pages.Kasa.Kierownik;

/// <summary>
/// Kategorie kasy: lista z kolorem, ikoną i liczbą towarów, dodawanie/edycja (modal),
/// kolejność (strzałki), archiwizacja.
/// </summary>
[Layout(typeof(KasaManagerLayout))]
[Route("/kasa/kierownik/kategorie")]
public partial class ManagerCategories : IDisposable
{
    [Inject] private PosCatalogService Catalog { get; set; } = null!;
    [Inject] private PosCategoryService Categories { get; set; } = null!;

    private readonly CancellationTokenSource _cts = new();

    private List<PosCategory> _items = [];
    /// <summary>
    /// Product count keyed by category id; products with no category are left out.
    /// </summary>
    private Dictionary<int, int> _counts = new();

    private bool _loading = true;
    private bool _showArchived;

    private bool _busy;
    private bool _saving;
    private PosCategoryInput? _editing;
    private string? _error;

    private KmToast _toast = null!;

    //  12 ikon do wyboru.
    private static readonly string[] Icons = ["☕", "🍵", "🥤", "🍰", "🥪", "🍳", "🍦", "🍷", "🥐", "🍕", "🥗", "🍫"];

    /// <summary>
    /// _loading starts true, and the finally block in LoadAsync clears it even after a failure or
    /// cancellation.
    /// </summary>
    protected override Task OnInitializedAsync() => LoadAsync();

    private async Task LoadAsync()
    {
        try
        {
            _items = await Categories.ListAsync(_showArchived, _cts.Token);
            var products = await Catalog.ListAsync(false, _cts.Token);
            // Example: products with CategoryId 3, 3, 5 and null give {3: 2, 5: 1}.
            _counts = products.Where(p => p.CategoryId is not null)
                              .GroupBy(p => p.CategoryId!.Value)
                              .ToDictionary(g => g.Key, g => g.Count());
        }
        catch (OperationCanceledException) { }
        finally { _loading = false; }
    }

    private void Add()
    {
        _error = null;
        //  Domyślnie pierwszy wolny kolor z palety (żeby zwykle nie trzeba było dotykać KOLOR).
        var used = _items.Select(c => c.Color).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Takes the first palette colour no listed category uses, compared case-insensitively; if
        // every colour is taken, it falls back to the first one.
        var free = KmColors.Palette.Select(p => p.Hex).FirstOrDefault(h => !used.Contains(h))
                   ?? KmColors.Palette[0].Hex;
        _editing = new PosCategoryInput { Color = free };
    }

    private void Edit(PosCategory c)
    {
        _error = null;
        _editing = new PosCategoryInput { Id = c.Id, Name = c.Name, Color = c.Color, Icon = c.Icon };
    }

    private async Task SaveAsync()
    {
        if (_editing is null) return;
        _saving = true;
        _error = null;
        try
        {
            var r = await Categories.SaveAsync(_editing, _cts.Token);
            // On failure _editing is kept, so the form stays filled and shows the error.
            if (!r.Ok) { _error = r.Error; return; }
            _editing = null;
            await LoadAsync();
            _toast.Show("Zapisano kategorię: " + r.Value!.Name);
        }
        catch (OperationCanceledException) { }
        finally { _saving = false; }
    }

    //  Strzałka w górę/dół: zapisuję całą nową kolejność widocznych kategorii i wczytuję listę od nowa.
    private async Task MoveAsync(int index, int direction)
    {
        // The index counts only non-archived categories. Example: visible [A, B, C] with
        // MoveAsync(2, -1) becomes [A, C, B], and the ids are sent in that order. Moving the first
        // item up or the last item down returns early.
        var visible = _items.Where(c => !c.IsArchived).ToList();
        var target = index + direction;
        if (index < 0 || target < 0 || target >= visible.Count) return;

        (visible[index], visible[target]) = (visible[target], visible[index]);

        _busy = true;
        try
        {
            await Categories.ReorderAsync(visible.Select(c => c.Id).ToList(), _cts.Token);
            await LoadAsync();
        }
        catch (OperationCanceledException) { }
        finally { _busy = false; }
    }

    private async Task ToggleArchiveAsync(PosCategory c)
    {
        _busy = true;
        try
        {
            await Categories.SetArchivedAsync(c.Id, !c.IsArchived, _cts.Token);
            await LoadAsync();
            // The message treats c.IsArchived as the state before the toggle, so true means the
            // category was just restored.
            _toast.Show(c.IsArchived
                ? "Przywrócono kategorię: " + c.Name
                : "Zarchiwizowano kategorię: " + c.Name + " — jej kafelki zniknęły z kasy.");
        }
        catch (OperationCanceledException) { }
        finally { _busy = false; }
    }

    /// <summary>
    /// Cancelling ends any pending service call with OperationCanceledException, which the handlers
    /// catch.
    /// </summary>
    public void Dispose() { _cts.Cancel(); _cts.Dispose(); }
}
