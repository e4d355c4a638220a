/*
 * Shows, in a card, what the printer's memory holds for one receipt, loading it through
 * PrinterMemoryService when parameters are set. The docs field is the only state that loading and
 * rendering share: null renders a loading line, an empty list renders a no-data message with a
 * link, and otherwise each document gets one block of rows. OnParametersSetAsync captures the
 * requested id so that a result arriving after ReceiptId has changed is dropped. Dispose cancels
 * the shared token so a read still pending can stop, and the resulting OperationCanceledException
 * is swallowed.
 */
using FenteBex.MAUI.Shared.Data;
using FenteBex.MAUI.Shared.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using System.Globalization;

namespace FenteBex.MAUI.Shared.Components;

/// <summary>
/// What the printer holds about a receipt - "In the printer" on the verification page.
/// The data is loaded in the background, so the page around the panel does not wait for it.
/// </summary>
public class PrinterMemoryReceiptInfo : ComponentBase, IDisposable
{
    [Parameter, EditorRequired] public string ReceiptId { get; set; } = "";

    [Inject] private PrinterMemoryService Memory { get; set; } = default!;
    [Inject] private FiscalLicenseMode License { get; set; } = default!;

    // cancelled when the component goes away, so a pending read stops waiting
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// Null means no load has finished yet; a failed load sets an empty array, so null lasts only
    /// until the first read ends.
    /// </summary>
    private IReadOnlyList<PrinterMemoryDocument>? docs;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "modern-card");
        builder.AddAttribute(2, "id", "printer-memory-receipt");
        builder.AddMarkupContent(3, "<div class=\"card-header-modern\">W pamięci drukarki</div>");

        if (docs == null)
        {
            builder.AddMarkupContent(4, "<p>⏳ Ładowanie…</p>");
        }
        else if (docs.Count == 0)
        {
            builder.AddMarkupContent(5, "<p>Brak danych z pamięci drukarki dla tego paragonu. Sprawdź pamięć na stronie <a href=\"pamiec-drukarki\">Pamięć drukarki</a>.</p>");
        }
        else
        {
            // The sequence numbers are fixed per source position and repeat on every pass of the
            // loop, so the renderer diffs each document's block by its position in the list.
            foreach (var doc in docs)
            {
                builder.OpenElement(6, "div");
                builder.AddAttribute(7, "class", "data-card-row");
                builder.AddMarkupContent(8, "<span class=\"label\">Zgodność</span>");
                builder.OpenElement(9, "span");
                builder.AddAttribute(10, "class", "value");
                builder.AddContent(11, PrinterMemoryService.StateLabel(doc.MatchState));
                builder.CloseElement();
                builder.CloseElement();

                // IssuedAtIsApproximate drops the time and adds the ≈ prefix, so an approximate
                // date shows as ≈ dd.MM.yyyy while an exact one shows as dd.MM.yyyy HH:mm.
                if (doc.IssuedAt is DateTime issuedAt)
                {
                    builder.OpenElement(12, "div");
                    builder.AddAttribute(13, "class", "data-card-row");
                    builder.AddMarkupContent(14, "<span class=\"label\">Data w drukarce</span>");
                    builder.OpenElement(15, "span");
                    builder.AddAttribute(16, "class", "value");
                    builder.AddContent(17, doc.IssuedAtIsApproximate
                        ? "≈ " + issuedAt.ToString("dd.MM.yyyy")
                        : issuedAt.ToString("dd.MM.yyyy HH:mm"));
                    builder.CloseElement();
                    builder.CloseElement();
                }

                if (!string.IsNullOrEmpty(doc.PrintoutNo))
                {
                    builder.OpenElement(18, "div");
                    builder.AddAttribute(19, "class", "data-card-row");
                    builder.AddMarkupContent(20, "<span class=\"label\">Numer w drukarce</span>");
                    builder.OpenElement(21, "span");
                    builder.AddAttribute(22, "class", "value");
                    builder.AddContent(23, doc.PrintoutNo);
                    builder.CloseElement();
                    builder.CloseElement();
                }

                // The row needs both numbers; if either is null the row is left out rather than
                // shown half-filled.
                if (doc.DayNo is int dayNo && doc.NoInDay is int noInDay)
                {
                    builder.OpenElement(24, "div");
                    builder.AddAttribute(25, "class", "data-card-row");
                    builder.AddMarkupContent(26, "<span class=\"label\">Doba / numer w dobie</span>");
                    builder.OpenElement(27, "span");
                    builder.AddAttribute(28, "class", "value");
                    builder.AddContent(29, dayNo);
                    builder.AddContent(30, " / ");
                    builder.AddContent(31, noInDay);
                    builder.CloseElement();
                    builder.CloseElement();
                }

                if (doc.GrossTotal is decimal grossTotal)
                {
                    builder.OpenElement(32, "div");
                    builder.AddAttribute(33, "class", "data-card-row");
                    builder.AddMarkupContent(34, "<span class=\"label\">Kwota w drukarce</span>");
                    builder.OpenElement(35, "span");
                    builder.AddAttribute(36, "class", "value");
                    // Polish formatting with two decimals, so 1234.5 shows as 1 234,50, followed
                    // by the zł suffix.
                    builder.AddContent(37, grossTotal.ToString("N2", CultureInfo.GetCultureInfo("pl-PL")));
                    builder.AddMarkupContent(38, " zł");
                    builder.CloseElement();
                    builder.CloseElement();
                }

                // Paper-only licences see neither of the two electronic rows.
                if (!License.IsPaperOnly)
                {
                    // A default Protocol selects the delivery-state row; any other value shows
                    // only whether an electronic document is present in the printer.
                    if (doc.Protocol == default)
                    {
                        builder.OpenElement(39, "div");
                        builder.AddAttribute(40, "class", "data-card-row");
                        builder.AddMarkupContent(41, "<span class=\"label\">Stan wysyłki e-paragonu</span>");
                        builder.OpenElement(42, "span");
                        builder.AddAttribute(43, "class", "value");
                        builder.AddContent(44, PrinterMemoryService.DeliveryLabel(doc.ElectronicDeliveryState));
                        builder.CloseElement();
                        builder.CloseElement();
                    }
                    else
                    {
                        builder.OpenElement(45, "div");
                        builder.AddAttribute(46, "class", "data-card-row");
                        builder.AddMarkupContent(47, "<span class=\"label\">Dokument elektroniczny w drukarce</span>");
                        builder.OpenElement(48, "span");
                        builder.AddAttribute(49, "class", "value");
                        builder.AddContent(50, doc.HasElectronicDocument ? "Jest" : "Brak");
                        builder.CloseElement();
                        builder.CloseElement();
                    }
                }

                builder.OpenElement(51, "p");
                builder.AddAttribute(52, "style", "font-size: 0.85rem; color: var(--global-palette6); margin: 0.5rem 0 0;");
                builder.AddContent(53, "Odczytano z drukarki: ");
                // ReadAt is relabelled as UTC without any shift and then converted to local time,
                // so it must hold a UTC value whatever its Kind; a value stored as local time
                // would come out shifted by the UTC offset.
                builder.AddContent(54, DateTime.SpecifyKind(doc.ReadAt, DateTimeKind.Utc).ToLocalTime().ToString("dd.MM.yyyy HH:mm"));
                builder.AddContent(55, ".");
                builder.CloseElement();
            }
        }

        builder.CloseElement();
    }

    protected override async Task OnParametersSetAsync()
    {
        // The id is copied before the await because ReceiptId can change while the read runs;
        // comparing it afterwards keeps an older, slower read from overwriting the current
        // receipt's data.
        var requestedId = ReceiptId;
        try
        {
            // ComponentBase renders once while this await is pending, which shows the loading
            // line, and again after the method returns with docs set.
            var result = await Memory.GetForReceiptAsync(requestedId, _cts.Token);
            if (requestedId == ReceiptId)
                docs = result;
        }
        catch (OperationCanceledException)
        {
            // left the page
        }
        catch (Exception)
        {
            // Any other failure becomes an empty list, so the user gets the no-data message and
            // link instead of a loading line that never ends.
            if (requestedId == ReceiptId)
                docs = Array.Empty<PrinterMemoryDocument>();
        }
    }

    public void Dispose()
    {
        // Cancel must come before Dispose, because calling Cancel on a disposed source throws.
        _cts.Cancel();
        _cts.Dispose();
    }
}
