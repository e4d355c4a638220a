/*
 * Turns a point-of-sale cart into a Receipt, reads the e-receipt link of a stored receipt, and
 * draws a QR code as SVG. Build maps each cart line to a receipt product and may add one negative
 * discount line. A single bypass flag, set for paper carts or when e-receipts are not allowed,
 * switches off the buyer e-mail, e-mail delivery and KID together. The link reader opens a fresh
 * database context on each call and reads only.
 */
using FenteBex.MAUI.Shared.Data;
using FenteBex.MAUI.Shared.FiscalHelper;
using FenteBex.Printers;
using FenteBex.Printers.Models;
using Microsoft.EntityFrameworkCore;
using QRCoder;
using System.Collections;
using System.Linq.Expressions;
using System.Text;

namespace FenteBex.MAUI.Shared.Services.Pos;

/// <summary>Składa paragon z koszyka.</summary>
public static class PosReceiptFactory
{
    /// <summary>Nazwa wiersza rabatu na paragonie.</summary>
    public const string DiscountName = "Rabat";

    /// <summary>
    /// Lowercase text stored as the receipt's payment method; any value other than Card, Transfer
    /// or Blik maps to cash.
    /// </summary>
    public static string PaymentText(PosPayment payment) => payment switch
    {
        PosPayment.Card => "karta",
        PosPayment.Transfer => "przelew",
        PosPayment.Blik => "BLIK",
        _ => "gotówka",
    };

    /// <summary>
    /// Same mapping as PaymentText, capitalised for display.
    /// </summary>
    public static string PaymentLabel(PosPayment payment) => payment switch
    {
        PosPayment.Card => "Karta",
        PosPayment.Transfer => "Przelew",
        PosPayment.Blik => "BLIK",
        _ => "Gotówka",
    };

    /// <summary>Czy paragon wysyla sie na e-mail: tylko paragon elektroniczny z adresem e-mail i skonfigurowanym serwerem SMTP.</summary>
    public static bool EmailDelivery(bool bypassEParagon, string email, FiscalUserSettings settings) =>
        !bypassEParagon && !string.IsNullOrWhiteSpace(email) && !string.IsNullOrWhiteSpace(settings.EmailSmtpHost);

    public static Receipt Build(PosCart cart, string receiptId, string orderNumber, FiscalUserSettings settings,
        bool eReceiptAllowed, DateTime localNow)
    {
        // When bypass is set, BuyerEmail and EReceiptKid stay null and EmailDelivery is false,
        // whatever the cart holds.
        var bypass = cart.Paper || !eReceiptAllowed;
        // A blank or whitespace-only address becomes null, and any other address is trimmed before
        // use.
        var email = string.IsNullOrWhiteSpace(cart.Email) ? null : cart.Email.Trim();
        var products = cart.Lines
            .Select(l => new ReceiptProduct
            {
                ReceiptId = receiptId, Name = PosNames.Clean(l.Name), Sku = l.Sku ?? "", Ean = l.Ean ?? "",
                PriceBrutto = l.UnitPrice, Quantity = l.Quantity, TaxRate = l.TaxRate, IsPackaging = l.IsPackaging,
            })
            .ToList();
        // Rabat - wspolna kalkulacja z PosCartCalculator, ujemny wiersz na paragonie.
        var baseTotal = cart.Lines.Where(l => !l.IsPackaging).Sum(l => l.Value);
        // Packaging lines are left out of the base, so the discount is worked out on goods only:
        // 100 in goods plus 5 in packaging gives a base of 100.
        var discount = PosCartCalculator.DiscountAmount(cart, baseTotal);
        // A discount of zero or less adds no line. Otherwise the line has quantity 1 and a negated
        // price, so 10 off a 100 cart lowers the product sum to 90. The tax rate falls back to 23
        // when the cart has no non-packaging line.
        if (discount > 0)
            products.Add(new ReceiptProduct
            {
                ReceiptId = receiptId, Name = DiscountName, PriceBrutto = -discount, Quantity = 1,
                // Rabat dziedziczy stawke podatku z pierwszej pozycji, zeby nie mieszac stawek na paragonie.
                TaxRate = cart.Lines.FirstOrDefault(l => !l.IsPackaging)?.TaxRate ?? 23,
            });
        // If NormalizeNip returns null, Nip is stored as an empty string.
        return new Receipt
        {
            PriceCurrency = "PLN",
            ReceiptId = receiptId,
            OrderNumber = orderNumber,
            ReceiptFullNr = "Kasa",
            Source = "KASA",
            DateAdd = localNow,
            PaymentMethod = PaymentText(cart.Payment),
            Nip = PosCartCalculator.NormalizeNip(cart.Nip) ?? "",
            BuyerEmail = bypass ? null : email,
            EmailDelivery = EmailDelivery(bypass, email, settings),
            BypassEParagon = bypass,
            EReceiptKid = bypass ? null : EReceiptKid.Normalize(cart.Kid),
            Products = products,
            // Snapshot kasjera z checkoutu.
            CashierUserId = cart.CashierUserId,
            CashierName = CashierText(cart.CashierName),
        };
    }

    /// <summary>Imie kasjera trafiajace na paragon, czyszczone przez PrinterText.Clean, limit 32 znaki.</summary>
    public static string? CashierText(string? name)
    {
        // Text that is empty after cleaning gives null. Longer text is cut to 32 characters and
        // then trimmed at the end, so the result can be shorter than 32 when character 32 is a
        // space.
        var text = PrinterText.Clean(name);
        if (text.Length == 0) return null;
        return text.Length <= 32 ? text : text[..32].TrimEnd();
    }
}

/// <summary>Czyta link do e-paragonu zapisanego paragonu.</summary>
public class PosReceiptLinkReader
{
    private readonly IDbContextFactory<ApplicationDbContext> _dbFactory;
    private readonly EReceiptLinkService _links;
    private readonly FiscalSettingsResolver _settingsResolver;

    public PosReceiptLinkReader(IDbContextFactory<ApplicationDbContext> dbFactory, EReceiptLinkService links,
        FiscalSettingsResolver settingsResolver)
    {
        _dbFactory = dbFactory;
        _links = links;
        _settingsResolver = settingsResolver;
    }

    /// <summary>Bez sondy - sama konfiguracja sklepu z ustawien.</summary>
    public virtual bool LinksEnabled => _links.IsActive(_settingsResolver.GetFiscalUserSettings(false));

    /// <summary>
    /// Returns null for an unknown id or a revoked link. It does not check LinksEnabled, and the
    /// context is disposed when the method returns.
    /// </summary>
    public virtual async Task<string?> GetLinkAsync(string receiptId, CancellationToken ct)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        var receipt = await db.Receipts.AsNoTracking().FirstOrDefaultAsync(r => r.ReceiptId == receiptId, ct).ConfigureAwait(false);
        // Paragon z cofnietym linkiem nie ma linku.
        return receipt is null || receipt.LinkRevokedAt is not null ? null : _links.GetLink(receipt);
    }
}

/// <summary>SVG kodu QR odwolujacego do e-paragonu - skalowalny i ostry jak reszta drukowanego paragonu.</summary>
public static class PosQrCode
{
    /// <summary>
    /// Each module is one unit of the viewBox. Each horizontal run of dark modules becomes one
    /// closed rectangle: modules 5 to 7 in row 3 give "M5 3h3v1h-3z". The fill uses currentColor,
    /// so the code takes the surrounding CSS text colour.
    /// </summary>
    public static string Svg(string text)
    {
        using var generator = new QRCodeGenerator();
        using var data = generator.CreateQrCode(text, QRCodeGenerator.ECCLevel.M);
        var matrix = data.ModuleMatrix;
        var size = matrix.Count;
        var path = new StringBuilder();
        for (var y = 0; y < size; y++)
        {
            BitArray row = matrix[y];
            for (var x = 0; x < size; x++)
            {
                if (!row[x]) continue;
                var start = x;
                // Moves x to the last dark module of the run; the outer x++ then steps past it.
                for (; x + 1 < size && row[x + 1]; x++) { } // sklej pozioma lawe modulow w jeden prostokat
                path.Append('M').Append(start).Append(' ').Append(y).Append('h')
                    .Append(x - start + 1).Append("v1h-").Append(x - start + 1).Append('z');
            }
        }
        return $"<svg xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"0 0 {size} {size}\" shape-rendering=\"crispEdges\" role=\"img\" aria-label=\"Kod QR e-paragonu\"><path fill=\"currentColor\" d=\"{path}\"/></svg>";
    }
}
