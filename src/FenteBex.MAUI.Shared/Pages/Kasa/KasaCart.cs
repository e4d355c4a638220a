/*
 * Renders the cash-register cart panel. It has a header with a sheet handle, a cashier button, a
 * title and a more button, and then the cart lines, where the selected line expands into quantity,
 * discount, remove and note tools. Below them come a footer with discount, deposit and e-receipt
 * rows, a banner, the amount to pay, payment buttons and quick chips, then an issuing overlay, and
 * a compact bar while the sheet is closed. The panel keeps no state of its own. Cart, Totals, the
 * mode flags and the Selected and Flash keys arrive as parameters, and every tap goes back through
 * an EventCallback, so the parent changes the cart and renders the panel again.
 */
using System.Linq;
using FenteBex.MAUI.Shared.Components.Kasa;
using FenteBex.MAUI.Shared.Services.Pos;
using FenteBex.Printers;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace FenteBex.MAUI.Shared.Pages.Kasa;

/// <summary>
/// Koszyk i przyciski płatności w jednym kawałku. Szerokie: po prawej (zawsze widoczny).
/// Wąskie (telefon, tablet): po lewej, u dołu schowany do samej linii z sumą i trzema
/// przyciskami płatności od razu; jeden dotyk rozwija resztę, drugi chowa.
///
/// Pusta lista czeka w środku, nie jako alternatywne okno.
/// </summary>
public class KasaCart : ComponentBase
{
    /// <summary>
    /// Builds the whole panel top to bottom in one pass. Every OpenElement or OpenComponent is
    /// paired with a CloseElement or CloseComponent further down, and the nesting of those pairs is
    /// the DOM nesting. Moving a block therefore means moving its closing call with it. The integer
    /// passed first to each builder call is a sequence number that Blazor's diff uses to match
    /// frames between renders. It belongs to the call site, which is why the same numbers repeat
    /// for every cart line inside the loop.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        // This section is the root of the panel and is closed by the last call of the method. The
        // header, line list, footer, overlay and bar are all its children, in that order.
        __builder.OpenElement(0, "section");
        // The "open" class drives the expanded sheet on narrow screens. On wide screens the
        // styling keeps the panel visible whatever its value.
        __builder.AddAttribute(1, "class", "k-cart " + (
#nullable restore
#line 27 "/root/FenteBex.MAUI/FenteBex.MAUI.Shared/Pages/Kasa/KasaCart.razor"
                  SheetOpen ? "open" : ""

#line default
#line hidden
#nullable disable
        ));
        // The aria-label follows training mode so screen readers tell practice receipts apart from
        // real ones.
        __builder.AddAttribute(2, "aria-label", 
#nullable restore
#line 28 "/root/FenteBex.MAUI/FenteBex.MAUI.Shared/Pages/Kasa/KasaCart.razor"
                          Training ? "Koszyk ćwiczenia" : "Paragon"

#line default
#line hidden
#nullable disable
        );
        // The header holds the sheet handle, the optional cashier button, the title block and the
        // more button. It closes after the more button, before the line list starts.
        __builder.OpenElement(3, "header");
        __builder.AddAttribute(4, "class", "k-cart-head");
        // The sheet handle collapses the expanded cart. Together with the bar button it shares
        // OnToggleSheet, so the parent flips SheetOpen.
        __builder.OpenElement(5, "button");
        // Every button in the panel sets type "button". In HTML a button without a type submits an
        // enclosing form, so this keeps a tap from doing anything beyond its onclick handler.
        __builder.AddAttribute(6, "type", "button");
        __builder.AddAttribute(7, "class", "k-sheet-handle");
        __builder.AddAttribute(8, "aria-label", "Zwiń koszyk");
        __builder.AddAttribute<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(9, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, 
#nullable restore
#line 31 "/root/FenteBex.MAUI/FenteBex.MAUI.Shared/Pages/Kasa/KasaCart.razor"
                           OnToggleSheet

#line default
#line hidden
#nullable disable
        ));
        // The handle has no visible text, only an empty span, so its accessible name comes
        // entirely from the aria-label set above it.
        __builder.AddMarkupContent(10, "<span></span>");
        __builder.CloseElement();
        
#nullable restore
#line 33 "/root/FenteBex.MAUI/FenteBex.MAUI.Shared/Pages/Kasa/KasaCart.razor"
         // The cashier button appears only when cashier accounts are enabled and someone is signed
         // in. Cashier.Name is read without a null check, so the parent must supply a non-null
         // name.
         if (CashiersEnabled && Cashier is not null)
        {

#line default
#line hidden
#nullable disable
            // The cashier button only raises OnCashier. Switching or signing out the cashier is
            // left to the parent.
            __builder.OpenElement(11, "button");
            __builder.AddAttribute(12, "type", "button");
            __builder.AddAttribute(13, "class", "k-cashier");
            __builder.AddAttribute(14, "id", "kasa-cashier");
            __builder.AddAttribute<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(15, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, 
#nullable restore
#line 35 "/root/FenteBex.MAUI/FenteBex.MAUI.Shared/Pages/Kasa/KasaCart.razor"
                              OnCashier

#line default
#line hidden
#nullable disable
            ));
            // The aria-label joins the cashier name with the action text. A screen reader then
            // hears one full phrase instead of the initials, the name and the arrow read one by
            // one.
            __builder.AddAttribute(16, "aria-label", "Kasjer: " + 
#nullable restore
#line 36 "/root/FenteBex.MAUI/FenteBex.MAUI.Shared/Pages/Kasa/KasaCart.razor"
                                              Cashier.Name

#line default
#line hidden
#nullable disable
            + " — zmień albo wyloguj");
            __builder.OpenElement(17, "span");
            __builder.AddAttribute(18, "class", "k-avatar");
            __builder.AddAttribute(19, "aria-hidden", "true");
            // KasaVisuals.Initials derives the avatar text from the same Cashier.Name. The avatar
            // span is aria-hidden, so the initials are not read on top of the aria-label.
            __builder.AddContent(20, 
#nullable restore
#line 37 "/root/FenteBex.MAUI/FenteBex.MAUI.Shared/Pages/Kasa/KasaCart.razor"
                                      KasaVisuals.Initials(Cashier.Name)

#line default
#line hidden
#nullable disable
            );
            __builder.CloseElement();
            // These whitespace-only markup frames keep a space between the inline spans, so the
            // avatar, the name and the arrow are not rendered glued together.
            __builder.AddMarkupContent(21, "\r\n                ");
            __builder.OpenElement(22, "span");
            __builder.AddAttribute(23, "class", "k-cashier-name");
            __builder.AddContent(24, 
#nullable restore
#line 38 "/root/FenteBex.MAUI/FenteBex.MAUI.Shared/Pages/Kasa/KasaCart.razor"
                                                 Cashier.Name

#line default
#line hidden
#nullable disable
            );
            __builder.CloseElement();
            __builder.AddMarkupContent(25, "\r\n                ");
            // The down arrow is decoration only and is hidden from assistive technology.
            __builder.AddMarkupContent(26, "<span aria-hidden=\"true\">▾</span>");
            __builder.CloseElement();
        }

#line default
#line hidden
#nullable disable
        // The title block holds the receipt or training heading, followed by the order number when
        // one is set.
        __builder.OpenElement(27, "div");
        __builder.AddAttribute(28, "class", "k-cart-title");
        __builder.OpenElement(29, "span");
        // The visible heading follows Training just as the section's aria-label does, though the
        // two use different wording for the training case.
        __builder.AddContent(30, 
#nullable restore
#line 42 "/root/FenteBex.MAUI/FenteBex.MAUI.Shared/Pages/Kasa/KasaCart.razor"
                     Training ? "Ćwiczenie" : "Paragon"

#line default
#line hidden
#nullable disable
        );
        __builder.CloseElement();
        
#nullable restore
#line 43 "/root/FenteBex.MAUI/FenteBex.MAUI.Shared/Pages/Kasa/KasaCart.razor"
         // The order number line is left out for both null and empty strings.
         if (!string.IsNullOrEmpty(OrderNumber))
        {

#line default
#line hidden
#nullable disable
            // The order number is rendered as given, in a small element under the heading.
            __builder.OpenElement(31, "small");
            __builder.AddContent(32, 
#nullable restore
#line 45 "/root/FenteBex.MAUI/FenteBex.MAUI.Shared/Pages/Kasa/KasaCart.razor"
                          OrderNumber

#line default
#line hidden
#nullable disable
            );
            __builder.CloseElement();
        }

#line default
#line hidden
#nullable disable
        __builder.CloseElement();
        __builder.AddMarkupContent(33, "\r\n        ");
        // This is the header more button. The collapsed bar has a copy that raises the same
        // OnMore, so the parent receives no hint of which copy was tapped.
        __builder.OpenElement(34, "button");
        __builder.AddAttribute(35, "type", "button");
        __builder.AddAttribute(36, "class", "k-icon-btn");
        __builder.AddAttribute(37, "id", "kasa-more");
        // The more menu groups discount, tax id, paper, park and clear. The collapsed bar has a
        // second copy of this button.
        __builder.AddAttribute(38, "aria-label", "Więcej: rabat, NIP, papier, odłóż, wyczyść");
        __builder.AddAttribute(39, "title", "Więcej");
        __builder.AddAttribute<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(40, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, 
#nullable restore
#line 49 "/root/FenteBex.MAUI/FenteBex.MAUI.Shared/Pages/Kasa/KasaCart.razor"
                             OnMore

#line default
#line hidden
#nullable disable
        ));
        // KasaIcon draws the icon chosen by Name at the given Size. It is a child component, so it
        // is opened and closed with OpenComponent and CloseComponent rather than element calls.
        __builder.OpenComponent<global::FenteBex.MAUI.Shared.Components.Kasa.KasaIcon>(41);
        __builder.AddComponentParameter(42, "Name", "more");
        __builder.AddComponentParameter(43, "Size", 
#nullable restore
#line 50 "/root/FenteBex.MAUI/FenteBex.MAUI.Shared/Pages/Kasa/KasaCart.razor"
                                                   24

#line default
#line hidden
#nullable disable
        );
        __builder.CloseComponent();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(44, "\r\n\r\n    ");
        // The list container is rendered whether or not the cart has lines. Role list here and
        // role listitem on each line let screen readers announce the lines as a list of items.
        __builder.OpenElement(45, "div");
        __builder.AddAttribute(46, "class", "k-lines");
        __builder.AddAttribute(47, "role", "list");
        
#nullable restore
#line 54 "/root/FenteBex.MAUI/FenteBex.MAUI.Shared/Pages/Kasa/KasaCart.razor"
         // The empty state sits inside the list container rather than in place of it. The header,
         // footer, totals and payment buttons therefore keep their layout when the cart is empty.
         if (Cart.Lines.Count == 0)
        {

#line default
#line hidden
#nullable disable
            // The empty state shows a receipt icon, a bold line saying the cart is empty, and a
            // hint to tap a tile or scan a product code.
            __builder.OpenElement(48, "div");
            __builder.AddAttribute(49, "class", "k-cart-empty");
            __builder.OpenElement(50, "div");
            __builder.AddAttribute(51, "class", "k-cart-empty-ico");
            __builder.OpenComponent<global::FenteBex.MAUI.Shared.Components.Kasa.KasaIcon>(52);
            __builder.AddComponentParameter(53, "Name", "receipt");
            __builder.AddComponentParameter(54, "Size", 
#nullable restore
#line 57 "/root/FenteBex.MAUI/FenteBex.MAUI.Shared/Pages/Kasa/KasaCart.razor"
                                                40

#line default
#line hidden
#nullable disable
            );
            __builder.AddComponentParameter(55, "Stroke", "1.5");
            __builder.CloseComponent();
            __builder.CloseElement();
            __builder.AddMarkupContent(56, "\r\n                ");
            __builder.AddMarkupContent(57, "<strong>Koszyk jest pusty</strong>\r\n                ");
            __builder.AddMarkupContent(58, "<span>Dotknij kafelka albo zeskanuj kod towaru.</span>");
            
#nullable restore
#line 61 "/root/FenteBex.MAUI/FenteBex.MAUI.Shared/Pages/Kasa/KasaCart.razor"
                 // EmptyNote adds an optional extra line under the hint. Null and empty strings
                 // both hide it, and it can only appear while the cart has no lines.
                 if (!string.IsNullOrEmpty(EmptyNote))
                {

#line default
#line hidden
#nullable disable
                __builder.OpenElement(59, "small");
                __builder.AddContent(60, 
#nullable restore
#line 63 "/root/FenteBex.MAUI/FenteBex.MAUI.Shared/Pages/Kasa/KasaCart.razor"
                                     EmptyNote

#line default
#line hidden
#nullable disable
                );
                __builder.CloseElement();
            }

#line default
#line hidden
#nullable disable
            __builder.CloseElement();
        }

#line default
#line hidden
#nullable disable
        
#nullable restore
#line 66 "/root/FenteBex.MAUI/FenteBex.MAUI.Shared/Pages/Kasa/KasaCart.razor"
         // The empty-state block and this loop are not alternatives in an if/else. With zero lines
         // the loop simply renders nothing. Cart and Cart.Lines are dereferenced without null
         // checks, so the parent must always supply a cart with a list, even an empty one.
         foreach (var line in Cart.Lines)
        {
            // A line opens only when it is both selected and the cart is editable. When Editable
            // is false, a leftover Selected key from the parent must not expose the quantity,
            // discount, remove and note tools.
            var open = Selected == line.Key && Editable;

#line default
#line hidden
#nullable disable
            // The row's class string joins "k-line" with up to three optional classes: open, flash
            // when Flash matches this line's key, and k-line-dep for packaging. Unused slots leave
            // blank spaces, which class lists ignore, so a closed, unflashed, ordinary line gets
            // "k-line" followed only by spaces. Flash is compared as a nullable Guid, so a null
            // Flash matches no line.
            __builder.OpenElement(61, "div");
            __builder.AddAttribute(62, "class", "k-line " + (
#nullable restore
#line 68 "/root/FenteBex.MAUI/FenteBex.MAUI.Shared/Pages/Kasa/KasaCart.razor"
                                             open ? "open" : ""

#line default
#line hidden
#nullable disable
            ) + " " + (
#nullable restore
#line 68 "/root/FenteBex.MAUI/FenteBex.MAUI.Shared/Pages/Kasa/KasaCart.razor"
                                                                    Flash == line.Key ? "flash" : ""

#line default
#line hidden
#nullable disable
            ) + " " + (
#nullable restore
#line 68 "/root/FenteBex.MAUI/FenteBex.MAUI.Shared/Pages/Kasa/KasaCart.razor"
                                                                                                line.IsPackaging ? "k-line-dep" : ""

#line default
#line hidden
#nullable disable
            ));
            __builder.AddAttribute(63, "role", "listitem");
            // Keying by line.Key makes Blazor keep each row's DOM across reorders and removals.
            // Without it, an open note input or the flash highlight could stick to the wrong line
            // after a line above it is removed.
            __builder.SetKey(
#nullable restore
#line 69 "/root/FenteBex.MAUI/FenteBex.MAUI.Shared/Pages/Kasa/KasaCart.razor"
                           line.Key

#line default
#line hidden
#nullable disable
            );
            // The main button covers the quantity, text and sum, so tapping anywhere on the row
            // selects or deselects the line.
            __builder.OpenElement(64, "button");
            __builder.AddAttribute(65, "type", "button");
            __builder.AddAttribute(66, "class", "k-line-main");
            // The main line button is disabled when not editable, so OnSelect never fires for a
            // locked cart.
            __builder.AddAttribute(67, "aria-expanded", 
#nullable restore
#line 70 "/root/FenteBex.MAUI/FenteBex.MAUI.Shared/Pages/Kasa/KasaCart.razor"
                                            open ? "true" : "false"

#line default
#line hidden
#nullable disable
            );
            // Blazor renders a boolean attribute only when its value is true. An editable cart
            // therefore gets no disabled attribute at all, and a locked cart gets a bare disabled.
            __builder.AddAttribute(68, "disabled", 
#nullable restore
#line 70 "/root/FenteBex.MAUI/FenteBex.MAUI.Shared/Pages/Kasa/KasaCart.razor"
                                                                       !Editable

#line default
#line hidden
#nullable disable
            );
            // Clicking an open line sends null so the parent clears the selection. Clicking a
            // closed line sends its key. The parent therefore owns the single open line, and this
            // component never stores selection itself.
            __builder.AddAttribute<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(69, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, 
#nullable restore
#line 71 "/root/FenteBex.MAUI/FenteBex.MAUI.Shared/Pages/Kasa/KasaCart.razor"
                           () => OnSelect.InvokeAsync(open ? null : line.Key)

#line default
#line hidden
#nullable disable
            ));
            // The quantity goes through PosFormat.Quantity. That is the same helper used for the
            // stepper readout and the bar's piece count, so all three share one number format.
            __builder.OpenElement(70, "span");
            __builder.AddAttribute(71, "class", "k-line-qty");
            __builder.AddContent(72, 
#nullable restore
#line 73 "/root/FenteBex.MAUI/FenteBex.MAUI.Shared/Pages/Kasa/KasaCart.razor"
                           PosFormat.Quantity(line.Quantity)

#line default
#line hidden
#nullable disable
            );
            // The multiplication sign after the quantity is fixed markup, so each row reads as
            // quantity times name.
            __builder.AddMarkupContent(73, "<small>×</small>");
            __builder.CloseElement();
            __builder.AddMarkupContent(74, "\r\n                    ");
            __builder.OpenElement(75, "span");
            __builder.AddAttribute(76, "class", "k-line-text");
            __builder.OpenElement(77, "span");
            __builder.AddAttribute(78, "class", "k-line-name");
            // BaseName falls back to Name. When modifiers exist they are listed separately below,
            // so they do not repeat in the title.
            __builder.AddContent(79, 
#nullable restore
#line 75 "/root/FenteBex.MAUI/FenteBex.MAUI.Shared/Pages/Kasa/KasaCart.razor"
                                   line.BaseName ?? line.Name

#line default
#line hidden
#nullable disable
            );
            __builder.CloseElement();
            
#nullable restore
#line 76 "/root/FenteBex.MAUI/FenteBex.MAUI.Shared/Pages/Kasa/KasaCart.razor"
                         // Modifiers are listed by name, joined with a middle dot, so two
                         // modifiers named "large" and "oat milk" give "large · oat milk". With no
                         // modifiers the span is left out. Modifiers itself is read without a null
                         // check, so each line must carry a list, even an empty one.
                         if (line.Modifiers.Count > 0)
                        {

#line default
#line hidden
#nullable disable
            __builder.OpenElement(80, "span");
            __builder.AddAttribute(81, "class", "k-line-mods");
            __builder.AddContent(82, string.Join(" · ", 
#nullable restore
#line 78 "/root/FenteBex.MAUI/FenteBex.MAUI.Shared/Pages/Kasa/KasaCart.razor"
                                                         line.Modifiers.Select(m => m.Name)

#line default
#line hidden
#nullable disable
            ));
            __builder.CloseElement();
#nullable restore
#line 79 "/root/FenteBex.MAUI/FenteBex.MAUI.Shared/Pages/Kasa/KasaCart.razor"
                        }

#line default
#line hidden
#nullable disable
            
#nullable restore
#line 80 "/root/FenteBex.MAUI/FenteBex.MAUI.Shared/Pages/Kasa/KasaCart.razor"
                         // Whitespace-only notes are treated as absent and get no pencil row.
                         if (!string.IsNullOrWhiteSpace(line.Note))
                        {

#line default
#line hidden
#nullable disable
            // The note row shows a pencil icon, a space and the note text exactly as stored,
            // without trimming.
            __builder.OpenElement(83, "span");
            __builder.AddAttribute(84, "class", "k-line-note");
            __builder.OpenComponent<global::FenteBex.MAUI.Shared.Components.Kasa.KasaIcon>(85);
            __builder.AddComponentParameter(86, "Name", "pencil");
            __builder.AddComponentParameter(87, "Size", 
#nullable restore
#line 82 "/root/FenteBex.MAUI/FenteBex.MAUI.Shared/Pages/Kasa/KasaCart.razor"
                                                           13

#line default
#line hidden
#nullable disable
            );
            __builder.CloseComponent();
            __builder.AddContent(88, " ");
            __builder.AddContent(89, 
#nullable restore
#line 82 "/root/FenteBex.MAUI/FenteBex.MAUI.Shared/Pages/Kasa/KasaCart.razor"
                                                                        line.Note

#line default
#line hidden
#nullable disable
            );
            __builder.CloseElement();
#nullable restore
#line 83 "/root/FenteBex.MAUI/FenteBex.MAUI.Shared/Pages/Kasa/KasaCart.razor"
                        }

#line default
#line hidden
#nullable disable
            
#nullable restore
#line 84 "/root/FenteBex.MAUI/FenteBex.MAUI.Shared/Pages/Kasa/KasaCart.razor"
                         // The discount row and the struck-through original value appear only for
                         // a positive discount amount. At zero, only ValueAfterDiscount is shown.
                         if (line.DiscountAmount > 0)
                        {

#line default
#line hidden
#nullable disable
            // The discount text is built from parts: "Rabat ", the percent label from
            // DiscountText, " −", the formatted discount amount, then the reason if any. A 5
            // percent discount with reason "stały klient" reads "Rabat −5% −", then the amount,
            // then " · stały klient". An amount-mode discount has an empty label, so it reads
            // "Rabat  −" followed by the amount. line.Discount is dereferenced only inside this
            // branch, so a line with a positive DiscountAmount must carry a Discount object.
            __builder.OpenElement(90, "span");
            __builder.AddAttribute(91, "class", "k-line-disc");
            __builder.AddContent(92, "Rabat ");
            __builder.AddContent(93, 
#nullable restore
#line 87 "/root/FenteBex.MAUI/FenteBex.MAUI.Shared/Pages/Kasa/KasaCart.razor"
                                                       DiscountText(line.Discount)

#line default
#line hidden
#nullable disable
            );
            // The minus sign and its leading space are fixed markup. The formatted value after
            // them is the DiscountAmount itself, which is positive inside this branch.
            __builder.AddMarkupContent(94, " −");
            __builder.AddContent(95, 
#nullable restore
#line 87 "/root/FenteBex.MAUI/FenteBex.MAUI.Shared/Pages/Kasa/KasaCart.razor"
                                                                           PosFormat.Amount(line.DiscountAmount)

#line default
#line hidden
#nullable disable
            );
            // A whitespace-only reason counts as none, so no dangling " · " separator is added.
            __builder.AddContent(96, 
#nullable restore
#line 88 "/root/FenteBex.MAUI/FenteBex.MAUI.Shared/Pages/Kasa/KasaCart.razor"
                                                    string.IsNullOrWhiteSpace(line.Discount.Reason) ? "" : " · " + line.Discount.Reason

#line default
#line hidden
#nullable disable
            );
            __builder.CloseElement();
#nullable restore
#line 89 "/root/FenteBex.MAUI/FenteBex.MAUI.Shared/Pages/Kasa/KasaCart.razor"
                        }

#line default
#line hidden
#nullable disable
            // The unit price reads as the formatted price and " zł", then " / " and the unit for
            // any unit other than exactly "szt.", then " · kaucja" on packaging lines. A weighed
            // item with unit "kg" reads as the price, " zł / kg", while a piece item shows only
            // the price and " zł". The test is an exact string match, so any other spelling of the
            // piece unit is shown after the slash.
            __builder.OpenElement(97, "span");
            __builder.AddAttribute(98, "class", "k-line-unit");
            __builder.AddContent(99, 
#nullable restore
#line 90 "/root/FenteBex.MAUI/FenteBex.MAUI.Shared/Pages/Kasa/KasaCart.razor"
                                       PosFormat.Amount(line.UnitPrice)

#line default
#line hidden
#nullable disable
            );
            __builder.AddMarkupContent(100, " zł");
            __builder.AddContent(101, 
#nullable restore
#line 90 "/root/FenteBex.MAUI/FenteBex.MAUI.Shared/Pages/Kasa/KasaCart.razor"
                                                       line.Unit != "szt." ? " / " + line.Unit : ""

#line default
#line hidden
#nullable disable
            );
            __builder.AddContent(102, 
#nullable restore
#line 90 "/root/FenteBex.MAUI/FenteBex.MAUI.Shared/Pages/Kasa/KasaCart.razor"
                                                                                                   line.IsPackaging ? " · kaucja" : ""

#line default
#line hidden
#nullable disable
            );
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(103, "\r\n                    ");
            // The line sum shows the original value struck through when a discount applies,
            // followed by the value after discount.
            __builder.OpenElement(104, "span");
            __builder.AddAttribute(105, "class", "k-line-sum");
            
#nullable restore
#line 93 "/root/FenteBex.MAUI/FenteBex.MAUI.Shared/Pages/Kasa/KasaCart.razor"
                         // This uses the same DiscountAmount > 0 test as the discount row above,
                         // so the struck original value and the discount row always appear
                         // together.
                         if (line.DiscountAmount > 0)
                        {

#line default
#line hidden
#nullable disable
            __builder.OpenElement(106, "s");
            __builder.AddContent(107, 
#nullable restore
#line 95 "/root/FenteBex.MAUI/FenteBex.MAUI.Shared/Pages/Kasa/KasaCart.razor"
                          PosFormat.Amount(line.Value)

#line default
#line hidden
#nullable disable
            );
            __builder.CloseElement();
#nullable restore
#line 96 "/root/FenteBex.MAUI/FenteBex.MAUI.Shared/Pages/Kasa/KasaCart.razor"
                        }

#line default
#line hidden
#nullable disable
            // ValueAfterDiscount is shown for every line. With no discount it is the only amount
            // in the sum column.
            __builder.AddContent(108, 
#nullable restore
#line 97 "/root/FenteBex.MAUI/FenteBex.MAUI.Shared/Pages/Kasa/KasaCart.razor"
                         PosFormat.Amount(line.ValueAfterDiscount)

#line default
#line hidden
#nullable disable
            );
            __builder.CloseElement();
            __builder.CloseElement();
            
#nullable restore
#line 99 "/root/FenteBex.MAUI/FenteBex.MAUI.Shared/Pages/Kasa/KasaCart.razor"
             // open already includes Editable, so the tools can only appear on an editable cart.
             // Selected holds a single key, and SetKey requires keys to be unique in the list, so
             // at most one line shows its tools at a time.
             if (open)
            {

#line default
#line hidden
#nullable disable
            // The tools block holds the quantity stepper, the discount tool for non-packaging
            // lines, the remove button and the note input, in that order.
            __builder.OpenElement(109, "div");
            __builder.AddAttribute(110, "class", "k-line-tools");
            __builder.OpenElement(111, "div");
            // Role group with the aria-label "Ilość" lets assistive technology announce the minus
            // button, the readout and the plus button as one quantity control.
            __builder.AddAttribute(112, "class", "k-stepper");
            __builder.AddAttribute(113, "role", "group");
            __builder.AddAttribute(114, "aria-label", "Ilość");
            __builder.OpenElement(115, "button");
            __builder.AddAttribute(116, "type", "button");
            __builder.AddAttribute(117, "aria-label", "Mniej");
            // The stepper sends only a delta of -1 or +1. Clamping, removing at zero, and weight
            // units are the handler's job. This component does not check the resulting quantity.
            __builder.AddAttribute<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(118, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, 
#nullable restore
#line 103 "/root/FenteBex.MAUI/FenteBex.MAUI.Shared/Pages/Kasa/KasaCart.razor"
                               () => OnQty.InvokeAsync((line, -1))

#line default
#line hidden
#nullable disable
            ));
            __builder.OpenComponent<global::FenteBex.MAUI.Shared.Components.Kasa.KasaIcon>(119);
            __builder.AddComponentParameter(120, "Name", "minus");
            __builder.CloseComponent();
            __builder.CloseElement();
            __builder.AddMarkupContent(121, "\r\n                            ");
            // The readout is a polite live region. After a step, a screen reader announces the new
            // quantity once the parent renders the panel with the changed line.
            __builder.OpenElement(122, "span");
            __builder.AddAttribute(123, "aria-live", "polite");
            __builder.AddContent(124, 
#nullable restore
#line 104 "/root/FenteBex.MAUI/FenteBex.MAUI.Shared/Pages/Kasa/KasaCart.razor"
                                                PosFormat.Quantity(line.Quantity)

#line default
#line hidden
#nullable disable
            );
            __builder.CloseElement();
            __builder.AddMarkupContent(125, "\r\n                            ");
            // The plus button mirrors the minus button, sending a delta of +1 through the same
            // OnQty callback.
            __builder.OpenElement(126, "button");
            __builder.AddAttribute(127, "type", "button");
            __builder.AddAttribute(128, "aria-label", "Więcej");
            __builder.AddAttribute<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(129, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, 
#nullable restore
#line 105 "/root/FenteBex.MAUI/FenteBex.MAUI.Shared/Pages/Kasa/KasaCart.razor"
                               () => OnQty.InvokeAsync((line, 1))

#line default
#line hidden
#nullable disable
            ));
            __builder.OpenComponent<global::FenteBex.MAUI.Shared.Components.Kasa.KasaIcon>(130);
            __builder.AddComponentParameter(131, "Name", "plus");
            __builder.CloseComponent();
            __builder.CloseElement();
            __builder.CloseElement();
            
#nullable restore
#line 108 "/root/FenteBex.MAUI/FenteBex.MAUI.Shared/Pages/Kasa/KasaCart.razor"
                         // Packaging lines get no discount tool, so deposit amounts cannot be
                         // reduced per line. They can still be stepped up or down and removed.
                         if (!line.IsPackaging)
                        {

#line default
#line hidden
#nullable disable
            // The discount tool passes the whole line to OnLineDiscount. Opening a dialog and
            // applying the discount are left to the parent.
            __builder.OpenElement(132, "button");
            __builder.AddAttribute(133, "type", "button");
            __builder.AddAttribute(134, "class", "k-tool");
            __builder.AddAttribute<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(135, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, 
#nullable restore
#line 110 "/root/FenteBex.MAUI/FenteBex.MAUI.Shared/Pages/Kasa/KasaCart.razor"
                               () => OnLineDiscount.InvokeAsync(line)

#line default
#line hidden
#nullable disable
            ));
            __builder.OpenComponent<global::FenteBex.MAUI.Shared.Components.Kasa.KasaIcon>(136);
            __builder.AddComponentParameter(137, "Name", "percent");
            __builder.AddComponentParameter(138, "Size", 
#nullable restore
#line 111 "/root/FenteBex.MAUI/FenteBex.MAUI.Shared/Pages/Kasa/KasaCart.razor"
                                                     18

#line default
#line hidden
#nullable disable
            );
            __builder.CloseComponent();
            __builder.AddContent(139, " Rabat");
            __builder.CloseElement();
#nullable restore
#line 112 "/root/FenteBex.MAUI/FenteBex.MAUI.Shared/Pages/Kasa/KasaCart.razor"
                        }

#line default
#line hidden
#nullable disable
            // Remove is offered on every open line, packaging included. The parent receives the
            // line through OnRemove and decides what removal does.
            __builder.OpenElement(140, "button");
            __builder.AddAttribute(141, "type", "button");
            __builder.AddAttribute(142, "class", "k-tool k-tool-del");
            __builder.AddAttribute<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(143, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, 
#nullable restore
#line 114 "/root/FenteBex.MAUI/FenteBex.MAUI.Shared/Pages/Kasa/KasaCart.razor"
                         () => OnRemove.InvokeAsync(line)

#line default
#line hidden
#nullable disable
            ));
            __builder.OpenComponent<global::FenteBex.MAUI.Shared.Components.Kasa.KasaIcon>(144);
            __builder.AddComponentParameter(145, "Name", "trash");
            __builder.AddComponentParameter(146, "Size", 
#nullable restore
#line 115 "/root/FenteBex.MAUI/FenteBex.MAUI.Shared/Pages/Kasa/KasaCart.razor"
                                                 18

#line default
#line hidden
#nullable disable
            );
            __builder.CloseComponent();
            __builder.AddMarkupContent(147, " Usuń");
            __builder.CloseElement();
            __builder.AddMarkupContent(148, "\r\n                        ");
            // The input is one-way. Its value comes from line.Note on render, and edits return
            // only through OnNote. This component never writes line.Note, so the stored note
            // changes only when the parent updates the line.
            __builder.OpenElement(149, "input");
            __builder.AddAttribute(150, "class", "k-note-input");
            __builder.AddAttribute(151, "placeholder", "Uwagi do pozycji (np. bez cukru)");
            __builder.AddAttribute(152, "maxlength", "80");
            __builder.AddAttribute(153, "aria-label", "Uwagi do pozycji");
            __builder.AddAttribute(154, "value", 
#nullable restore
#line 120 "/root/FenteBex.MAUI/FenteBex.MAUI.Shared/Pages/Kasa/KasaCart.razor"
                                         line.Note

#line default
#line hidden
#nullable disable
            );
            // The note is sent on change (blur or Enter), not on every key, so each keystroke does
            // not trigger a cart update. Clearing the field sends an empty string, and a missing
            // value sends null. maxlength limits typed input only, so the handler must not assume
            // 80 characters.
            __builder.AddAttribute<Microsoft.AspNetCore.Components.ChangeEventArgs>(155, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.ChangeEventArgs>(this, 
#nullable restore
#line 124 "/root/FenteBex.MAUI/FenteBex.MAUI.Shared/Pages/Kasa/KasaCart.razor"
                                      e => OnNote.InvokeAsync((line, e.Value?.ToString()))

#line default
#line hidden
#nullable disable
            ));
            __builder.CloseElement();
            __builder.CloseElement();
#nullable restore
#line 127 "/root/FenteBex.MAUI/FenteBex.MAUI.Shared/Pages/Kasa/KasaCart.razor"
            }

#line default
#line hidden
#nullable disable
            // Closes the row opened for this line, so the tools block sits inside the keyed row
            // and moves with it.
            __builder.CloseElement();
        }

#line default
#line hidden
#nullable disable
        __builder.CloseElement();
        __builder.AddMarkupContent(156, "\r\n\r\n    ");
        // The footer holds the summary rows, the banner, the checkout block and the quick chips.
        // It closes right after the chips.
        __builder.OpenElement(157, "footer");
        __builder.AddAttribute(158, "class", "k-cart-foot");
        
#nullable restore
#line 131 "/root/FenteBex.MAUI/FenteBex.MAUI.Shared/Pages/Kasa/KasaCart.razor"
         // The receipt discount row is a button that reopens the discount dialog. It is disabled
         // with the rest of editing when Editable is false.
         if (Totals.CartDiscount > 0)
        {

#line default
#line hidden
#nullable disable
            // A zero or negative Totals.CartDiscount hides this row, even if a discount mode and
            // input are set on the cart.
            __builder.OpenElement(159, "button");
            __builder.AddAttribute(160, "type", "button");
            __builder.AddAttribute(161, "class", "k-sum-row k-sum-disc");
            __builder.AddAttribute(162, "disabled", 
#nullable restore
#line 133 "/root/FenteBex.MAUI/FenteBex.MAUI.Shared/Pages/Kasa/KasaCart.razor"
                                         !Editable

#line default
#line hidden
#nullable disable
            );
            __builder.AddAttribute<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(163, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, 
#nullable restore
#line 133 "/root/FenteBex.MAUI/FenteBex.MAUI.Shared/Pages/Kasa/KasaCart.razor"
                                                                    OnDiscount

#line default
#line hidden
#nullable disable
            ));
            __builder.OpenElement(164, "span");
            __builder.AddContent(165, "Rabat na paragon ");
            __builder.AddContent(166, 
#nullable restore
#line 136 "/root/FenteBex.MAUI/FenteBex.MAUI.Shared/Pages/Kasa/KasaCart.razor"
                              CartDiscountText

#line default
#line hidden
#nullable disable
            );
            // The receipt-level reason comes from Cart.DiscountReason, not from any line. Like
            // line reasons, it is dropped when blank, so no separator is left behind.
            __builder.AddContent(167, 
#nullable restore
#line 136 "/root/FenteBex.MAUI/FenteBex.MAUI.Shared/Pages/Kasa/KasaCart.razor"
                                                       string.IsNullOrWhiteSpace(Cart.DiscountReason) ? "" : " · " + Cart.DiscountReason

#line default
#line hidden
#nullable disable
            );
            __builder.CloseElement();
            __builder.AddMarkupContent(168, "\r\n                ");
            // The amount carries a leading minus as fixed markup. It is taken from
            // Totals.CartDiscount rather than recomputed from the cart's discount mode and input.
            __builder.OpenElement(169, "strong");
            __builder.AddMarkupContent(170, "−");
            __builder.AddContent(171, 
#nullable restore
#line 137 "/root/FenteBex.MAUI/FenteBex.MAUI.Shared/Pages/Kasa/KasaCart.razor"
                                        PosFormat.Amount(Totals.CartDiscount)

#line default
#line hidden
#nullable disable
            );
            __builder.CloseElement();
            __builder.CloseElement();
#nullable restore
#line 138 "/root/FenteBex.MAUI/FenteBex.MAUI.Shared/Pages/Kasa/KasaCart.razor"
        }

#line default
#line hidden
#nullable disable
        
#nullable restore
#line 140 "/root/FenteBex.MAUI/FenteBex.MAUI.Shared/Pages/Kasa/KasaCart.razor"
         // Deposits are checked with != 0 rather than > 0, so a negative total is still shown. A
         // negative total comes from returned packaging outweighing the packaging sold.
         if (Totals.PackagingTotal != 0)
        {

#line default
#line hidden
#nullable disable
            // The deposit row pairs the label "w tym kaucje" with the formatted PackagingTotal,
            // whether that total is positive or negative.
            __builder.OpenElement(172, "div");
            __builder.AddAttribute(173, "class", "k-sum-row");
            __builder.AddMarkupContent(174, "<span>w tym kaucje</span>");
            __builder.OpenElement(175, "span");
            __builder.AddContent(176, 
#nullable restore
#line 144 "/root/FenteBex.MAUI/FenteBex.MAUI.Shared/Pages/Kasa/KasaCart.razor"
                          PosFormat.Amount(Totals.PackagingTotal)

#line default
#line hidden
#nullable disable
            );
            __builder.CloseElement();
            __builder.CloseElement();
#nullable restore
#line 145 "/root/FenteBex.MAUI/FenteBex.MAUI.Shared/Pages/Kasa/KasaCart.razor"
        }

#line default
#line hidden
#nullable disable
        
#nullable restore
#line 147 "/root/FenteBex.MAUI/FenteBex.MAUI.Shared/Pages/Kasa/KasaCart.razor"
         // Training receipts and paper receipts never show the e-receipt card, even if a card id
         // is stored on the cart.
         if (!Training && !Cart.Paper && EReceiptAllowed)
        {
            // The e-receipt card row needs three things: a normalized card id, no training mode,
            // and an e-receipt chosen. Normalize may return null for an unusable value, and then
            // the row is left out instead of showing a raw string. Only the masked form is ever
            // rendered.
            var kid = EReceiptKid.Normalize(Cart.Kid);

#line default
#line hidden
#nullable disable
            
#nullable restore
#line 149 "/root/FenteBex.MAUI/FenteBex.MAUI.Shared/Pages/Kasa/KasaCart.razor"
             if (kid is not null)
            {

#line default
#line hidden
#nullable disable
            __builder.OpenElement(177, "div");
            __builder.AddAttribute(178, "class", "k-sum-row");
            __builder.AddAttribute(179, "id", "kasa-cart-kid");
            __builder.AddMarkupContent(180, "<span>Karta e-Paragony</span>");
            __builder.OpenElement(181, "span");
            __builder.AddContent(182, 
#nullable restore
#line 152 "/root/FenteBex.MAUI/FenteBex.MAUI.Shared/Pages/Kasa/KasaCart.razor"
                              EReceiptKid.Mask(kid)

#line default
#line hidden
#nullable disable
            );
            __builder.CloseElement();
            __builder.CloseElement();
#nullable restore
#line 153 "/root/FenteBex.MAUI/FenteBex.MAUI.Shared/Pages/Kasa/KasaCart.razor"
            }

#line default
#line hidden
#nullable disable
#nullable restore
#line 154 "/root/FenteBex.MAUI/FenteBex.MAUI.Shared/Pages/Kasa/KasaCart.razor"
        }

#line default
#line hidden
#nullable disable
        
#nullable restore
#line 156 "/root/FenteBex.MAUI/FenteBex.MAUI.Shared/Pages/Kasa/KasaCart.razor"
         // The banner is rendered as an alert, so assistive technology reads it at once when it
         // appears.
         if (Banner is not null)
        {

#line default
#line hidden
#nullable disable
            // Banner is a RenderFragment, so the parent decides its whole content. It sits between
            // the summary rows and the checkout block, and a null Banner leaves out the wrapper as
            // well.
            __builder.OpenElement(183, "div");
            __builder.AddAttribute(184, "class", "k-banner");
            __builder.AddAttribute(185, "role", "alert");
            __builder.AddContent(186, 
#nullable restore
#line 158 "/root/FenteBex.MAUI/FenteBex.MAUI.Shared/Pages/Kasa/KasaCart.razor"
                      Banner

#line default
#line hidden
#nullable disable
            );
            __builder.CloseElement();
        }

#line default
#line hidden
#nullable disable
        // The checkout block holds the to-pay total and the three payment buttons.
        __builder.OpenElement(187, "div");
        __builder.AddAttribute(188, "class", "k-checkout");
        __builder.OpenElement(189, "div");
        __builder.AddAttribute(190, "class", "k-total");
        __builder.AddMarkupContent(191, "<span>Do zapłaty</span>\r\n            ");
        __builder.OpenElement(192, "strong");
        __builder.AddAttribute(193, "id", "kasa-to-pay");
        // The to-pay figure uses PosFormat.Money, while line values use PosFormat.Amount. The
        // collapsed bar formats the same Totals.ToPay with Money, so the two totals always match.
        __builder.AddContent(194, 
#nullable restore
#line 161 "/root/FenteBex.MAUI/FenteBex.MAUI.Shared/Pages/Kasa/KasaCart.razor"
                              PosFormat.Money(Totals.ToPay)

#line default
#line hidden
#nullable disable
        );
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(195, "\r\n        ");
        __builder.OpenElement(196, "div");
        // The payment buttons come in the fixed order cash, card, BLIK, each with an icon, a label
        // and a key hint.
        __builder.AddAttribute(197, "class", "k-pay");
        __builder.OpenElement(198, "button");
        __builder.AddAttribute(199, "type", "button");
        __builder.AddAttribute(200, "class", "k-pay-btn k-pay-cash");
        __builder.AddAttribute(201, "id", "kasa-pay-cash");
        // All payment buttons, in both the footer and the collapsed bar, hang on CanPay alone. The
        // parent decides whether an empty cart, training mode or an issue in progress may pay.
        __builder.AddAttribute(202, "disabled", 
#nullable restore
#line 164 "/root/FenteBex.MAUI/FenteBex.MAUI.Shared/Pages/Kasa/KasaCart.razor"
                                     !CanPay

#line default
#line hidden
#nullable disable
        );
        // Each payment button sends its method to one shared OnPay. The F9, F10 and F8 hints are
        // only labels here, and the key handling lives elsewhere.
        __builder.AddAttribute<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(203, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, 
#nullable restore
#line 164 "/root/FenteBex.MAUI/FenteBex.MAUI.Shared/Pages/Kasa/KasaCart.razor"
                                                              () => OnPay.InvokeAsync(PosPayment.Cash)

#line default
#line hidden
#nullable disable
        ));
        // The Class parameter gives KasaIcon the k-pay-ico class, used for icons inside payment
        // buttons.
        __builder.OpenComponent<global::FenteBex.MAUI.Shared.Components.Kasa.KasaIcon>(204);
        __builder.AddComponentParameter(205, "Name", "cash");
        __builder.AddComponentParameter(206, "Size", 
#nullable restore
#line 165 "/root/FenteBex.MAUI/FenteBex.MAUI.Shared/Pages/Kasa/KasaCart.razor"
                                                 26

#line default
#line hidden
#nullable disable
        );
        __builder.AddComponentParameter(207, "Class", "k-pay-ico");
        __builder.CloseComponent();
        __builder.OpenElement(208, "span");
        __builder.AddMarkupContent(209, "Gotówka");
        // In training each payment label gets the " — ćwiczenie" suffix, so the button itself
        // shows that the payment is practice. The method sent to OnPay is the same either way.
        __builder.AddContent(210, 
#nullable restore
#line 167 "/root/FenteBex.MAUI/FenteBex.MAUI.Shared/Pages/Kasa/KasaCart.razor"
                       Training ? " — ćwiczenie" : ""

#line default
#line hidden
#nullable disable
        );
        __builder.CloseElement();
        __builder.AddMarkupContent(211, "<kbd>F9</kbd>");
        __builder.CloseElement();
        __builder.AddMarkupContent(212, "\r\n            ");
        __builder.OpenElement(213, "button");
        __builder.AddAttribute(214, "type", "button");
        // The card button uses the same disabled rule and callback as cash, sending
        // PosPayment.Card.
        __builder.AddAttribute(215, "class", "k-pay-btn k-pay-card");
        __builder.AddAttribute(216, "id", "kasa-pay-card");
        __builder.AddAttribute(217, "disabled", 
#nullable restore
#line 170 "/root/FenteBex.MAUI/FenteBex.MAUI.Shared/Pages/Kasa/KasaCart.razor"
                                     !CanPay

#line default
#line hidden
#nullable disable
        );
        __builder.AddAttribute<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(218, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, 
#nullable restore
#line 170 "/root/FenteBex.MAUI/FenteBex.MAUI.Shared/Pages/Kasa/KasaCart.razor"
                                                              () => OnPay.InvokeAsync(PosPayment.Card)

#line default
#line hidden
#nullable disable
        ));
        __builder.OpenComponent<global::FenteBex.MAUI.Shared.Components.Kasa.KasaIcon>(219);
        __builder.AddComponentParameter(220, "Name", "card");
        __builder.AddComponentParameter(221, "Size", 
#nullable restore
#line 171 "/root/FenteBex.MAUI/FenteBex.MAUI.Shared/Pages/Kasa/KasaCart.razor"
                                                 26

#line default
#line hidden
#nullable disable
        );
        __builder.AddComponentParameter(222, "Class", "k-pay-ico");
        __builder.CloseComponent();
        __builder.OpenElement(223, "span");
        __builder.AddContent(224, "Karta");
        __builder.AddContent(225, 
#nullable restore
#line 173 "/root/FenteBex.MAUI/FenteBex.MAUI.Shared/Pages/Kasa/KasaCart.razor"
                    Training ? " — ćwiczenie" : ""

#line default
#line hidden
#nullable disable
        );
        __builder.CloseElement();
        __builder.AddMarkupContent(226, "<kbd>F10</kbd>");
        __builder.CloseElement();
        __builder.AddMarkupContent(227, "\r\n            ");
        __builder.OpenElement(228, "button");
        __builder.AddAttribute(229, "type", "button");
        // The BLIK button sends PosPayment.Blik and shows the phone icon.
        __builder.AddAttribute(230, "class", "k-pay-btn k-pay-blik");
        __builder.AddAttribute(231, "id", "kasa-pay-blik");
        __builder.AddAttribute(232, "disabled", 
#nullable restore
#line 176 "/root/FenteBex.MAUI/FenteBex.MAUI.Shared/Pages/Kasa/KasaCart.razor"
                                     !CanPay

#line default
#line hidden
#nullable disable
        );
        __builder.AddAttribute<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(233, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, 
#nullable restore
#line 176 "/root/FenteBex.MAUI/FenteBex.MAUI.Shared/Pages/Kasa/KasaCart.razor"
                                                              () => OnPay.InvokeAsync(PosPayment.Blik)

#line default
#line hidden
#nullable disable
        ));
        __builder.OpenComponent<global::FenteBex.MAUI.Shared.Components.Kasa.KasaIcon>(234);
        __builder.AddComponentParameter(235, "Name", "phone");
        __builder.AddComponentParameter(236, "Size", 
#nullable restore
#line 177 "/root/FenteBex.MAUI/FenteBex.MAUI.Shared/Pages/Kasa/KasaCart.razor"
                                                 26

#line default
#line hidden
#nullable disable
        );
        __builder.AddComponentParameter(237, "Class", "k-pay-ico");
        __builder.CloseComponent();
        __builder.OpenElement(238, "span");
        __builder.AddContent(239, "BLIK");
        __builder.AddContent(240, 
#nullable restore
#line 179 "/root/FenteBex.MAUI/FenteBex.MAUI.Shared/Pages/Kasa/KasaCart.razor"
                    Training ? " — ćwiczenie" : ""

#line default
#line hidden
#nullable disable
        );
        __builder.CloseElement();
        __builder.AddMarkupContent(241, "<kbd>F8</kbd>");
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(242, "\r\n        ");
        // The quick chips are park, receipt discount, and the paper or e-receipt toggle.
        __builder.OpenElement(243, "div");
        __builder.AddAttribute(244, "class", "k-quick");
        __builder.OpenElement(245, "button");
        __builder.AddAttribute(246, "type", "button");
        __builder.AddAttribute(247, "class", "k-chip-btn");
        // Parking only raises OnPark. Storing and clearing the receipt are left to the parent.
        __builder.AddAttribute(248, "id", "kasa-park");
        // Parking is blocked in training mode, while editing is locked, and on an empty cart. So a
        // parked receipt always has at least one line and never comes from a training session.
        __builder.AddAttribute(249, "disabled", 
#nullable restore
#line 183 "/root/FenteBex.MAUI/FenteBex.MAUI.Shared/Pages/Kasa/KasaCart.razor"
                        Training || !Editable || Cart.Lines.Count == 0

#line default
#line hidden
#nullable disable
        );
        __builder.AddAttribute<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(250, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, 
#nullable restore
#line 183 "/root/FenteBex.MAUI/FenteBex.MAUI.Shared/Pages/Kasa/KasaCart.razor"
                                                                                            OnPark

#line default
#line hidden
#nullable disable
        ));
        __builder.OpenComponent<global::FenteBex.MAUI.Shared.Components.Kasa.KasaIcon>(251);
        __builder.AddComponentParameter(252, "Name", "pause");
        __builder.AddComponentParameter(253, "Size", 
#nullable restore
#line 184 "/root/FenteBex.MAUI/FenteBex.MAUI.Shared/Pages/Kasa/KasaCart.razor"
                                                18

#line default
#line hidden
#nullable disable
        );
        __builder.CloseComponent();
        __builder.AddMarkupContent(254, " Odłóż");
        __builder.CloseElement();
        __builder.AddMarkupContent(255, "\r\n            ");
        __builder.OpenElement(256, "button");
        __builder.AddAttribute(257, "type", "button");
        __builder.AddAttribute(258, "class", "k-chip-btn");
        // This chip and the footer discount row raise the same OnDiscount callback. The chip is
        // also disabled on an empty cart, while the row depends on Editable alone but only exists
        // when a discount is present.
        __builder.AddAttribute(259, "id", "kasa-discount");
        // The receipt discount needs at least one line to apply to. It is not blocked in training,
        // unlike parking.
        __builder.AddAttribute(260, "disabled", 
#nullable restore
#line 187 "/root/FenteBex.MAUI/FenteBex.MAUI.Shared/Pages/Kasa/KasaCart.razor"
                                      !Editable || Cart.Lines.Count == 0

#line default
#line hidden
#nullable disable
        );
        __builder.AddAttribute<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(261, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, 
#nullable restore
#line 187 "/root/FenteBex.MAUI/FenteBex.MAUI.Shared/Pages/Kasa/KasaCart.razor"
                                                                                       OnDiscount

#line default
#line hidden
#nullable disable
        ));
        __builder.OpenComponent<global::FenteBex.MAUI.Shared.Components.Kasa.KasaIcon>(262);
        __builder.AddComponentParameter(263, "Name", "percent");
        __builder.AddComponentParameter(264, "Size", 
#nullable restore
#line 188 "/root/FenteBex.MAUI/FenteBex.MAUI.Shared/Pages/Kasa/KasaCart.razor"
                                                18

#line default
#line hidden
#nullable disable
        );
        __builder.CloseComponent();
        __builder.AddContent(265, " Rabat");
        __builder.CloseElement();
        __builder.AddMarkupContent(266, "\r\n            ");
        __builder.OpenElement(267, "button");
        __builder.AddAttribute(268, "type", "button");
        __builder.AddAttribute(269, "class", "k-chip-btn " + (
#nullable restore
#line 191 "/root/FenteBex.MAUI/FenteBex.MAUI.Shared/Pages/Kasa/KasaCart.razor"
                                                          Cart.Paper ? "" : "on"

#line default
#line hidden
#nullable disable
        ));
        __builder.AddAttribute(270, "id", "kasa-doc");
        // The paper/e-receipt toggle is disabled when e-receipts are not allowed. Its tooltip then
        // shows PaperOnlyReason instead of the toggle hint, so the cashier sees why. The "on"
        // class marks the e-receipt state, meaning Paper is false.
        __builder.AddAttribute(271, "disabled", 
#nullable restore
#line 191 "/root/FenteBex.MAUI/FenteBex.MAUI.Shared/Pages/Kasa/KasaCart.razor"
                                                                 !Editable || !EReceiptAllowed

#line default
#line hidden
#nullable disable
        );
        // With e-receipts allowed, the tooltip gives the toggle hint. Otherwise it shows
        // PaperOnlyReason, and a null reason leaves the title out, because Blazor omits attributes
        // whose value is null.
        __builder.AddAttribute(272, "title", 
#nullable restore
#line 191 "/root/FenteBex.MAUI/FenteBex.MAUI.Shared/Pages/Kasa/KasaCart.razor"
                                                                                           EReceiptAllowed ? "Przełącz dla tego paragonu" : PaperOnlyReason

#line default
#line hidden
#nullable disable
        );
        // The chip only raises OnTogglePaper. Cart.Paper is flipped, if at all, by the parent, and
        // the class, icon and label follow on the next render.
        __builder.AddAttribute<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(273, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, 
#nullable restore
#line 191 "/root/FenteBex.MAUI/FenteBex.MAUI.Shared/Pages/Kasa/KasaCart.razor"
                                                                                                                                                                OnTogglePaper

#line default
#line hidden
#nullable disable
        ));
        __builder.OpenComponent<global::FenteBex.MAUI.Shared.Components.Kasa.KasaIcon>(274);
        __builder.AddComponentParameter(275, "Name", 
#nullable restore
#line 192 "/root/FenteBex.MAUI/FenteBex.MAUI.Shared/Pages/Kasa/KasaCart.razor"
                      Cart.Paper ? "printer" : "mail"

#line default
#line hidden
#nullable disable
        );
        __builder.AddComponentParameter(276, "Size", 
#nullable restore
#line 192 "/root/FenteBex.MAUI/FenteBex.MAUI.Shared/Pages/Kasa/KasaCart.razor"
                                                                   18

#line default
#line hidden
#nullable disable
        );
        __builder.CloseComponent();
        __builder.AddContent(277, " ");
        // In training the label always reads "Ćwiczenie", whatever Paper is. The icon still
        // follows Paper.
        __builder.AddContent(278, 
#nullable restore
#line 197 "/root/FenteBex.MAUI/FenteBex.MAUI.Shared/Pages/Kasa/KasaCart.razor"
                            Training ? "Ćwiczenie" : Cart.Paper ? "Papier" : "E-paragon"

#line default
#line hidden
#nullable disable
        );
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
        
#nullable restore
#line 201 "/root/FenteBex.MAUI/FenteBex.MAUI.Shared/Pages/Kasa/KasaCart.razor"
         // The issuing overlay shows over the footer while a receipt is being issued. IssuingSlow
         // only changes the wording to a queued-printer message. It does not stop or change the
         // payment flow.
         if (Issuing)
        {

#line default
#line hidden
#nullable disable
            // The overlay is a polite status region, so its text is announced without
            // interrupting, unlike the banner's alert role. It is placed inside the section after
            // the footer.
            __builder.OpenElement(279, "div");
            __builder.AddAttribute(280, "class", "k-issuing");
            __builder.AddAttribute(281, "role", "status");
            __builder.AddAttribute(282, "aria-live", "polite");
            // The spinner is aria-hidden, so only the text that follows is announced.
            __builder.AddMarkupContent(283, "<div class=\"k-spinner\" aria-hidden=\"true\"></div>\r\n            ");
            __builder.OpenElement(284, "strong");
            __builder.AddContent(285, 
#nullable restore
#line 205 "/root/FenteBex.MAUI/FenteBex.MAUI.Shared/Pages/Kasa/KasaCart.razor"
                          IssuingSlow ? "Czekam na drukarkę — w kolejce…" : "Wystawiam paragon…"

#line default
#line hidden
#nullable disable
            );
            __builder.CloseElement();
            
#nullable restore
#line 206 "/root/FenteBex.MAUI/FenteBex.MAUI.Shared/Pages/Kasa/KasaCart.razor"
             // The extra explanation appears only in the slow case. It tells the cashier that the
             // printer is finishing another receipt, from another station or the online shop, that
             // this one follows right after, and that nothing needs to be done.
             if (IssuingSlow)
            {

#line default
#line hidden
#nullable disable
            __builder.AddMarkupContent(286, "<span>Drukarka kończy inny paragon (z innego stanowiska albo ze sklepu internetowego). Ten wyjdzie zaraz po nim — nic nie musisz robić.</span>");
#nullable restore
#line 208 "/root/FenteBex.MAUI/FenteBex.MAUI.Shared/Pages/Kasa/KasaCart.razor"
            }

#line default
#line hidden
#nullable disable
            __builder.CloseElement();
#nullable restore
#line 209 "/root/FenteBex.MAUI/FenteBex.MAUI.Shared/Pages/Kasa/KasaCart.razor"
        }

#line default
#line hidden
#nullable disable
        
#nullable restore
#line 210 "/root/FenteBex.MAUI/FenteBex.MAUI.Shared/Pages/Kasa/KasaCart.razor"
         // The bar is rendered only while SheetOpen is false. Once the sheet opens, the header
         // handle is the way back.
         if (!SheetOpen)
        {

#line default
#line hidden
#nullable disable
            // The bar holds the summary button, then the row of payment buttons and the more
            // button.
            __builder.OpenElement(287, "div");
            __builder.AddAttribute(288, "class", "k-bar");
            __builder.OpenElement(289, "button");
            __builder.AddAttribute(290, "type", "button");
            __builder.AddAttribute(291, "class", "k-bar-sum");
            __builder.AddAttribute(292, "id", "kasa-bar");
            __builder.AddAttribute<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(293, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, 
#nullable restore
#line 213 "/root/FenteBex.MAUI/FenteBex.MAUI.Shared/Pages/Kasa/KasaCart.razor"
                                  OnToggleSheet

#line default
#line hidden
#nullable disable
            ));
            // Because the button has an aria-label, screen readers announce "Pokaż koszyk" instead
            // of the arrow, count and total it displays.
            __builder.AddAttribute(294, "aria-label", "Pokaż koszyk");
            // The collapsed bar shows only while the sheet is closed. It repeats the to-pay sum
            // and the three payment buttons so the cashier can pay without expanding. Tapping the
            // sum itself toggles the sheet open.
            __builder.AddMarkupContent(295, "<span class=\"k-bar-up\" aria-hidden=\"true\">▲</span>\r\n            ");
            __builder.OpenElement(296, "span");
            // Totals.ItemCount supplies the number of positions shown before "poz.". The piece
            // count after it is computed here from Cart.Lines, so the two figures come from
            // different sources.
            __builder.AddContent(297, 
#nullable restore
#line 216 "/root/FenteBex.MAUI/FenteBex.MAUI.Shared/Pages/Kasa/KasaCart.razor"
                 Totals.ItemCount

#line default
#line hidden
#nullable disable
            );
            __builder.AddMarkupContent(298, " poz. · ");
            // The piece count skips packaging lines, so deposit items such as returnable bottles
            // do not inflate "szt.". Quantities are summed as decimals, so weighed goods add
            // fractions. For example, 2 + 0.5 kg + one deposit line shows 2.5.
            __builder.AddContent(299, 
#nullable restore
#line 217 "/root/FenteBex.MAUI/FenteBex.MAUI.Shared/Pages/Kasa/KasaCart.razor"
                 PosFormat.Quantity(Cart.Lines.Where(l => !l.IsPackaging).Sum(l => l.Quantity))

#line default
#line hidden
#nullable disable
            );
            // The suffix is always "szt.", even when the sum includes fractional quantities from
            // weighed lines.
            __builder.AddContent(300, " szt.");
            __builder.CloseElement();
            __builder.AddMarkupContent(301, "\r\n            ");
            __builder.OpenElement(302, "strong");
            __builder.AddContent(303, 
#nullable restore
#line 219 "/root/FenteBex.MAUI/FenteBex.MAUI.Shared/Pages/Kasa/KasaCart.razor"
                 PosFormat.Money(Totals.ToPay)

#line default
#line hidden
#nullable disable
            );
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(304, "\r\n        ");
            __builder.OpenElement(305, "div");
            __builder.AddAttribute(306, "class", "k-bar-pay");
            __builder.OpenElement(307, "button");
            // The bar's payment buttons repeat the footer ones without ids, icons or key hints.
            // Leaving out the ids keeps kasa-pay-cash and the other two ids unique on the page.
            __builder.AddAttribute(308, "type", "button");
            __builder.AddAttribute(309, "class", "k-pay-btn k-pay-cash");
            __builder.AddAttribute(310, "disabled", 
#nullable restore
#line 221 "/root/FenteBex.MAUI/FenteBex.MAUI.Shared/Pages/Kasa/KasaCart.razor"
                                     !CanPay

#line default
#line hidden
#nullable disable
            );
            __builder.AddAttribute<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(311, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, 
#nullable restore
#line 221 "/root/FenteBex.MAUI/FenteBex.MAUI.Shared/Pages/Kasa/KasaCart.razor"
                                                              () => OnPay.InvokeAsync(PosPayment.Cash)

#line default
#line hidden
#nullable disable
            ));
            __builder.AddMarkupContent(312, "Gotówka");
            __builder.AddContent(313, 
#nullable restore
#line 221 "/root/FenteBex.MAUI/FenteBex.MAUI.Shared/Pages/Kasa/KasaCart.razor"
                                                                                                                Training ? " — ćwiczenie" : ""

#line default
#line hidden
#nullable disable
            );
            __builder.CloseElement();
            __builder.AddMarkupContent(314, "\r\n            ");
            __builder.OpenElement(315, "button");
            __builder.AddAttribute(316, "type", "button");
            __builder.AddAttribute(317, "class", "k-pay-btn k-pay-card");
            __builder.AddAttribute(318, "disabled", 
#nullable restore
#line 222 "/root/FenteBex.MAUI/FenteBex.MAUI.Shared/Pages/Kasa/KasaCart.razor"
                                     !CanPay

#line default
#line hidden
#nullable disable
            );
            __builder.AddAttribute<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(319, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, 
#nullable restore
#line 222 "/root/FenteBex.MAUI/FenteBex.MAUI.Shared/Pages/Kasa/KasaCart.razor"
                                                              () => OnPay.InvokeAsync(PosPayment.Card)

#line default
#line hidden
#nullable disable
            ));
            __builder.AddContent(320, "Karta");
            __builder.AddContent(321, 
#nullable restore
#line 222 "/root/FenteBex.MAUI/FenteBex.MAUI.Shared/Pages/Kasa/KasaCart.razor"
                                                                                                               Training ? " — ćwiczenie" : ""

#line default
#line hidden
#nullable disable
            );
            __builder.CloseElement();
            __builder.AddMarkupContent(322, "\r\n            ");
            __builder.OpenElement(323, "button");
            __builder.AddAttribute(324, "type", "button");
            __builder.AddAttribute(325, "class", "k-pay-btn k-pay-blik");
            __builder.AddAttribute(326, "disabled", 
#nullable restore
#line 223 "/root/FenteBex.MAUI/FenteBex.MAUI.Shared/Pages/Kasa/KasaCart.razor"
                                     !CanPay

#line default
#line hidden
#nullable disable
            );
            __builder.AddAttribute<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(327, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, 
#nullable restore
#line 223 "/root/FenteBex.MAUI/FenteBex.MAUI.Shared/Pages/Kasa/KasaCart.razor"
                                                              () => OnPay.InvokeAsync(PosPayment.Blik)

#line default
#line hidden
#nullable disable
            ));
            __builder.AddContent(328, "BLIK");
            __builder.AddContent(329, 
#nullable restore
#line 223 "/root/FenteBex.MAUI/FenteBex.MAUI.Shared/Pages/Kasa/KasaCart.razor"
                                                                                                              Training ? " — ćwiczenie" : ""

#line default
#line hidden
#nullable disable
            );
            __builder.CloseElement();
            __builder.AddMarkupContent(330, "\r\n            ");
            // This bar copy of the more button raises the same OnMore as the header button and,
            // like it, is never disabled.
            __builder.OpenElement(331, "button");
            __builder.AddAttribute(332, "type", "button");
            __builder.AddAttribute(333, "class", "k-icon-btn");
            __builder.AddAttribute(334, "aria-label", "Więcej");
            __builder.AddAttribute<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(335, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, 
#nullable restore
#line 224 "/root/FenteBex.MAUI/FenteBex.MAUI.Shared/Pages/Kasa/KasaCart.razor"
                                 OnMore

#line default
#line hidden
#nullable disable
            ));
            __builder.OpenComponent<global::FenteBex.MAUI.Shared.Components.Kasa.KasaIcon>(336);
            __builder.AddComponentParameter(337, "Name", "more");
            __builder.AddComponentParameter(338, "Size", 
#nullable restore
#line 224 "/root/FenteBex.MAUI/FenteBex.MAUI.Shared/Pages/Kasa/KasaCart.razor"
                                                         24

#line default
#line hidden
#nullable disable
            );
            __builder.CloseComponent();
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
#nullable restore
#line 226 "/root/FenteBex.MAUI/FenteBex.MAUI.Shared/Pages/Kasa/KasaCart.razor"
        }

#line default
#line hidden
#nullable disable
        // Closes the root section opened at the start of the method.
        __builder.CloseElement(); // </section>
    }

#pragma warning disable 1591
        /// <summary>
        /// Training switches the headings, the aria-label, the payment label suffixes and the paper
        /// chip label. It also hides the e-receipt card row and disables parking. It does not
        /// disable payment, which depends on CanPay alone.
        /// </summary>
        [global::Microsoft.AspNetCore.Components.ParameterAttribute]
        public bool Training { get; set; }

        /// <summary>
        /// Cart is the receipt being built: lines, paper flag, card id and discount settings are
        /// all read from it. EditorRequired marks it as required for callers, but the null! default
        /// means a missing cart only fails once rendering touches Cart.Lines.
        /// </summary>
        [global::Microsoft.AspNetCore.Components.ParameterAttribute]
        [global::Microsoft.AspNetCore.Components.EditorRequiredAttribute]
        public FenteBex.MAUI.Shared.Services.Pos.PosCart Cart { get; set; } = null!;

        /// <summary>
        /// Totals carries the figures that are already computed: the cart discount, the packaging
        /// total, the amount to pay and the item count. Only the bar's piece count is calculated
        /// here, from Cart.Lines.
        /// </summary>
        [global::Microsoft.AspNetCore.Components.ParameterAttribute]
        [global::Microsoft.AspNetCore.Components.EditorRequiredAttribute]
        public FenteBex.MAUI.Shared.Services.Pos.PosTotals Totals { get; set; } = null!;

        /// <summary>
        /// OrderNumber is shown under the title. Null or empty hides it.
        /// </summary>
        [global::Microsoft.AspNetCore.Components.ParameterAttribute]
        public string OrderNumber { get; set; }

        /// <summary>
        /// Cashier is the signed-in user. Null hides the cashier button, and it is read only when
        /// CashiersEnabled is also true.
        /// </summary>
        [global::Microsoft.AspNetCore.Components.ParameterAttribute]
        public FenteBex.MAUI.Shared.Services.Pos.PosUserInfo Cashier { get; set; }

        /// <summary>
        /// When CashiersEnabled is false, the cashier button is hidden even if Cashier is set.
        /// </summary>
        [global::Microsoft.AspNetCore.Components.ParameterAttribute]
        public bool CashiersEnabled { get; set; }

        /// <summary>
        /// CanPay is the only switch for all six payment buttons, three in the footer and three in
        /// the bar.
        /// </summary>
        [global::Microsoft.AspNetCore.Components.ParameterAttribute]
        public bool CanPay { get; set; }

        /// <summary>
        /// Issuing shows the issuing overlay. It disables no button here.
        /// </summary>
        [global::Microsoft.AspNetCore.Components.ParameterAttribute]
        public bool Issuing { get; set; }

        /// <summary>
        /// IssuingSlow is read only inside the Issuing branch, so it has no effect while Issuing is
        /// false.
        /// </summary>
        [global::Microsoft.AspNetCore.Components.ParameterAttribute]
        public bool IssuingSlow { get; set; }

        /// <summary>
        /// When EReceiptAllowed is false, the card row is hidden and the paper toggle is disabled.
        /// Cart.Paper itself is not changed here.
        /// </summary>
        [global::Microsoft.AspNetCore.Components.ParameterAttribute]
        public bool EReceiptAllowed { get; set; }

        /// <summary>
        /// PaperOnlyReason is the tooltip of the paper toggle, used only when e-receipts are not
        /// allowed.
        /// </summary>
        [global::Microsoft.AspNetCore.Components.ParameterAttribute]
        public string PaperOnlyReason { get; set; }

        /// <summary>
        /// Banner is optional content shown as an alert above the checkout block.
        /// </summary>
        [global::Microsoft.AspNetCore.Components.ParameterAttribute]
        public RenderFragment Banner { get; set; }

        /// <summary>
        /// EmptyNote is an optional extra line in the empty-cart state.
        /// </summary>
        [global::Microsoft.AspNetCore.Components.ParameterAttribute]
        public string EmptyNote { get; set; }

        /// <summary>
        /// Koszyk rozwinięty na telefonie/tablecie.
        /// </summary>
        [global::Microsoft.AspNetCore.Components.ParameterAttribute]
        public bool SheetOpen { get; set; }

        /// <summary>
        /// Selected is the key of the line the parent has selected. Null, or a key not present in
        /// Cart.Lines, opens no line.
        /// </summary>
        [global::Microsoft.AspNetCore.Components.ParameterAttribute]
        public System.Nullable<System.Guid> Selected { get; set; }

        /// <summary>
        /// Flash is the key of a line that gets the flash class. The class stays for as long as the
        /// parent keeps passing that key.
        /// </summary>
        [global::Microsoft.AspNetCore.Components.ParameterAttribute]
        public System.Nullable<System.Guid> Flash { get; set; }

        /// <summary>
        /// OnSelect receives the tapped line's key, or null when the already open line is tapped.
        /// Any callback left unset is a default EventCallback, whose InvokeAsync does nothing, so
        /// its button still renders but has no effect.
        /// </summary>
        [global::Microsoft.AspNetCore.Components.ParameterAttribute]
        public EventCallback<System.Nullable<System.Guid>> OnSelect { get; set; }

        /// <summary>
        /// OnQty receives the line and a delta of -1 or +1 from the stepper.
        /// </summary>
        [global::Microsoft.AspNetCore.Components.ParameterAttribute]
        public EventCallback<(FenteBex.MAUI.Shared.Services.Pos.PosCartLine Line, int Delta)> OnQty { get; set; }

        /// <summary>
        /// OnRemove receives the line whose remove button was tapped.
        /// </summary>
        [global::Microsoft.AspNetCore.Components.ParameterAttribute]
        public EventCallback<FenteBex.MAUI.Shared.Services.Pos.PosCartLine> OnRemove { get; set; }

        /// <summary>
        /// OnLineDiscount receives the line whose discount tool was tapped. It is never raised for
        /// packaging lines.
        /// </summary>
        [global::Microsoft.AspNetCore.Components.ParameterAttribute]
        public EventCallback<FenteBex.MAUI.Shared.Services.Pos.PosCartLine> OnLineDiscount { get; set; }

        /// <summary>
        /// OnNote receives the line and the new text, which is null when the change event carries
        /// no value.
        /// </summary>
        [global::Microsoft.AspNetCore.Components.ParameterAttribute]
        public EventCallback<(FenteBex.MAUI.Shared.Services.Pos.PosCartLine Line, string Note)> OnNote { get; set; }

        /// <summary>
        /// OnPay receives PosPayment.Cash, Card or Blik, from either the footer or the bar.
        /// </summary>
        [global::Microsoft.AspNetCore.Components.ParameterAttribute]
        public EventCallback<FenteBex.MAUI.Shared.Services.Pos.PosPayment> OnPay { get; set; }

        /// <summary>
        /// OnMore has no argument and is raised from both the header and the bar.
        /// </summary>
        [global::Microsoft.AspNetCore.Components.ParameterAttribute]
        public EventCallback OnMore { get; set; }

        /// <summary>
        /// OnPark is raised by the park chip, which is disabled in training, while locked, or on an
        /// empty cart.
        /// </summary>
        [global::Microsoft.AspNetCore.Components.ParameterAttribute]
        public EventCallback OnPark { get; set; }

        /// <summary>
        /// OnDiscount is raised by both the discount chip and the receipt discount row.
        /// </summary>
        [global::Microsoft.AspNetCore.Components.ParameterAttribute]
        public EventCallback OnDiscount { get; set; }

        /// <summary>
        /// Zwija widok koszyka na telefonie/tablecie, drugi raz otwiera.
        /// </summary>
        [global::Microsoft.AspNetCore.Components.ParameterAttribute]
        public EventCallback OnToggleSheet { get; set; }

        /// <summary>
        /// OnTogglePaper is raised by the paper or e-receipt chip.
        /// </summary>
        [global::Microsoft.AspNetCore.Components.ParameterAttribute]
        public EventCallback OnTogglePaper { get; set; }

        /// <summary>
        /// OnCashier is raised by the cashier button, which exists only when cashiers are enabled
        /// and someone is signed in.
        /// </summary>
        [global::Microsoft.AspNetCore.Components.ParameterAttribute]
        public EventCallback OnCashier { get; set; }

        /// <summary>
        /// The receipt-wide discount label shows a percentage only when the cart is in percent mode
        /// and a percent value was entered. In amount mode it stays empty, because the struck
        /// amount on the right of the row already carries the number. For example, percent mode
        /// with an input of 10 gives "−10%", while amount mode gives "".
        /// </summary>
        private string CartDiscountText =>
            Cart.DiscountMode == PosDiscountMode.Percent && Cart.DiscountInput is decimal percent
                ? "−" + PosFormat.Quantity(percent) + "%"
                : "";

        /// <summary>
        /// A line discount label works the same way: percent mode shows the value as a percentage,
        /// and any other mode shows nothing. Only the amount after "−" tells how much was taken
        /// off. For example, a Percent discount with Value 5 reads "−5%".
        /// </summary>
        private static string DiscountText(PosDiscount discount) =>
            discount.Mode == PosDiscountMode.Percent
                ? "−" + PosFormat.Quantity(discount.Value) + "%"
                : "";

        /// <summary>
        /// Editable defaults to true, so a parent that never sets it gets an editable cart. False
        /// disables line selection, the receipt discount row, the park and discount chips and the
        /// paper toggle, but not payment, the more buttons or the cashier button.
        /// </summary>
        [global::Microsoft.AspNetCore.Components.ParameterAttribute]
        public bool Editable { get; set; } = true;
#pragma warning restore 1591
}
