/*
 * Renders the till's menu dialog in code, with no markup, by placing a list of buttons inside a
 * PosDialog. Each button raises OnAction with its own KasaMenuAction, and closing the dialog
 * raises OnCancel. Which items appear depends on the parameters. Training hides receipts and
 * parked bills, the switch and logout entries need a cashier, and the full-program entry needs
 * ShowFullProgram. A lock icon marks items flagged as locked.
 */
using FenteBex.MAUI.Shared.Components.Kasa;
using FenteBex.MAUI.Shared.Services.Pos;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace FenteBex.MAUI.Shared.Pages.Kasa;

public class KasaMenuDialog : ComponentBase
{
    [Parameter] public bool Training { get; set; }
    [Parameter] public PosUserInfo? Cashier { get; set; }
    [Parameter] public int ParkedCount { get; set; }
    [Parameter] public bool ManagerNeedsPin { get; set; }
    // Pokazuje przycisk „Pełny program”.
    [Parameter] public bool ShowFullProgram { get; set; }
    [Parameter] public string? Note { get; set; }
    [Parameter] public EventCallback<KasaMenuAction> OnAction { get; set; }
    [Parameter] public EventCallback OnCancel { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PosDialog>(0);
        builder.AddComponentParameter(1, "Title", "Menu");
        builder.AddComponentParameter(2, "Size", "sm");
        builder.AddComponentParameter(3, "Id", "kasa-menu-dialog");
        builder.AddComponentParameter(4, "OnClose", EventCallback.Factory.Create(this, OnCancel));
        // The menu body goes to PosDialog as its ChildContent fragment, and PosDialog decides
        // where it renders.
        builder.AddComponentParameter(5, "ChildContent", (RenderFragment)RenderMenu);
        builder.CloseComponent();
    }

    /// <summary>
    /// Each item gets a fixed sequence number from 2 to 8, kept even when conditional items are
    /// skipped, so Blazor's diff can still match the remaining items between renders.
    /// </summary>
    private void RenderMenu(RenderTreeBuilder b)
    {
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "kd-list");
        if (!Training)
        {
            MenuItem(b, 2, "kasa-menu-recent", "receipt", KasaMenuAction.Recent,
                "Ostatnie paragony", "Numery, kwoty, e-paragony", false);
            MenuItem(b, 3, "kasa-menu-parked", "pause", KasaMenuAction.Parked,
                "Odłożone rachunki", ParkedCount == 0 ? "Brak" : $"Czeka: {ParkedCount}", false);
        }
        MenuItem(b, 4, "kasa-menu-training", "shield", KasaMenuAction.Training,
            Training ? "Zakończ ćwiczenie" : "Tryb szkoleniowy", "Sprzedaż na niby. Bez płatności i paragonów.", !Training);
        if (Cashier is not null)
        {
            MenuItem(b, 5, "kasa-menu-switch", "user", KasaMenuAction.SwitchCashier,
                "Zmień kasjera", $"Teraz: {Cashier.Name}", false);
            MenuItem(b, 6, "kasa-menu-logout", "logout", KasaMenuAction.Logout,
                "Wyloguj", Cashier.Name, false);
        }
        MenuItem(b, 7, "kasa-menu-manager", "shield", KasaMenuAction.Manager,
            "Tryb kierownika", "Towary, kasjerzy, rabaty, ustawienia kasy", ManagerNeedsPin);
        if (ShowFullProgram)
        {
            MenuItem(b, 8, "kasa-menu-program", "monitor", KasaMenuAction.FullProgram,
                "Pełny program", "Ustawienia, paragony, drukarka", ManagerNeedsPin);
        }
        b.CloseElement();

        // The note paragraph is left out entirely when Note is null or empty.
        if (!string.IsNullOrEmpty(Note))
        {
            b.OpenElement(9, "p");
            b.AddAttribute(10, "class", "kd-muted km-note");
            b.AddContent(11, Note);
            b.CloseElement();
        }
    }

    /// <summary>
    /// Renders one button inside its own region, so the inner sequence numbers can restart at 0
    /// without clashing with the caller's numbers or with other items.
    /// </summary>
    private void MenuItem(RenderTreeBuilder b, int region, string id, string icon, KasaMenuAction action,
        string title, string? subtitle, bool locked)
    {
        b.OpenRegion(region);
        b.OpenElement(0, "button");
        b.AddAttribute(1, "type", "button");
        b.AddAttribute(2, "class", "kd-item");
        b.AddAttribute(3, "id", id);
        // The lambda captures this item's action, so each button reports its own choice.
        b.AddAttribute(4, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnAction.InvokeAsync(action)));

        b.OpenElement(5, "span");
        b.AddAttribute(6, "class", "kd-item-icon");
        b.OpenComponent<KasaIcon>(7);
        b.AddComponentParameter(8, "Name", icon);
        b.CloseComponent();
        b.CloseElement();
        b.AddMarkupContent(9, "\r\n");

        b.OpenElement(10, "span");
        b.AddAttribute(11, "class", "kd-item-main");
        b.OpenElement(12, "strong");
        b.AddContent(13, title);
        b.CloseElement();
        b.OpenElement(14, "span");
        // The subtitle may be null, in which case the span renders empty.
        b.AddContent(15, subtitle);
        b.CloseElement();
        b.CloseElement();

        if (locked)
        {
            // Appended after the text block, inside the button, with a fixed size of 18.
            b.OpenComponent<KasaIcon>(16);
            b.AddComponentParameter(17, "Name", "lock");
            b.AddComponentParameter(18, "Size", 18);
            b.CloseComponent();
        }
        b.CloseElement();
        b.CloseRegion();
    }
}
