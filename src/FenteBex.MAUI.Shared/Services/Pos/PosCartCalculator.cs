using FenteBex.Printers;
using System.Collections.Generic;
using System.Linq;

namespace FenteBex.MAUI.Shared.Services.Pos;

/// <summary>Oznaczenie towaru na paragonie (<see cref="PosCartLine.TaxRate"/>). <c>-1</c> to zwolniony (literka E).</summary>
public static class PosCartCalculator
{
    /// <summary>Najwyżej 99 pozycji na paragonie.</summary>
    public const int MaxLines = 99;

    /// <summary>Najwięcej opakowań zwrotnych przy jednej pozycji.</summary>
    public const int MaxPackagingQuantity = 999;

    /// <summary>Największa cena pozycji.</summary>
    public static readonly decimal MaxPrice = 99_999.99m;

    /// <summary>Stawki Elzaba: A 23 %, B 8 %, C 5 %, D 0 %, E zwolniony.</summary>
    public static readonly IReadOnlyList<(decimal Rate, string Label)> Rates =
    [
        (23m, "A 23%"), (8m, "B 8%"), (5m, "C 5%"), (0m, "D 0%"), (-1m, "E zw.")
    ];

    /// <summary>Wartość jednej pozycji: cena × ilość, groszami w górę jak typowo przy paragonie.</summary>
    public static decimal LineValue(decimal unitPrice, decimal quantity)
        => decimal.Round(unitPrice * quantity, 2, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Totals for the whole receipt. Packaging is kept apart from goods, is never discounted, and
    /// is added back after all discounts.
    /// </summary>
    public static PosTotals Compute(PosCart cart)
    {
        // Packaging lines are excluded here, so a percent receipt discount never applies to
        // deposit amounts.
        decimal lines = cart.Lines.Where(l => !l.IsPackaging).Sum(l => l.Value);
        decimal packaging = cart.Lines.Where(l => l.IsPackaging).Sum(l => l.Value);
        // <c>Discount</c> (suma) liczymy po realnych kwotach — najpierw pozycje, potem rabat paragonu od reszty.
        // <see cref="CartDiscountAmount"/> dostaje więc „towary po rabatach pozycji" — musi liczyć od tej kwoty,
        // nie od wartości brutto towarów
        decimal lineDiscounts = LineDiscounts(cart);
        // Example: goods 100,00, line discounts 10,00, receipt 10 % gives 9,00, not 10,00.
        decimal cartDiscount = CartDiscountAmount(cart, lines - lineDiscounts);
        decimal discount = lineDiscounts + cartDiscount;
        // Example: goods 100,00, discount 19,00, packaging 1,00 gives 82,00.
        decimal goodsTotal = lines - discount + packaging;
        // Change is null unless payment is cash and enough was received; a short payment gives
        // null, not a negative value.
        decimal? change = cart.Payment == PosPayment.Cash && cart.CashReceived is { } received && received >= goodsTotal
            ? received - goodsTotal
            : null;
        return new PosTotals(lines, packaging, discount, goodsTotal, change, cart.Lines.Count)
        {
            LineDiscounts = lineDiscounts,
            CartDiscount = cartDiscount
        };
    }

    /// <summary>Rabat paragonu w złotych przy dowolnej wartości towarów (do podglądu z kafelków „1%" itp.).</summary>
    public static decimal DiscountAmount(PosCart cart, decimal goodsTotal)
        => LineDiscounts(cart) + CartDiscountAmount(cart, goodsTotal - LineDiscounts(cart));

    /// <summary>Suma rabatów pozycyjnych (opakowania zwrotne z konstrukcji nie mają rabatu).</summary>
    public static decimal LineDiscounts(PosCart cart)
        => cart.Lines.Where(l => !l.IsPackaging).Sum(l => l.DiscountAmount);

    /// <summary>
    /// baseValue is the goods value after line discounts; a percent is taken from that amount.
    /// </summary>
    public static decimal CartDiscountAmount(PosCart cart, decimal baseValue)
        => Amount(cart.DiscountMode, cart.DiscountInput, baseValue);

    /// <summary>Rabat jednej pozycji w złotych (opakowania zwrotnego nie obniżamy).</summary>
    public static decimal LineDiscountAmount(PosCartLine line)
        => line.IsPackaging || line.Discount is not { } d ? 0m : Amount(d.Mode, d.Value, line.Value);

    /// <summary>Rabat w złotych z dowolnej wartości — procent z groszami w górę.</summary>
    private static decimal Amount(PosDiscountMode mode, decimal? input, decimal baseValue)
    {
        // A missing, zero or negative input means no discount, so a mode left set with an empty
        // field adds nothing.
        if (input is not { } value || value <= 0)
            return 0m;
        // A fixed amount is not capped at baseValue here; Validate rejects a discount that reaches
        // the value.
        return mode switch
        {
            PosDiscountMode.Amount => decimal.Round(value, 2, MidpointRounding.AwayFromZero),
            PosDiscountMode.Percent => decimal.Round(baseValue * value / 100m, 2, MidpointRounding.AwayFromZero),
            _ => 0m
        };
    }

    /// <summary>Ile procent jest rabat kwotowy względem wartości (do podpisania na wydruku pozycji).</summary>
    public static decimal PercentOf(decimal discount, decimal baseValue)
        => baseValue > 0 ? decimal.Round(discount * 100m / baseValue, 2, MidpointRounding.AwayFromZero) : 100m;

    /// <summary>
    /// Collects every error instead of stopping at the first one, so the cashier sees all problems
    /// at once.
    /// </summary>
    public static PosValidation Validate(PosCart cart, int maxNameLength, bool emailAllowed)
    {
        List<string> errors = [];
        if (cart.Lines.Count == 0)
            errors.Add("Dodaj co najmniej jedną pozycję.");
        if (cart.Lines.Count > MaxLines)
            errors.Add($"Paragon może mieć najwyżej {MaxLines} pozycji.");
        foreach (PosCartLine line in cart.Lines)
        {
            // Without a usable name the message falls back to a generic label so it can still be
            // attached to the line.
            string label = string.IsNullOrWhiteSpace(line.Name) ? "Pozycja" : $"„{line.Name}”";
            // The name error already quotes the cleaned name, so it gets no label prefix.
            if (ValidateName(line.Name, maxNameLength) is { } nameError)
                errors.Add(nameError);
            if (ValidatePrice(line.UnitPrice) is { } priceError)
                errors.Add($"{label}: {priceError}");
            if (ValidateQuantity(line.Quantity, line.AllowFractionalQuantity, line.IsPackaging) is { } quantityError)
                errors.Add($"{label}: {quantityError}");
            if (!IsKnownRate(line.TaxRate))
                errors.Add($"{label}: wybierz stawkę VAT.");
            // Rabat *wyglądający* na ustawiony (>0) — symetrycznie do sprawdzania rabatu paragonu niżej.
            if (line.Discount is { Value: > 0 } discount)
            {
                // Packaging discounts are reported as an error rather than ignored, because
                // LineDiscountAmount would silently drop them.
                if (line.IsPackaging)
                    errors.Add($"{label}: opakowania zwrotnego nie można objąć rabatem.");
                else if (ValidateDiscountInput(discount.Mode, discount.Value) is { } discountError)
                    errors.Add($"{label}: {discountError}");
                else if (line.DiscountAmount < 0.01m)
                    errors.Add($"{label}: rabat jest za mały (mniej niż 1 grosz).");
                else if (line.DiscountAmount >= line.Value)
                    errors.Add($"{label}: rabat musi być mniejszy od wartości pozycji.");
            }
        }

        // The limits below are checked on the computed totals, so they match the amounts that
        // would be printed.
        PosTotals totals = Compute(cart);
        if (cart.DiscountMode is not PosDiscountMode.None && cart.DiscountInput is { } discountValue
            && discountValue > 0 && ValidateDiscountInput(cart.DiscountMode, discountValue) is { } cartDiscountError)
            errors.Add(cartDiscountError);
        else if (totals.Discount > 0 && (totals.Discount < 0.01m || totals.Discount >= totals.GoodsTotal))
            errors.Add("Rabat musi być mniejszy od wartości towarów.");
        // Przy Percent wartość 0,01 mieści się w widełkach, ale może dać rabat paragonu 0,00 zł.
        else if (cart.DiscountMode is not PosDiscountMode.None && cart.DiscountInput is { } rawValue && rawValue > 0 &&
                 totals.CartDiscount < 0.01m)
            errors.Add("Rabat jest za mały (mniej niż 1 grosz).");
        // ToPay can drop to zero or below only on a non-empty receipt; an empty one is already
        // reported above.
        if (cart.Lines.Count > 0 && totals.ToPay <= 0)
            errors.Add("Paragon musi mieć wartość większą od zera.");
        // A receipt that isn't cash, or has no amount entered yet, is not checked here.
        if (cart.Payment == PosPayment.Cash && cart.CashReceived is { } received && received < totals.ToPay)
            errors.Add("Otrzymana kwota jest mniejsza niż do zapłaty.");
        // An empty NIP is allowed; only a filled-in value has to pass the checksum.
        if (!string.IsNullOrWhiteSpace(cart.Nip) && NormalizeNip(cart.Nip) is null)
            errors.Add("Sprawdź NIP — suma kontrolna się nie zgadza.");
        // When e-mail is not allowed, the address is not checked at all.
        if (emailAllowed && !string.IsNullOrWhiteSpace(cart.Email) && !IsEmail(cart.Email))
            errors.Add("Sprawdź adres e-mail.");
        return errors.Count == 0 ? PosValidation.Ok : new PosValidation(errors);
    }

    /// <summary>Nazwa: niepusta i taka, która zmieści się na taśmie (druk nie tnie jej po cichu).</summary>
    public static string? ValidateName(string? name, int maxNameLength)
    {
        // Length is measured after printer cleaning, because that text is what gets printed.
        string cleaned = PrinterText.Clean(name);
        if (cleaned.Length == 0)
            return "Podaj nazwę pozycji.";
        return cleaned.Length > maxNameLength
            ? $"Nazwa „{cleaned}” jest za długa — drukarka wydrukuje najwyżej {maxNameLength} znaków."
            : null;
    }

    /// <summary>Sam wpisany rabat: procent w widełkach 0,01–99,99, kwota z co najwyżej dwoma miejscami po przecinku</summary>
    public static string? ValidateDiscountInput(PosDiscountMode mode, decimal input)
    {
        if (mode == PosDiscountMode.Percent && (input < 0.01m || input > 99.99m))
            return "Rabat procentowy podaj od 0,01 do 99,99%.";
        // decimal.Round(x, 2) differs from x only when there are more than two decimal places,
        // e.g. 1,005.
        if (mode == PosDiscountMode.Amount && decimal.Round(input, 2) != input)
            return "Rabat podaj w złotych z najwyżej dwoma miejscami po przecinku.";
        return null;
    }

    /// <summary>
    /// Requires more than 0, at most MaxPrice, and whole grosze.
    /// </summary>
    public static string? ValidatePrice(decimal price)
    {
        return price <= 0 || price > MaxPrice || decimal.Round(price, 2) != price
            ? "Podaj cenę większą od zera (np. 12,50)."
            : null;
    }

    public static string? ValidateQuantity(decimal quantity, bool allowFractional, bool isPackaging)
    {
        if (isPackaging)
        {
            // The sign is ignored, so a negative quantity that represents returned packaging
            // passes the same 1 to 999 check.
            decimal packagingQuantity = Math.Abs(quantity);
            return packagingQuantity != decimal.Truncate(packagingQuantity) || packagingQuantity < 1 || packagingQuantity > MaxPackagingQuantity
                ? $"Opakowania liczysz w całych sztukach (1–{MaxPackagingQuantity})."
                : null;
        }
        if (quantity <= 0)
            return "Podaj ilość większą od zera.";
        // Fractional quantities are allowed only when the line permits them; with three decimals
        // at most, e.g. 0,125 kg.
        if (!allowFractional && quantity != decimal.Truncate(quantity))
            return "Ten towar sprzedajesz w całych sztukach.";
        return decimal.Round(quantity, 3) != quantity
            ? "Ilość podaj z najwyżej trzema miejscami po przecinku."
            : null;
    }

    public static bool IsKnownRate(decimal rate) => Rates.Any(r => r.Rate == rate);

    /// <summary>
    /// An unknown rate gets a plain percent label, e.g. 7 shows as "7%".
    /// </summary>
    public static string RateLabel(decimal rate) => Rates.FirstOrDefault(r => r.Rate == rate).Label ?? $"{rate:0.##}%";

    /// <summary>NIP znormalizowany do 10 cyfr albo <c>null</c>, gdy to nie NIP (suma kontrolna: wagi 6…7, mod 11)</summary>
    public static string? NormalizeNip(string? nip)
    {
        if (string.IsNullOrWhiteSpace(nip))
            return null;
        string digits = nip.Trim();
        // Accepts the PL prefix and spaces or hyphens, e.g. "PL 123-456-..." becomes ten digits.
        if (digits.StartsWith("PL", StringComparison.OrdinalIgnoreCase))
            digits = digits[2..];
        digits = new string(digits.Where(c => c is not (' ' or '-')).ToArray());
        if (digits.Length != 10 || !digits.All(char.IsAsciiDigit))
            return null;
        int[] weights = [6, 5, 7, 2, 3, 4, 5, 6, 7];
        int sum = 0;
        for (int i = 0; i < 9; i++)
            sum += (digits[i] - '0') * weights[i];
        int check = sum % 11;
        // A remainder of 10 can never match a single check digit, so such numbers are rejected.
        return check != 10 && check == digits[9] - '0' ? digits : null;
    }

    /// <summary>Zgrubne: coś@coś.coś — drukarka nie potwierdzi istnienia skrzynki, tylko wyłapie literówki</summary>
    public static bool IsEmail(string? email)
    {
        if (string.IsNullOrWhiteSpace(email))
            return false;
        string value = email.Trim();
        int at = value.IndexOf('@');
        // Needs one @ that is not first, a dot at least one character after it, no trailing dot
        // and no spaces.
        return at > 0 && at == value.LastIndexOf('@') && value.IndexOf('.', at) > at + 1 && !value.EndsWith('.') && !value.Contains(' ');
    }
}
