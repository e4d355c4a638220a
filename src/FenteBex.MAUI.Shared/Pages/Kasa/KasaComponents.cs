/*
 * Supports a point-of-sale till screen with helpers and one Blazor dialog. The helpers parse a
 * quantity typed before an item name, derive stable colours, initials, prices and relative ages
 * for tiles, and shorten order and printer error messages for display. The static helpers keep no
 * state. KasaBuyerDialog copies its Nip and Email parameters into private fields once, edits them
 * through a numeric keypad and an email input, and returns the result through OnSave. Validation
 * from PosCartCalculator is shown inline, disables the Save button and is checked again in
 * SaveAsync.
 */
using System.Text.RegularExpressions;
using FenteBex.MAUI.Shared.Components.Kasa;
using FenteBex.MAUI.Shared.Data;
using FenteBex.MAUI.Shared.Services.Pos;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace FenteBex.MAUI.Shared.Pages.Kasa;

/// <summary>Mnożnik przed nazwą („3*bułka", „2×nr 56") — zamiast skanować lub
/// klikać pozycję kilka razy. Od 1 do 999, z opcjonalną częścią dziesiętną
/// po kropce lub przecinku (waga/objętość).</summary>
public static class KasaMultiplier
{
    /// <summary>
    /// Group 1 takes one to three digits with an optional dot or comma and one to three decimals,
    /// the operator is an asterisk or a multiplication sign, and group 2 keeps the rest. For
    /// example, "2,5 × mleko" gives "2,5" and "mleko" after trimming. "1000*x" does not match,
    /// because a fourth digit cannot follow the anchored number.
    /// </summary>
    private static readonly Regex Pattern =
        new(@"^\s*(\d{1,3}(?:[.,]\d{1,3})?)\s*[*×]\s*(.*)$",
            RegexOptions.CultureInvariant);

    public static bool TryParse(string? text, out decimal multiplier, out string rest)
    {
        // Both outs are assigned first because every return path needs them. On a false return,
        // rest is empty, but multiplier may already hold a parsed value such as 999.5, so callers
        // should ignore it.
        multiplier = 0;
        rest = "";
        var m = Pattern.Match(text ?? "");
        // The range is exclusive of zero and inclusive of 999, so "0*x" and "999,5*x" both return
        // false.
        if (!m.Success || !PosFormat.TryParse(m.Groups[1].Value, out multiplier)
            || multiplier <= 0 || multiplier > 999)
            return false;
        // Rest may be empty: "3*" yields multiplier 3 and rest "".
        rest = m.Groups[2].Value.Trim();
        return true;
    }
}

/// <summary>Wygląd kasy: kolory kafelków i kategorii, inicjały, ceny i wiek zdarzeń.</summary>
public static class KasaVisuals
{
    /// <summary>Stały kolor z palety wyliczony hashem z klucza, bez rozróżniania
    /// wielkości liter.</summary>
    public static string ColorFor(string? key)
    {
        // The hash is allowed to overflow and wrap instead of throwing. Casting to uint before the
        // modulo keeps the index non-negative when h has gone negative. Upper-casing gives "bułka"
        // and "BUŁKA" the same colour. A null or empty key leaves h at 17, giving index 17 % 10 =
        // 7.
        unchecked
        {
            var h = 17;
            foreach (var c in (key ?? "").ToUpperInvariant())
                h = h * 31 + c;
            return Palette[(int)((uint)h % (uint)Palette.Count)];
        }
    }

    /// <summary>Kolor kategorii — własny z danych zwyciąża, a wyliczony z nazwy
    /// zastępuje brak koloru.</summary>
    public static string CategoryColor(PosCategory c)
        => PosColors.Parse(c.Color) ?? ColorFor(c.Name);

    /// <summary>
    /// Colours are chosen in this order: the product's own parsable colour, then its category's
    /// colour, then a colour from DisplayName, or from Name when DisplayName is blank. A CategoryId
    /// missing from the dictionary falls through to the name.
    /// </summary>
    public static string TileColor(
        PosProduct p,
        IReadOnlyDictionary<int, PosCategory> categories)
        => PosColors.Parse(p.Color)
            ?? (p.CategoryId is { } catId && categories.TryGetValue(catId, out var c)
                ? CategoryColor(c)
                : null)
            // bez koloru własnego i kategorii — kolor wyliczony z nazwy towaru
            ?? ColorFor(string.IsNullOrWhiteSpace(p.DisplayName) ? p.Name : p.DisplayName);

    /// <summary>Paleta kolorów dla kafelków i kategorii bez własnego koloru.</summary>
    public static readonly IReadOnlyList<string> Palette =
    [
        "#8b5a3c", "#3f8f5f", "#2f7fbf", "#d9822b", "#c4493b",
        "#b8891a", "#c25b9d", "#6b4fa0", "#b07a3a", "#5d6d7e",
    ];

    /// <summary>Inicjały na kafelku bez zdjęcia, jak na Spotify bez okładki.</summary>
    public static string Initials(string? name)
    {
        // Words are split on space, hyphen, slash and dot, and words not starting with a letter or
        // digit, such as "(promo)", are dropped. So "Chleb żytni" gives "CŻ", "kawa" gives "KA",
        // and "-/." gives "?".
        var words = (name ?? "").Split([' ', '-', '/', '.'], StringSplitOptions.RemoveEmptyEntries)
            .Where(w => char.IsLetterOrDigit(w[0])).ToList();
        if (words.Count == 0) return "?";
        var s = words.Count == 1
            ? new string(words[0].Where(char.IsLetterOrDigit).Take(2).ToArray())
            : $"{words[0][0]}{words[1][0]}";
        return s.ToUpper(System.Globalization.CultureInfo.CurrentCulture);
    }

    /// <summary>Cena sformatowana tak samo jak kwoty na paragonie.</summary>
    public static string Price(decimal value) => PosFormat.Amount(value);

    /// <summary>Jak dawno coś się działo — „przed chwilą", „3 min temu", potem
    /// godziny, dni.</summary>
    public static string Age(TimeSpan age)
    {
        // Each unit is truncated. Exactly 60 seconds gives "1 min temu", and both 25 and 47 hours
        // give "1 dzień temu". Negative spans fall into the first branch.
        if (age < TimeSpan.FromMinutes(1))
            return "przed chwilą";
        if (age < TimeSpan.FromHours(1))
            return $"{(int)age.TotalMinutes} min temu";
        if (age < TimeSpan.FromDays(1))
            return $"{(int)age.TotalHours} h temu";
        var days = (int)age.TotalDays;
        return days == 1 ? "1 dzień temu" : $"{days} dni temu";
    }
}

public sealed record KasaRailItem(string Key, string Label, string Color, string Icon);
public sealed record KasaDiscountChange(Guid? LineKey, PosDiscount Discount);
public sealed record KasaRestore(int Id, bool ParkCurrent);

public static class KasaMessages
{
    /// <summary>Komunikat błędu w jednej linijce do pokazania na ekranie: bez
    /// przedrostka „Zamówienie …" i zakończony kropką.</summary>
    public static string Short(string message)
    {
        // Line breaks are flattened so the text fits on one line. When the message starts with
        // "Zamówienie" and contains " | ", everything up to and including the separator is
        // dropped: "Zamówienie 12 | Brak papieru" becomes "Brak papieru".
        var msg = (message ?? "").Replace("\r\n", " ").Replace('\n', ' ').Trim();
        var cut = msg.IndexOf(" | ", StringComparison.Ordinal);
        if (msg.StartsWith("Zamówienie", StringComparison.Ordinal) && cut > 0)
            msg = msg[(cut + 3)..].Trim();
        // przedrostek „Zamówienie X." bez separatora
        msg = Regex.Replace(msg, @"^Zamówienie \S+?\.\s*", "");
        // The earlier regex lazily removes "Zamówienie X." up to the first dot, so "Zamówienie A1.
        // Błąd" becomes "Błąd". A dot is then appended unless the text is empty or already ends
        // with one.
        return msg.Length > 0 && !msg.EndsWith('.') ? msg + "." : msg;
    }

    /// <summary>Komunikat po nieudanym wystawieniu paragonu z zachętą do ponowienia;
    /// brak połączenia z drukarką dostaje własną podpowiedź.</summary>
    public static string Retry(string message)
    {
        // The connection hint replaces the message entirely when the shortened text mentions
        // "połączen" or "nie odpowiada" in any case. Otherwise the message sits between two fixed
        // sentences, which reads correctly because Short ends it with a dot.
        var msg = Short(message);
        return msg.Contains("połączen", StringComparison.OrdinalIgnoreCase)
               || msg.Contains("nie odpowiada", StringComparison.OrdinalIgnoreCase)
            ? "Drukarka nie odpowiada. Sprawdź, czy jest włączona i podłączona, "
              + "potem naciśnij Wystaw ponownie."
            : $"Paragon nie został wystawiony. {msg} Naciśnij Wystaw ponownie.";
    }

    /// <summary>Blokada „Towar X jest zablokowany" oznacza, że ta sama nazwa była
    /// sprzedana z inną stawką. Zamiast technicznej treści komunikat wymienia
    /// zablokowane pozycje i podpowiada, co zmienić.</summary>
    public static string Failed(string message)
    {
        // The lazy group stops at the first " jest zablokowany", so one message naming two items
        // yields both names. Repeated names are collapsed, and the verb agrees with the count.
        // When nothing matches, the shortened message is used instead.
        var names = System.Text.RegularExpressions.Regex
            .Matches(message ?? "", "Towar (.+?) jest zablokowany")
            .Select(m => m.Groups[1].Value.Trim())
            .Where(n => n.Length > 0)
            .Distinct()
            .ToList();
        if (names.Count > 0)
            return $"Drukarka nie wystawiła paragonu: {string.Join(", ", names.Select(n => "„" + n + "”"))} "
                + $"{(names.Count == 1 ? "jest zablokowany" : "są zablokowane")} — drukarka nie pozwala sprzedać tej samej nazwy "
                + "z inną stawką do raportu dobowego. Zmień nazwę pozycji albo stawkę na taką jak wcześniej.";
        return $"Drukarka nie wystawiła paragonu: {Short(message)}";
    }
}

/// <summary>Okno nabywcy: NIP z klawiatury numerycznej oraz — gdy jest dozwolony —
/// e-mail do e-paragonu.</summary>
public class KasaBuyerDialog : ComponentBase
{
    /// <summary>
    /// Nip and Email seed the editable fields only once. After that they only decide whether the
    /// Usuń button appears.
    /// </summary>
    [Parameter] public string? Nip { get; set; }
    [Parameter] public string? Email { get; set; }
    /// <summary>Czy pokazać pole e-maila kupującego.</summary>
    [Parameter] public bool EmailAllowed { get; set; }
    /// <summary>
    /// OnSave receives null for an empty NIP or blank email, and (null, null) when the buyer is
    /// cleared.
    /// </summary>
    [Parameter] public EventCallback<(string? Nip, string? Email)> OnSave { get; set; }
    [Parameter] public EventCallback OnCancel { get; set; }

    private string? _nip;
    private string? _email;
    /// <summary>
    /// _init makes the parameter copy happen once, so a later parameter update from the parent does
    /// not overwrite what was typed.
    /// </summary>
    private bool _init;

    /// <summary>Błąd pokazywany dopiero przy pełnym NIP-ie z błędną sumą kontrolną.</summary>
    private string? NipError => !string.IsNullOrEmpty(_nip) && _nip.Length >= 10
                                  && PosCartCalculator.NormalizeNip(_nip) == null
        ? "Ten NIP ma błędną sumę kontrolną — sprawdź cyfry." : null;

    /// <summary>
    /// The email error exists only while the field is shown and non-blank. The NIP error waits for
    /// ten characters, so a partly typed NIP is not flagged.
    /// </summary>
    private string? EmailError => EmailAllowed && !string.IsNullOrWhiteSpace(_email)
                                   && !PosCartCalculator.IsEmail(_email)
        ? "Sprawdź adres e-mail." : null;

    /// <summary>
    /// The sequence numbers are fixed per call site so the renderer can diff frames. Keep them
    /// unique and unchanged when editing.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PosDialog>(0);
        builder.AddComponentParameter(1, "Title", "Nabywca");
        builder.AddComponentParameter(2, "Size", "md");
        builder.AddComponentParameter(3, "Id", "kasa-buyer");
        // Closing the dialog shell runs the same callback as cancelling.
        builder.AddComponentParameter(4, "OnClose", EventCallback.Factory.Create(this, OnCancel));
        builder.AddAttribute(5, "ChildContent", (RenderFragment)BuildBody);
        builder.AddAttribute(47, "Footer", (RenderFragment)BuildFooter);
        builder.CloseComponent();
    }

    private void BuildBody(RenderTreeBuilder b)
    {
        b.OpenElement(6, "div");
        b.AddAttribute(7, "class", "kd-section");
        b.AddMarkupContent(8, "<div class=\"kd-label\"><span>NIP nabywcy</span><small>opcjonalnie</small></div>");
        b.OpenElement(9, "div");
        b.AddAttribute(10, "class", "kd-display kb-nip " + (NipError == null ? "" : "bad"));
        b.AddMarkupContent(11, "<span>NIP</span>");
        b.OpenElement(12, "strong");
        b.AddAttribute(13, "id", "kasa-buyer-nip");
        b.AddContent(14, string.IsNullOrEmpty(_nip) ? "—" : _nip);
        b.CloseElement();
        b.CloseElement();
        if (NipError is { } nipError)
        {
            b.OpenElement(15, "div");
            b.AddAttribute(16, "class", "kd-error");
            b.AddAttribute(17, "role", "alert");
            b.AddContent(18, nipError);
            b.CloseElement();
        }
        b.OpenElement(19, "div");
        b.AddAttribute(20, "style", "margin-top: 10px;");
        b.OpenComponent<PosNumPad>(21);
        b.AddComponentParameter(22, "AllowDecimal", false);
        b.AddComponentParameter(23, "MaxLength", 10);
        // Enter on the keypad saves, and MaxLength caps input at ten digits. The keypad takes
        // focus only when the email input is hidden.
        b.AddComponentParameter(24, "OnEnter", EventCallback.Factory.Create(this, new Func<Task>(SaveAsync)));
        b.AddComponentParameter(25, "OnCancel", EventCallback.Factory.Create(this, OnCancel));
        b.AddComponentParameter(26, "Label", "NIP");
        b.AddComponentParameter(27, "AutoFocus", !EmailAllowed);
        b.AddComponentParameter(28, "Value", _nip);
        // Creating the callback with this as receiver re-renders the dialog after each key, so
        // NipError and the Save button update as digits are typed.
        b.AddComponentParameter(29, "ValueChanged",
            EventCallback.Factory.Create<string>(this, (string value) => _nip = value));
        b.CloseComponent();
        b.CloseElement();
        b.CloseElement();

        if (EmailAllowed)
        {
            b.OpenElement(30, "div");
            b.AddAttribute(31, "class", "kd-section");
            b.AddMarkupContent(32, "<label class=\"kd-label\" for=\"kasa-buyer-email\">E-mail kupującego <small>e-paragon przyjdzie mailem</small></label>");
            b.OpenElement(33, "input");
            b.AddAttribute(34, "id", "kasa-buyer-email");
            b.AddAttribute(35, "class", "kd-input");
            b.AddAttribute(36, "type", "email");
            b.AddAttribute(37, "inputmode", "email");
            b.AddAttribute(38, "autocomplete", "off");
            b.AddAttribute(39, "maxlength", "200");
            b.AddAttribute(40, "placeholder", "np. klient@sklep.example");
            b.AddAttribute(41, "value", BindConverter.FormatValue(_email));
            // Binding on oninput rather than onchange updates _email on every keystroke, so
            // EmailError refreshes while typing.
            b.AddAttribute(42, "oninput",
                EventCallback.Factory.CreateBinder(this, (string? value) => _email = value, _email));
            b.SetUpdatesAttributeName("value");
            b.CloseElement();
            if (EmailError is { } emailError)
            {
                b.OpenElement(43, "div");
                b.AddAttribute(44, "class", "kd-error");
                b.AddAttribute(45, "role", "alert");
                b.AddContent(46, emailError);
                b.CloseElement();
            }
            b.CloseElement();
        }
    }

    private void BuildFooter(RenderTreeBuilder b)
    {
        // ClearAsync skips validation and sends (null, null) straight to OnSave.
        if (!string.IsNullOrEmpty(Nip) || !string.IsNullOrEmpty(Email))
        {
            b.OpenElement(48, "button");
            b.AddAttribute(49, "type", "button");
            b.AddAttribute(50, "class", "kd-btn kd-btn-warn");
            b.AddAttribute(51, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ClearAsync));
            b.AddContent(52, "Usuń");
            b.CloseElement();
        }
        b.OpenElement(53, "button");
        b.AddAttribute(54, "type", "button");
        b.AddAttribute(55, "class", "kd-btn kd-btn-main");
        b.AddAttribute(56, "id", "kasa-buyer-save");
        // A NIP shorter than ten digits leaves the button enabled. SaveAsync rejects it by
        // returning without calling OnSave.
        b.AddAttribute(57, "disabled", NipError != null || EmailError != null);
        b.AddAttribute(58, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveAsync));
        b.AddContent(59, "Zapisz");
        b.CloseElement();
    }

    protected override void OnParametersSet()
    {
        if (_init) return;
        _init = true;
        // When NormalizeNip returns null, the raw value is kept so it can be seen and corrected.
        _nip = PosCartCalculator.NormalizeNip(Nip) ?? Nip;
        _email = Email;
    }

    private async Task SaveAsync()
    {
        if (!string.IsNullOrEmpty(_nip) && PosCartCalculator.NormalizeNip(_nip) == null) return;
        if (EmailError != null) return;
        // An empty NIP and a blank email become null, and the email is trimmed.
        await OnSave.InvokeAsync((string.IsNullOrEmpty(_nip) ? null : _nip,
            string.IsNullOrWhiteSpace(_email) ? null : _email!.Trim()));
    }

    private async Task ClearAsync() => await OnSave.InvokeAsync((null, null));
}
