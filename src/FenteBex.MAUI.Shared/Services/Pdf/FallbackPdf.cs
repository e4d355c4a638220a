/*
 * Builds PDF documents with PdfSharp through the PdfFlow layout helper: fiscal receipts from a
 * signed JPK payload or from POSNET JSON, a personalization preview, plain text, a single image on
 * A4, the printer's technical file and daily reports. The receipt methods add blocks top to bottom
 * to one content flow, take a footer flow from AbFooter or build their own, and pass both to
 * Receipt. Receipt renders a 250 pt wide continuous page and returns Base64 text, as PlainText and
 * ImagePage also do. Technical files and reports are laid out on paged A4 with a page-number
 * footer made per page and are returned as raw bytes. Attach embeds a file into an existing PDF,
 * and DescribeAttachment then adds its description, type, checksum and document-level link. Apart
 * from the static readonly colours, no state is shared between calls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using CalmeZa.Shared.Eparagon;
using CalmeZa.Shared.PDF;
using FenteBex.Printers.Models;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using Serilog;
using ReceiptModel = CalmeZa.Shared.Eparagon.EParagonResponses;

namespace FenteBex.MAUI.Shared.Services.Pdf
{
    /// <summary>
    /// Silnik PDF zastępczy (PdfSharp) — tekst wektorowy.
    /// Miary w punktach: 2.834645669291339 pt = 1 mm.
    /// </summary>
    internal static class FallbackPdf
    {
        // Szarości z palety Material Design.
        internal static readonly XColor GreyMedium = XColor.FromArgb(158, 158, 158);
        /// <summary>
        /// GreyDarken1 colours the small closing lines of the reports, and GreyDarken2 colours
        /// secondary text and label cells. GreyLighten3 goes in the first colour slot of TableRow
        /// for header and total rows, GreyLighten2 in the second slot for ordinary rows, and
        /// GreyLighten1 colours the header rules.
        /// </summary>
        internal static readonly XColor GreyDarken1 = XColor.FromArgb(117, 117, 117);
        internal static readonly XColor GreyDarken2 = XColor.FromArgb(97, 97, 97);
        internal static readonly XColor GreyLighten1 = XColor.FromArgb(189, 189, 189);
        internal static readonly XColor GreyLighten2 = XColor.FromArgb(224, 224, 224);
        internal static readonly XColor GreyLighten3 = XColor.FromArgb(238, 238, 238);
        /// <summary>
        /// Used only for the linked span in the attachment note built by AbFooter.
        /// </summary>
        private static readonly XColor AbGreen = XColor.FromArgb(0, 146, 68);

        /// <summary>
        /// F, M and SB differ only in the last two boolean flags they pass to PdfFlow.Font. F
        /// passes neither, M sets the first and SB sets the second. SB never sets bold or italic.
        /// </summary>
        private static XFont F(double size, bool bold = false, bool italic = false) =>
            PdfFlow.Font(size, bold, italic, false, false);
        private static XFont SB(double size) => PdfFlow.Font(size, false, false, false, true);
        private static XFont M(double size, bool bold = false, bool italic = false) =>
            PdfFlow.Font(size, bold, italic, true, false);
        /// <summary>
        /// L and R differ only in alignment. Both leave the colour and the last FlowCell argument
        /// null, unlike the table cells further down, which pass a fixed width there.
        /// </summary>
        private static FlowCell L(string text, XFont font, double weight = 1, bool strike = false) =>
            new FlowCell(text, font, weight, FlowAlign.Left, null, strike, null);
        private static FlowCell R(string text, XFont font, double weight = 1, bool strike = false) =>
            new FlowCell(text, font, weight, FlowAlign.Right, null, strike, null);

        /// <summary>
        /// 250 pt divided by about 2.8346 pt per mm gives a receipt page about 88.2 mm wide.
        /// </summary>
        private const double ReceiptWidth = 250d;
        /// <summary>
        /// 72 pt per inch divided by 25.4 mm per inch, which gives about 2.8346 pt per mm.
        /// </summary>
        private const double Mm = 72.0 / 25.4;           // 1 mm w punktach
        /// <summary>
        /// 10 mm is about 28.35 pt. Receipt uses this value for both the top and the bottom margin.
        /// </summary>
        private const double ReceiptMarginV = 10 * Mm;
        private const double ReceiptMarginH = 4 * Mm;
        /// <summary>
        /// 250 minus two margins of 4 mm each (about 11.34 pt). Content must fit this width on the
        /// continuous receipt page.
        /// </summary>
        private const double ReceiptContent = ReceiptWidth - 2 * ReceiptMarginH; // 227.32283464566927
        /// <summary>
        /// A4 in points: 210 mm × 2.8346 ≈ 595.28 and 297 mm × 2.8346 ≈ 841.89. TechnicalText,
        /// Report, ReportWidth and ImagePage all lay out against these two values.
        /// </summary>
        private const double A4W = 595.28;
        private const double A4H = 841.89;
        private const string AbUrl = "https://www.welviro.pl";

        /// <summary>
        /// Every receipt content flow is as wide as ReceiptContent, so text wraps inside the side
        /// margins. The footer flows are built at the same width. The second argument 3 is the same
        /// for every receipt content flow, while footer flows pass 0.
        /// </summary>
        private static PdfFlow ReceiptFlow() => new PdfFlow(ReceiptContent, 3);

        /// <summary>
        /// Returns Base64 text, not bytes, unlike the report methods.
        /// </summary>
        private static string Receipt(PdfFlow content, PdfFlow footer, string title)
        {
            // Jedna ciągła strona na cały paragon.
            byte[] bytes = PdfFlow.RenderContinuous(content, footer, ReceiptWidth,
                ReceiptMarginV, ReceiptMarginV, ReceiptMarginH, ReceiptMarginH, 10, title);
            // The content and footer flows are rendered together into a single document.
            // ReceiptMarginV fills both vertical margin slots and ReceiptMarginH fills both side
            // slots, followed by the fixed value 10 and the title.
            return Convert.ToBase64String(bytes);
        }

        /// <summary>Stopka: bez białej etykiety logo i adres strony. <paramref name="embeddedEReceiptNote"/>:
        /// dodaje informację o dołączonym oryginalnym pliku e-paragonu, także przy białej etykiecie.
        /// Przy białej etykiecie bez tej informacji stopki nie ma.</summary>
        private static PdfFlow AbFooter(bool whiteLabel, bool embeddedEReceiptNote)
        {
            // White label without the attachment note means no footer at all; the caller passes
            // null through to the renderer.
            if (whiteLabel && !embeddedEReceiptNote)
                return null;

            // The footer is built fresh on each call, so different whiteLabel and note
            // combinations never share a flow.
            PdfFlow content = new PdfFlow(ReceiptContent, 0);
            if (!whiteLabel)
            {
                // The logo is fitted to the full content width with no height limit. Both the logo
                // and the address line under it link to the same site address held in AbUrl.
                content.Image(PDFToolsResources.AbLogoFiscal, ReceiptContent, double.PositiveInfinity, 0, 0, AbUrl, "logo WelviRo");
                content.Text("www.welviro.pl", M(9), FlowAlign.Center, 5, null, false, 0, false, AbUrl);
            }
            if (embeddedEReceiptNote)
            {
                // Without a logo above it, the note needs no top gap.
                content.Spans(FlowAlign.Center, whiteLabel ? 0 : 5,
                    new FlowSpan("W tym PDF-ie jest dołączony oryginalny plik e-paragonu z drukarki fiskalnej. Sprawdzisz go na ", M(7), null, false, null),
                    new FlowSpan("bezparagonu.pl", M(7, bold: true), AbGreen, true, "https://bezparagonu.pl/"));
            }
            // With white label and the note, the returned flow holds only the note span pair.
            return content;
        }

        // ---------------------------------------------------------------
        // e-Paragon fiskalny (JPK, podpisany JWS)
        // ---------------------------------------------------------------
        public static string JwsReceipt(string jwsPayloadJson, string orderNumber, string bdo,
            byte[] companyLogo, bool whiteLabel, bool embeddedEReceiptNote)
        {
            // Fails unless the decoded payload contains Dokument.Paragon. Without a seller block
            // (Podmiot1), the header section is skipped but the receipt still renders.
            ReceiptModel.JWSPayloadDecoded? data = FiscalJwsDecoder.DecodeJws(jwsPayloadJson);
            if (data?.Dokument?.Paragon == null)
                throw new ArgumentException("Nie można zdeserializować paragonu JPK", nameof(jwsPayloadJson));

            ReceiptModel.Dokument doc = data.Dokument;
            ReceiptModel.Paragon paragon = doc.Paragon;
            ReceiptModel.Podmiot1? sprzed = doc.Podmiot1;

            // The calls below go in paper order: company logo, seller header, tickets, taxi, sale
            // positions, VAT summary, totals, currency conversions, payments, fiscal footer,
            // signature prefix and fiscal mark. Moving a block moves it on the printed receipt.
            PdfFlow c = ReceiptFlow();
            // Every font on this receipt comes from M, at 9 pt for body lines and 10 pt for
            // section headers. Smaller M(8) and M(7) are built inline for sub-lines.
            XFont font = M(9, bold: false);
            XFont boldFont = M(9, bold: true);
            XFont headerFont = M(10, bold: true);

            // Personalizacja: logo firmy na górze paragonu.
            if (companyLogo != null && companyLogo.Length > 0)
                c.Image(companyLogo, Math.Min(230d, ReceiptContent), 80, 0, 6, null, "logo personalizacji");

            if (sprzed != null)
            {
                /* 1. Nazwa sprzedawcy */
                c.Text(sprzed.NazwaPod ?? "", headerFont, FlowAlign.Center, 0, null, false, 0, false, null);

                /* 2. Adres — wg AdresPod */
                if (sprzed.AdresPod != null)
                {
                    // The address takes one of two layouts. With a street, it prints the street
                    // line and then postal code with town (Miejsc). Without a street, it prints
                    // postal code with post office (Poczta) and then town with house and flat
                    // number.
                    var adres = sprzed.AdresPod;
                    if (!string.IsNullOrWhiteSpace(adres.Ulica))
                    {
                        string line = adres.Ulica;
                        // For example, NrDomu 5 and NrLok 2 append " 5/2" to the street. NrLok
                        // without NrDomu appends only "/2".
                        if (!string.IsNullOrWhiteSpace(adres.NrDomu)) line += " " + adres.NrDomu;
                        if (!string.IsNullOrWhiteSpace(adres.NrLok)) line += "/" + adres.NrLok;
                        c.Text(line, headerFont, FlowAlign.Center, 0, null, false, 0, false, null);

                        // KodPoczt + Miejsc
                        if (!string.IsNullOrWhiteSpace(adres.KodPoczt) || !string.IsNullOrWhiteSpace(adres.Miejsc))
                        {
                            string cm = "";
                            // The Trim at the print call removes the trailing space left when
                            // KodPoczt is present but Miejsc is empty.
                            if (!string.IsNullOrWhiteSpace(adres.KodPoczt)) cm += adres.KodPoczt + " ";
                            if (!string.IsNullOrWhiteSpace(adres.Miejsc)) cm += adres.Miejsc;
                            c.Text(cm.Trim(), headerFont, FlowAlign.Center, 0, null, false, 0, false, null);
                        }
                    }
                    else
                    {
                        if (!string.IsNullOrWhiteSpace(adres.KodPoczt) || !string.IsNullOrWhiteSpace(adres.Poczta))
                        {
                            string cp = "";
                            if (!string.IsNullOrWhiteSpace(adres.KodPoczt)) cp += adres.KodPoczt + " ";
                            if (!string.IsNullOrWhiteSpace(adres.Poczta)) cp += adres.Poczta;
                            c.Text(cp.Trim(), headerFont, FlowAlign.Center, 0, null, false, 0, false, null);
                        }

                        // When Miejsc is empty, the text starts with a space, which the Trim
                        // removes. When all three parts are empty, no line is printed.
                        string zul = "";
                        if (!string.IsNullOrWhiteSpace(adres.Miejsc)) zul += adres.Miejsc;
                        if (!string.IsNullOrWhiteSpace(adres.NrDomu)) zul += " " + adres.NrDomu;
                        if (!string.IsNullOrWhiteSpace(adres.NrLok)) zul += "/" + adres.NrLok;
                        if (!string.IsNullOrWhiteSpace(zul))
                            c.Text(zul.Trim(), headerFont, FlowAlign.Center, 0, null, false, 0, false, null);
                    }
                }

                // Gap between the centred name and address block and the left-aligned identifier
                // lines.
                c.Space(5);

                /* 3. BDO (opcjonalnie) */
                if (!string.IsNullOrWhiteSpace(bdo))
                    c.Text($"BDO: {bdo}", font, FlowAlign.Left, 3, null, false, 0, false, null);

                /* 4. NIP */
                c.Text($"NIP: {sprzed.NIP}", font, FlowAlign.Left, 3, null, false, 0, false, null);

                /* 5. Nr ewid (opcjonalnie) */
                if (!string.IsNullOrWhiteSpace(sprzed.NrEwid))
                    c.Text($"Nr ewid: {sprzed.NrEwid}", font, FlowAlign.Left, 0, null, false, 0, false, null);

                /* 6. Nr dok */
                c.Text($"Nr dok: {paragon.NrDok}", font, FlowAlign.Left, 0, null, false, 0, false, null);

                /* 7. Data */
                c.Text($"Data: {paragon.ZakSprzed.ToLocalTime():yyyy-MM-dd HH:mm:ss}", font, FlowAlign.Left, 0, null, false, 0, false, null);
            }

            /* Bilety */
            if (paragon.Bilet != null && paragon.Bilet.Any())
            {
                // The section appears only when at least one ticket exists. Each ticket gets a
                // type line, and only its non-empty fields get indented 8 pt sub-lines.
                c.Text("BILETY", headerFont, FlowAlign.Left, 5, null, false, 0, false, null);
                foreach (var bilet in paragon.Bilet)
                {
                    c.Text($"Typ: {bilet.Typ}, Rodzaj: {bilet.Rodzaj}", font, FlowAlign.Left, 3, null, false, 0, false, null);
                    if (!string.IsNullOrWhiteSpace(bilet.ImieINazw))
                        c.Text($"  {bilet.ImieINazw}", M(8), FlowAlign.Left, 0, null, false, 0, false, null);
                    if (!string.IsNullOrWhiteSpace(bilet.Ulga))
                        c.Text($"  Ulga: {bilet.Ulga}", M(8), FlowAlign.Left, 0, null, false, 0, false, null);
                    if (!string.IsNullOrWhiteSpace(bilet.NrKursu))
                        c.Text($"  Nr kursu: {bilet.NrKursu}", M(8), FlowAlign.Left, 0, null, false, 0, false, null);
                    if (!string.IsNullOrWhiteSpace(bilet.Zakres))
                        c.Text($"  Zakres: {bilet.Zakres}", M(8), FlowAlign.Left, 0, null, false, 0, false, null);
                }
            }

            /* Taxi */
            if (paragon.Taxi != null)
            {
                c.Text("TAXI", headerFont, FlowAlign.Left, 5, null, false, 0, false, null);
                // Side number and registration are printed even when empty. Ride details follow
                // only when Kurs is present.
                c.Text($"Nr boczny: {paragon.Taxi.NrBoczny}", font, FlowAlign.Left, 0, null, false, 0, false, null);
                c.Text($"Nr rej: {paragon.Taxi.NrRej}", font, FlowAlign.Left, 0, null, false, 0, false, null);
                if (paragon.Taxi.Kurs != null)
                {
                    var kurs = paragon.Taxi.Kurs;
                    c.Text($"Od: {kurs.CzasR.ToLocalTime():yyyy-MM-dd HH:mm:ss}", M(8), FlowAlign.Left, 2, null, false, 0, false, null);
                    c.Text($"Do: {kurs.CzasZ.ToLocalTime():yyyy-MM-dd HH:mm:ss}", M(8), FlowAlign.Left, 0, null, false, 0, false, null);
                    // Droga is printed as stored with a "km" suffix. It is not scaled by 1000 like
                    // the amounts.
                    c.Text($"Droga: {kurs.Droga} km", M(8), FlowAlign.Left, 0, null, false, 0, false, null);
                    if (kurs.CenaUm != null)
                    {
                        // Amounts in the JPK receipt are integers in thousandths of the currency
                        // unit, for example 12340 becomes 12.34. The same scaling is used for
                        // every /1000m below.
                        decimal amount = (decimal)kurs.CenaUm.Wart / 1000m;
                        // The ride price row appears only when CenaUm exists, so a ride without a
                        // price has no "Razem:" line.
                        c.Row(2, L("Razem:", boldFont), R($"{amount:F2}", boldFont));
                    }
                }
            }

            /* Pozycje sprzedaży */
            if (paragon.Pozycja != null)
            {
                /* Storno anuluje wcześniejszą pozycję tego samego towaru (nazwa, cena, ilość, stawka, brutto).
                   Przekreślamy pozycję sprzedaży anulowaną stornem. */
                var cancelledByStorno = FindCancelledByStorno(paragon.Pozycja);
                // Starts at -1 so that the first increment in the loop makes the index of the
                // first position 0. This keeps it in step with the positions of the list passed to
                // FindCancelledByStorno.
                int index = -1;
                foreach (var pozycja in paragon.Pozycja)
                {
                    // Incremented before any branch, so positions holding only Zal or Rabat still
                    // advance the index used by FindCancelledByStorno.
                    index++;
                    /* Towar */
                    if (pozycja.Towar != null)
                    {
                        var towar = pozycja.Towar;
                        // Only the cancelled sale is struck through. The storno line itself keeps
                        // its "STORNO:" prefix and minus sign, and is not struck.
                        bool isStorno = cancelledByStorno.Contains(index);

                        string sign = towar.Oper ? "-" : "";
                        c.Text(
                            towar.Oper ? $"STORNO: {towar.Nazwa}" : towar.Nazwa,
                            boldFont, FlowAlign.Left, 5, null, isStorno, 0, false, null);

                        // Each Opis entry prints all of its Tekst lines in italics, then its
                        // barcode if one is set, all indented two spaces.
                        if (towar.Opis != null)
                        {
                            foreach (var opis1 in towar.Opis)
                            {
                                if (opis1.Tekst != null)
                                    foreach (var m in opis1.Tekst)
                                        c.Text($"  {m}", M(8, italic: true), FlowAlign.Left, 0, null, false, 0, false, null);
                                if (!string.IsNullOrWhiteSpace(opis1.KodKreskowy))
                                    c.Text($"  Kod: {opis1.KodKreskowy}", M(8), FlowAlign.Left, 0, null, false, 0, false, null);
                            }
                        }

                        // Ilosc is printed as given, defaulting to "1", and Jm defaults to "szt".
                        // For example, Ilosc "2", Cena 3490 and Brutto 6980 print "2 szt x 3.49",
                        // then the rate id, then "6.98".
                        string ilosc = towar.Ilosc ?? "1";
                        string jednostka = string.IsNullOrWhiteSpace(towar.Jm) ? "szt" : towar.Jm;
                        decimal cena = (decimal)towar.Cena / 1000m;
                        decimal brutto = (decimal)towar.Brutto / 1000m;
                        // Quantity and the amount columns take weight 2 and the rate id takes 1.
                        // When the sale is cancelled, all three cells are struck through, as the
                        // name line is.
                        c.Row(0,
                            L($"{ilosc} {jednostka} x {cena:F2}", font, 2, strike: isStorno),
                            R(towar.IdStPTU ?? "", font, strike: isStorno),
                            R($"{sign}{brutto:F2}", boldFont, 2, strike: isStorno));
                        // A discount attached to the goods is printed under its line with a 2 pt
                        // gap. Its value is printed with the sign it has, and no minus is added.
                        if (towar.Rabat != null)
                        {
                            decimal rabatAmount = (decimal)towar.Rabat.Wart / 1000m;
                            // When Discount returns no label, the row still prints with an empty
                            // left cell.
                            c.Row(2, L(JpkReceiptLabels.Discount(towar.Rabat) ?? "", font), R($"{rabatAmount:F2}", font));
                        }
                    }

                    /* Zaliczka */
                    if (pozycja.Zal != null)
                    {
                        var zal = pozycja.Zal;
                        // An advance marked Oper always prints as negative, whatever sign Wart
                        // has. For example, Oper with Wart 5000 or -5000 both give -5.00.
                        decimal balance = zal.Oper ? -Math.Abs((decimal)zal.Wart) : (decimal)zal.Wart;
                        decimal amount = balance / 1000m;
                        // The label comes from JpkReceiptLabels.Advance. The row under it shows
                        // the rate id and the signed amount worked out above.
                        c.Text(JpkReceiptLabels.Advance(zal), boldFont, FlowAlign.Left, 3, null, false, 0, false, null);
                        c.Row(0, L(zal.IdStPTU ?? "", font), R($"{amount:F2}", font));
                    }

                    /* Rabat pozycyjny */
                    if (pozycja.Rabat != null)
                    {
                        // A discount standing as its own position uses a 3 pt gap, against 2 pt
                        // for a discount attached to goods. Apart from that it prints the same
                        // way.
                        var r = pozycja.Rabat;
                        decimal a = (decimal)r.Wart / 1000m;
                        c.Row(3, L(JpkReceiptLabels.Discount(r) ?? "", font), R($"{a:F2}", font));
                    }
                }
            }

            /* Podsumowanie VAT */
            decimal totalVat = 0;
            // The whole VAT block, including the sum into totalVat, runs only when StPTU has
            // entries. Without StPTU, SUMA PTU is never printed, even if Podsum carries VAT
            // amounts.
            if (paragon.StPTU != null && paragon.StPTU.Any())
            {
                c.Space(5);
                c.Text("PODSUMOWANIE VAT", boldFont, FlowAlign.Left, 3, null, false, 0, false, null);

                var podsum = paragon.Podsum;
                // Without Podsum or SumaNetto, only the header line of this section is printed.
                if (podsum?.SumaNetto != null)
                {
                    foreach (var sumaNetto in podsum.SumaNetto)
                    {
                        decimal gross = (decimal)sumaNetto.Brutto / 1000m;
                        decimal vat = (decimal)sumaNetto.Vat / 1000m;
                        // Rates with zero or negative gross are left out of both the listing and
                        // totalVat, so SUMA PTU below only covers rates that had sales.
                        if (gross <= 0m) continue;
                        totalVat += vat;

                        // Takes the first StPTU entry whose Id equals the rate id of the summary
                        // line. Duplicate Ids after the first are ignored.
                        var stawka = paragon.StPTU.FirstOrDefault(s => s.Id == sumaNetto.IdStPTU);
                        // When no StPTU entry has a matching Id, the "?" stays and is printed as
                        // the rate. A parsed rate is stored in thousandths, so 23000 prints as
                        // "23.00%".
                        string rate = stawka?.Wart?.ToString() ?? "?";
                        // An integer string parses the same way under any culture. The "?"
                        // fallback fails to parse and is printed unchanged.
                        if (decimal.TryParse(rate, out var rateDecimal))
                        {
                            var rateValue = rateDecimal / 1000m;
                            rate = $"{rateValue:F2}%";
                        }

                        // Each rate takes two rows: id, rate and gross on the first, then VAT
                        // alone, right-aligned, on the second.
                        c.Row(0, L($"{sumaNetto.IdStPTU} {rate}", font), R($"Brutto: {gross:F2}", font));
                        c.Row(0, R($"VAT: {vat:F2}", font));
                    }
                }
            }

            /* Suma */
            if (paragon.Podsum != null)
            {
                // Expects SumaBrutto in thousandths, like the item amounts.
                decimal sum = (decimal)paragon.Podsum.SumaBrutto / 1000m;
                // The currency defaults to PLN. The same value labels the discount, total, PTU,
                // packaging and amount-to-pay lines.
                string waluta = paragon.Podsum.Waluta ?? "PLN";

                // SumaOpust is printed with its stored sign, and a zero value hides the line.
                if (paragon.Podsum.SumaOpust != 0)
                    c.Row(0, L("Razem rabaty:", font), R($"{(decimal)paragon.Podsum.SumaOpust / 1000m:F2} {waluta}", font));

                // The total line is the largest text on the receipt at 12 pt bold, with the PTU
                // total at the same size under it.
                var totalFont = M(12, bold: true);
                c.Space(5);
                c.Row(3, L("SUMA:", totalFont), R($"{sum:F2} {waluta}", totalFont));
                // Printed only when at least one included rate had positive VAT.
                if (totalVat > 0)
                    c.Row(0, L("SUMA PTU:", totalFont), R($"{totalVat:F2} {waluta}", totalFont));

                /* Opakowania zwrotne */
                if (paragon.Opak != null)
                {
                    // This sits inside the Podsum check, so a payload without Podsum prints
                    // neither packaging nor the amount to pay, even when Opak or Total are
                    // present.
                    decimal totalOpak = (decimal)paragon.Opak.Wart / 1000m;
                    c.Row(2, L("Opakowania:", font), R($"{totalOpak:F2} {waluta}", font));
                    if (paragon.Opak.DaneOpak != null)
                    {
                        foreach (var opak in paragon.Opak.DaneOpak)
                        {
                            // Each container line shows its name, its Ilosc as stored and its
                            // price scaled to currency units.
                            c.Text($"  {opak.Nazwa}: {opak.Ilosc} x {(decimal)opak.Cena / 1000m:F2}",
                                M(8), FlowAlign.Left, 0, null, false, 0, false, null);
                        }
                    }
                }

                /* Do zapłaty */
                if (paragon.Total != null)
                {
                    // ZaplZwrot is scaled by 1000 like the other amounts and shown at 11 pt,
                    // between the body text and the total line.
                    decimal payable = (decimal)paragon.Total.ZaplZwrot / 1000m;
                    var payableFont = M(11, bold: true);
                    c.Row(2, L("DO ZAPŁATY:", payableFont), R($"{payable:F2} {waluta}", payableFont));
                }
            }

            /* Przeliczenia walutowe */
            if (paragon.Przelicz != null && paragon.Przelicz.Any())
            {
                c.Text("PRZELICZENIA", boldFont, FlowAlign.Left, 3, null, false, 0, false, null);
                foreach (var przelicz in paragon.Przelicz)
                {
                    // Wart is scaled by 1000, but Kurs is printed as stored with four decimals.
                    decimal amount = (decimal)przelicz.Wart / 1000m;
                    c.Text($"{przelicz.Waluta}: {amount:F2} (kurs: {przelicz.Kurs:F4})",
                        M(8), FlowAlign.Left, 0, null, false, 0, false, null);
                }
            }

            /* Płatności */
            if (paragon.Platnosc != null)
            {
                XFont paymentFont = M(10);
                foreach (var platnosc in paragon.Platnosc)
                {
                    decimal amount = (decimal)platnosc.Wart / 1000m;
                    // The label starts from the Forma code. A non-empty Nazwa replaces it, and the
                    // Reszta flag then picks between the change and the payment prefix.
                    string formaText = JpkReceiptLabels.Payment(platnosc.Forma);
                    if (!string.IsNullOrWhiteSpace(platnosc.Nazwa))
                        formaText = platnosc.Nazwa;
                    string reszta = platnosc.Reszta ? "Reszta" : "Płatność";
                    c.Row(3, L($"{reszta}: {formaText}", paymentFont), R($"{amount:F2}", paymentFont));
                    // The foreign-currency line needs both an integer WartWaluty and a currency
                    // code. For example, WartWaluty 10000 in EUR with KursWal 4.3 prints "10.00
                    // EUR x 4.3000".
                    if (platnosc.WartWaluty is int foreign && !string.IsNullOrWhiteSpace(platnosc.Waluta))
                    {
                        decimal foreignAmount = (decimal)foreign / 1000m;
                        // When no exchange rate is present, 1 is printed so the line still shows
                        // an amount.
                        double rate = platnosc.KursWal ?? 1;
                        c.Text($"  {foreignAmount:F2} {platnosc.Waluta} x {rate:F4}", M(8), FlowAlign.Left, 0, null, false, 0, false, null);
                    }
                }
            }

            /* Stopka paragonu */
            var smallFont = M(8);
            c.Space(5);
            // The fiscal footer is always printed, whether or not the seller block was present.
            // Only receipt number and date are unconditional. The other lines depend on their
            // fields.
            c.Text("PARAGON FISKALNY", headerFont, FlowAlign.Center, 3, null, false, 0, false, null);
            c.Text($"Nr paragonu: {paragon.NrParag}", smallFont, FlowAlign.Left, 0, null, false, 0, false, null);
            if (!string.IsNullOrWhiteSpace(paragon.NrKasy))
                c.Text($"Kasa: {paragon.NrKasy}", smallFont, FlowAlign.Left, 0, null, false, 0, false, null);
            if (!string.IsNullOrWhiteSpace(paragon.Kasjer))
                c.Text($"Kasjer: {paragon.Kasjer}", smallFont, FlowAlign.Left, 0, null, false, 0, false, null);
            // The buyer's NIP uses the bold font, unlike the other footer lines, so it stands out
            // on receipts issued to a tax ID.
            if (!string.IsNullOrWhiteSpace(paragon.NIP))
                c.Text($"NIP NABYWCY: {paragon.NIP}", boldFont, FlowAlign.Left, 0, null, false, 0, false, null);
            if (!string.IsNullOrWhiteSpace(orderNumber))
                c.Text($"Nr zamówienia: {orderNumber}", smallFont, FlowAlign.Left, 0, null, false, 0, false, null);
            // The sale date appears here again even when the seller block already printed it.
            c.Text($"{paragon.ZakSprzed.ToLocalTime():yyyy-MM-dd HH:mm:ss}", smallFont, FlowAlign.Left, 0, null, false, 0, false, null);
            if (!string.IsNullOrWhiteSpace(paragon.Uwagi))
                c.Text(paragon.Uwagi, M(8, italic: true), FlowAlign.Center, 5, null, false, 0, false, null);

            if (paragon.BlokWolnocl != null)
            {
                c.Text("WOLNOCŁOWY", boldFont, FlowAlign.Left, 3, null, false, 0, false, null);
                // PortDoc is appended as is, so an empty value leaves only the label.
                c.Text("Port docelowy: " + paragon.BlokWolnocl.PortDoc, smallFont, FlowAlign.Left, 0, null, false, 0, false, null);
                if (paragon.BlokWolnocl.PortPrzesiadk != null && paragon.BlokWolnocl.PortPrzesiadk.Any())
                    c.Text("Porty przesiadkowe: " + string.Join(", ", paragon.BlokWolnocl.PortPrzesiadk),
                        smallFont, FlowAlign.Left, 0, null, false, 0, false, null);
            }

            /* Podpis */
            string signaturePrefix = PDFTools.GetSignaturePrefix(jwsPayloadJson, 40);
            // The prefix is taken from the raw JWS input passed to this method, not from the
            // decoded payload, and is centred at 7 pt.
            c.Text(signaturePrefix, M(7), FlowAlign.Center, 5, null, false, 0, false, null);

            // The fiscal mark with the printer's unique number is drawn only when the seller block
            // has one.
            if (doc.Podmiot1 != null && !string.IsNullOrWhiteSpace(doc.Podmiot1.NrUnik))
                c.IconText(PDFToolsResources.FiscalLogoBytes, 8, doc.Podmiot1.NrUnik ?? "", smallFont, 5, null);

            // The document title carries the receipt number. The footer is chosen only now, from
            // the two flags the caller passed.
            return Receipt(c, AbFooter(whiteLabel, embeddedEReceiptNote), $"Paragon {paragon.NrParag}");
        }

        /// <summary>
        /// Pozycje z Oper=true (storna) anulują najbliższą wcześniejszą, jeszcze nieanulowaną pozycję
        /// sprzedaży tego samego towaru: nazwa, cena, ilość, stawka VAT i kwota brutto — identyczne.
        /// </summary>
        internal static HashSet<int> FindCancelledByStorno(IReadOnlyList<ReceiptModel.Pozycja> pozycje)
        {
            // Holds indexes of sale positions only. Storno positions themselves are never added.
            HashSet<int> cancelled = new();

            // Indexes are positions in the full list, including entries with no Towar, so they
            // line up with the index kept by JwsReceipt.
            for (int i = 0; i < pozycje.Count; i++)
            {
                var storno = pozycje[i].Towar;
                if (storno == null || !storno.Oper)
                    continue;

                // Searches backwards from the storno, so the nearest earlier matching sale is
                // cancelled first.
                for (int j = i - 1; j >= 0; j--)
                {
                    var original = pozycje[j].Towar;
                    // Other stornos and sales already cancelled are skipped. For example, sales at
                    // 0 and 1 followed by two matching stornos at 2 and 3 give {1, 0}.
                    if (original == null || original.Oper || cancelled.Contains(j))
                        continue;
                    // All five fields must be equal. Ilosc is compared as a string, so "1" and
                    // "1.000" count as different quantities and do not match.
                    if (original.Nazwa != storno.Nazwa || original.Cena != storno.Cena || original.Ilosc != storno.Ilosc
                        || original.IdStPTU != storno.IdStPTU || original.Brutto != storno.Brutto)
                        continue;

                    // Stop at the first match, so one storno cancels exactly one sale line.
                    cancelled.Add(j);
                    // A storno with no matching earlier sale leaves the set unchanged, so it
                    // prints unstruck beside its sales.
                    break;
                }
            }
            // The nested search is quadratic in the number of positions.
            return cancelled;
        }

        // ---------------------------------------------------------------
        // e-Paragon fiskalny (POSNET, JSON + HTML)
        // ---------------------------------------------------------------
        public static string PosnetReceipt(string posnetParagonJson)
        {
            // Deserializes with default System.Text.Json options, so property names must match
            // exactly, including case. A JSON null gives the ArgumentException, while malformed
            // JSON throws JsonException from the serializer.
            ReceiptModel.PosnetParagon paragon =
                System.Text.Json.JsonSerializer.Deserialize<ReceiptModel.PosnetParagon>(posnetParagonJson)
                ?? throw new ArgumentException("Nie można zdeserializować paragonu Posnet", nameof(posnetParagonJson));

            // Fonts run from 8 pt for footer details up to 12 pt bold for the total. All of them
            // come from M.
            PdfFlow c = ReceiptFlow();
            XFont smallFont = M(8);
            XFont font = M(9);
            XFont boldFont = M(9, bold: true);
            XFont bodyFont = M(10);
            XFont bodyBoldFont = M(10, bold: true);
            XFont headFont = M(11, bold: true);
            XFont footerFont = M(12, bold: true);

            // Each header element may carry an image, HTML text and document data. They print in
            // that order, and one element may hold several of them.
            if (paragon.Header != null)
            {
                foreach (var header in paragon.Header)
                {
                    // Bad Base64 gives null from TryBase64, and that null is passed to Image as it
                    // is.
                    if (header.Image?.Data != null)
                        c.Image(TryBase64(header.Image.Data), ReceiptContent, double.PositiveInfinity, 5, 5, null, "grafika nagłówka");

                    if (header.HeaderText?.HeaderTextLines != null)
                    {
                        // The cleaned text is split at the newlines left by div boundaries, and
                        // each piece is trimmed and centred in bold.
                        string headerText = CleanHtmlText(header.HeaderText.HeaderTextLines);
                        foreach (var lineText in headerText.Split('\n', StringSplitOptions.RemoveEmptyEntries))
                            c.Text(lineText.Trim(), bodyBoldFont, FlowAlign.Center, 0, null, false, 0, false, null);
                    }

                    if (header.HeaderData != null)
                    {
                        c.Space(5);
                        // Tax ID, document number and date print left-aligned after a 5 pt gap,
                        // once for every header element that has HeaderData.
                        c.Text($"NIP: {header.HeaderData.Tin}", font, FlowAlign.Left, 3, null, false, 0, false, null);
                        c.Text($"Nr dok: {header.HeaderData.DocNumber}", font, FlowAlign.Left, 0, null, false, 0, false, null);
                        c.Text($"Data: {header.HeaderData.Date.ToLocalTime():yyyy-MM-dd HH:mm:ss}",
                            font, FlowAlign.Left, 0, null, false, 0, false, null);
                    }
                }
            }

            if (paragon.Body != null)
            {
                // The PTU total is taken from a VatSummary element and is carried across Body
                // elements. It is printed only if a VatSummary came before the SumInCurrency
                // element.
                decimal? totalTax = null;
                // Every Body element is checked for each part in the fixed order below. An element
                // carrying several parts prints them in this order, whatever order the source
                // lists them in.
                foreach (var body in paragon.Body)
                {
                    if (body.SellLine != null)
                    {
                        c.Text(body.SellLine.Name, boldFont, FlowAlign.Left, 5, null, false, 0, false, null);
                        if (!string.IsNullOrWhiteSpace(body.SellLine.Desc))
                            c.Text("  Opis: " + body.SellLine.Desc, M(8, italic: true), FlowAlign.Left, 0, null, false, 0, false, null);

                        string unit = string.IsNullOrWhiteSpace(body.SellLine.Unit) ? "szt" : body.SellLine.Unit;
                        // Quantity is printed as stored, while Price and Total are scaled by 1000.
                        // For example, Price 3490 and Total 6980 give "x 3.49" and "6.98".
                        c.Row(0,
                            L($"{body.SellLine.Quantity} {unit} x {(decimal)body.SellLine.Price / 1000m:F2}", font, 2),
                            R(body.SellLine.VatId ?? "", font),
                            R($"{(decimal)body.SellLine.Total / 1000m:F2}", boldFont, 2));
                    }

                    if (body.DiscountBill != null)
                    {
                        // The minus is always prefixed to Value. A percentage discount adds its
                        // rate scaled by 1000, so Percent 10000 shows "10.00%".
                        decimal amount = (decimal)body.DiscountBill.Value / 1000m;
                        string name = body.DiscountBill.Name ?? "Rabat";
                        string label = !body.DiscountBill.IsPercent
                            ? $"{name}"
                            : $"{name} {(decimal)body.DiscountBill.Percent / 1000m:F2}%";
                        c.Row(3, L(label, font), R($"-{amount:F2}", boldFont));
                    }

                    if (body.DiscountSummary != null)
                    {
                        // The total of the discounts gets the same forced minus sign as a single
                        // bill discount.
                        c.Row(3, L("Razem rabaty:", boldFont), R($"-{(decimal)body.DiscountSummary.Discounts / 1000m:F2}", boldFont));
                    }

                    if (body.VatSummary != null)
                    {
                        c.Space(5);
                        c.Text("PODSUMOWANIE VAT", boldFont, FlowAlign.Left, 3, null, false, 0, false, null);
                        if (body.VatSummary.VatRatesSummary != null)
                        {
                            // Sums the VatAmount values in thousandths before scaling, so the
                            // total matches the sum of the per-rate lines.
                            totalTax = (decimal)body.VatSummary.VatRatesSummary.Sum(v => v.VatAmount) / 1000m;
                            // Each rate prints id, rate and gross on one row and VAT alone on the
                            // next, the same layout as the JPK receipt.
                            foreach (var vat in body.VatSummary.VatRatesSummary)
                            {
                                c.Row(0,
                                    L($"{vat.VatId} {(decimal)vat.VatRate / 1000m:F2}%", font),
                                    R($"Brutto: {(decimal)vat.VatSale / 1000m:F2}", font));
                                c.Row(0, R($"VAT: {(decimal)vat.VatAmount / 1000m:F2}", font));
                            }
                        }
                    }

                    if (body.SumInCurrency != null)
                    {
                        // The currency is taken from this element rather than defaulted, so a
                        // missing Currency leaves the amount without a unit.
                        decimal total = (decimal)body.SumInCurrency.FiscalTotal / 1000m;
                        string currency = body.SumInCurrency.Currency;
                        c.Space(5);
                        c.Row(3, L("SUMA:", footerFont), R($"{total:F2} {currency}", footerFont));
                        // Uses the total from the most recent VatSummary seen so far. A later
                        // VatSummary would replace it only for later SumInCurrency elements.
                        if (totalTax.HasValue)
                            c.Row(0, L("SUMA PTU:", footerFont), R($"{totalTax.Value:F2} {currency}", footerFont));
                        // A separate amount to pay is printed only when returnable packs change
                        // the total.
                        if (body.SumInCurrency.TotalWithPacks != body.SumInCurrency.FiscalTotal)
                        {
                            c.Row(0, L("Do zapłaty:", bodyFont), R($"{(decimal)body.SumInCurrency.TotalWithPacks / 1000m:F2} {currency}", bodyBoldFont));
                        }
                    }

                    if (body.Section != null)
                    {
                        // Section types 0, 2 and 3 only add spacing; 100 and 101 print an amount;
                        // any other type prints nothing.
                        switch (body.Section.Type)
                        {
                            case 0:
                            case 2:
                            case 3:
                                c.Space(6);
                                break;
                            // Amount is a nullable value, so both amount cases skip their line
                            // when it is missing. The currency comes from the section itself.
                            case 100:
                                if (body.Section.Amount != null)
                                    c.Row(3, L("Opakowania zwrotne:", font), R($"{(decimal)body.Section.Amount.Value / 1000m:F2} {body.Section.Currency}", font));
                                break;
                            case 101:
                                if (body.Section.Amount != null)
                                    c.Row(3, L("DO ZAPŁATY:", headFont), R($"{(decimal)body.Section.Amount.Value / 1000m:F2} {body.Section.Currency}", headFont));
                                break;
                        }
                    }

                    if (body.Pack != null)
                    {
                        // The sign is text only: IsNegative adds a minus before the scaled Total.
                        // Price is shown per unit next to the quantity.
                        string sign = body.Pack.IsNegative ? "-" : "";
                        c.Text(body.Pack.Name, font, FlowAlign.Left, 3, null, false, 0, false, null);
                        c.Row(0, L($"{body.Pack.Quantity} x {(decimal)body.Pack.Price / 1000m:F2}", font), R($"{sign}{(decimal)body.Pack.Total / 1000m:F2}", font));
                    }

                    if (body.CurrencyPayment != null)
                    {
                        var wal = body.CurrencyPayment;
                        c.Text($"Płatność: {wal.Name ?? wal.Code}", bodyFont, FlowAlign.Left, 3, null, false, 0, false, null);
                        // The exchange rate is scaled by 100000, not 1000. For example, Rate
                        // 430000 prints "x 4.3000", while CurrencyAmount and Amount use the usual
                        // 1000.
                        c.Row(0,
                            L($"{(decimal)wal.CurrencyAmount / 1000m:F2} {wal.Code} x {(decimal)wal.Rate / 100000m:F4}", font),
                            R($"{(decimal)wal.Amount / 1000m:F2} {wal.Currency}", bodyFont));
                    }

                    if (body.Payment != null)
                    {
                        // Types "0" and "1" both print as cash. An unknown code falls back to a
                        // generic label, and a non-empty Name always overrides the code.
                        string paymentType = body.Payment.Type switch
                        {
                            "0" => "GOTÓWKA",
                            "1" => "GOTÓWKA",
                            "2" => "KARTA",
                            "3" => "CZEK",
                            "4" => "BON",
                            "5" => "KREDYT",
                            "6" => "INNA",
                            "7" => "VOUCHER",
                            "8" => "PRZELEW",
                            _ => "PŁATNOŚĆ"
                        };
                        // A non-empty Name replaces the label picked from the type code.
                        if (!string.IsNullOrWhiteSpace(body.Payment.Name)) paymentType = body.Payment.Name;
                        c.Row(3, L("Płatność: " + paymentType, bodyFont), R($"{(decimal)body.Payment.Amount / 1000m:F2} {body.Payment.Currency}", bodyFont));
                    }

                    if (body.Rest != null)
                    {
                        // Change uses a shorter mapping. Only cash and card codes are named, and
                        // any other code prints as "RESZTA".
                        string restType = body.Rest.Type switch
                        {
                            "0" => "GOTÓWKA",
                            "1" => "GOTÓWKA",
                            "2" => "KARTA",
                            _ => "RESZTA"
                        };
                        c.Row(0, L("Reszta (" + restType + "):", bodyFont), R($"{(decimal)body.Rest.Amount / 1000m:F2} {body.Rest.Currency}", bodyFont));
                    }

                    if (body.FiscalFooter != null)
                    {
                        var fiscalFooter = body.FiscalFooter;
                        c.Space(5);
                        c.Text("PARAGON FISKALNY", bodyBoldFont, FlowAlign.Center, 3, null, false, 0, false, null);
                        // BillNumber and the date are always printed. The cash register, cashier
                        // and buyer lines depend on their values.
                        c.Text($"Nr paragonu: {fiscalFooter.BillNumber}", smallFont, FlowAlign.Left, 0, null, false, 0, false, null);
                        // "0" marks an absent cash register or cashier number, so those lines are
                        // omitted.
                        if (fiscalFooter.CashNumber != "0")
                            c.Text($"Kasa: {fiscalFooter.CashNumber}", smallFont, FlowAlign.Left, 0, null, false, 0, false, null);
                        if (fiscalFooter.Cashier != "0")
                            c.Text($"Kasjer: {fiscalFooter.Cashier}", smallFont, FlowAlign.Left, 0, null, false, 0, false, null);
                        // The buyer line appears only with a non-blank Tin, and uses the payload's
                        // own Prompt when given.
                        if (fiscalFooter.CustomerTin != null && !string.IsNullOrWhiteSpace(fiscalFooter.CustomerTin.Tin))
                            c.Text($"{fiscalFooter.CustomerTin.Prompt ?? "NIP NABYWCY:"} {fiscalFooter.CustomerTin.Tin}",
                                smallFont, FlowAlign.Left, 0, null, false, 0, false, null);
                        c.Text($"{fiscalFooter.Date.ToLocalTime():yyyy-MM-dd HH:mm:ss}", smallFont, FlowAlign.Left, 0, null, false, 0, false, null);
                        // Unlike the JPK receipt, which passes null, the last IconText argument
                        // here is 12.
                        c.IconText(PDFToolsResources.FiscalLogoBytes, 8, fiscalFooter.UniqueNumber ?? "", smallFont, 5, 12);
                    }

                    if (body.AddLine != null && !string.IsNullOrWhiteSpace(body.AddLine.Data))
                    {
                        // HTML in the extra line is reduced to text, so a multi-div line keeps its
                        // internal newlines in one left-aligned block.
                        string cleaned = CleanHtmlText(body.AddLine.Data);
                        c.Text(cleaned.Trim(), smallFont, FlowAlign.Left, 2, null, false, 0, false, null);
                    }

                    if (body.InfoLine?.Data != null)
                    {
                        // Info lines are centred in bold, unlike the small left-aligned extra
                        // lines.
                        string cleaned = CleanHtmlText(body.InfoLine.Data);
                        c.Text(cleaned.Trim(), bodyBoldFont, FlowAlign.Center, 5, null, false, 0, false, null);
                    }

                    if (body.Barcode?.Data != null)
                    {
                        string barcode;
                        // Barcode data is normally Base64 of the text. Input that is not valid
                        // Base64 is printed as given instead of failing the whole receipt.
                        try
                        {
                            // Decoded bytes are read as UTF-8 text and printed centred as plain
                            // text. No barcode graphic is drawn.
                            byte[] barcodeBytes = Convert.FromBase64String(body.Barcode.Data);
                            barcode = System.Text.Encoding.UTF8.GetString(barcodeBytes);
                        }
                        catch
                        {
                            barcode = body.Barcode.Data;
                        }
                        c.Text(barcode, smallFont, FlowAlign.Center, 5, null, false, 0, false, null);
                    }

                    if (body.SysNumber?.Data != null)
                    {
                        // The system number is printed with a "System: " prefix at 7 pt, centred.
                        c.Text("System: " + body.SysNumber.Data, M(7), FlowAlign.Center, 0, null, false, 0, false, null);
                    }

                    if (body.Image?.Data != null)
                    {
                        // Body images are fitted to the content width in the same way as header
                        // images, and bad Base64 again gives null.
                        c.Image(TryBase64(body.Image.Data), ReceiptContent, double.PositiveInfinity, 5, 5, null, "grafika paragonu");
                    }
                }

                // The signature check is inside the Body branch, so a receipt without Body prints
                // no signature even when Sign is set.
                if (!string.IsNullOrWhiteSpace(paragon.Sign))
                {
                    // Only the first 40 characters of the signature are printed. Shorter values
                    // are printed whole.
                    c.Text(paragon.Sign.Substring(0, Math.Min(40, paragon.Sign.Length)),
                        M(7), FlowAlign.Center, 5, null, false, 0, false, null);
                }
            }

            // The footer is always added here. There is no white-label switch, unlike the receipts
            // that use AbFooter.
            PdfFlow footer = new PdfFlow(ReceiptContent, 0);
            footer.Text("Stworzono przy użyciu welviro.pl", M(14, bold: false), FlowAlign.Center,
                0, GreyMedium, false, 0, false, null);

            // The title is the fixed "Paragon", while the JPK receipt adds its receipt number.
            return Receipt(c, footer, "Paragon");
        }

        /// <summary>
        /// Returns null on malformed Base64, so a bad image does not abort rendering.
        /// </summary>
        private static byte[] TryBase64(string data)
        {
            try
            {
                // Convert.FromBase64String throws FormatException on bad input. The catch below
                // takes every exception and maps it to null.
                return Convert.FromBase64String(data);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Divs are turned into newlines before the remaining tags are stripped, so multi-line
        /// headers keep their line breaks for the Split('\n') in the caller.
        /// </summary>
        private static string CleanHtmlText(string html)
        {
            // Null and empty input both give an empty string, so callers can split or trim the
            // result without a null check.
            if (string.IsNullOrEmpty(html)) return string.Empty;
            // For example, "<div>A</div><div>B</div>" becomes "\nA\nB" after this and the next
            // step, and the final Trim gives "A\nB".
            string text = System.Text.RegularExpressions.Regex.Replace(html, "<div[^>]*>", "\n");
            text = System.Text.RegularExpressions.Regex.Replace(text, "</div>", "");
            // Any other tag is dropped without a newline, so a <br> joins the text on either side
            // of it.
            text = System.Text.RegularExpressions.Regex.Replace(text, "<[^>]+>", "");
            // Only these five entities are decoded. Any other entity is kept as literal text.
            text = text.Replace("&nbsp;", " ").Replace("&amp;", "&").Replace("&lt;", "<")
                       .Replace("&gt;", ">").Replace("&quot;", "\"");
            return text.Trim();
        }

        /// <summary>Przykładowy e-paragon z wybraną personalizacją (podgląd).</summary>
        public static string PersonalizationSample(byte[] companyLogo, bool whiteLabel)
        {
            // Random order number and milk quantity make each preview differ. For example, with 2
            // milk the total is 49.99 + 6.98 + 12.40 = 69.37.
            var random = new Random();
            // Random.Next excludes the upper bound, so order numbers run from 100 to 9998 and the
            // milk quantity from 1 to 3.
            int orderNumber = random.Next(100, 9999);
            // Each tuple is name, unit price and quantity. Only the milk quantity varies between
            // calls.
            var items = new[]
            {
                ("Kawa ziarnista 1kg", 49.99m, 1),
                ("Mleko 3,2% 1L", 3.49m, random.Next(1, 4)),
                ("Czekolada gorzka 100g", 6.20m, 2)
            };
            // Decimal arithmetic keeps the total exact to the cent, matching the per-line products
            // printed below.
            decimal total = items.Sum(i => i.Item2 * i.Item3);

            XFont smallFont = M(8);
            XFont boldFont = M(10, bold: true);

            PdfFlow c = ReceiptFlow();
            if (companyLogo != null && companyLogo.Length > 0)
                c.Image(companyLogo, Math.Min(230d, ReceiptContent), 80, 0, 6, null, "logo personalizacji");

            c.Text("PRZYKLADOWA FIRMA Sp. z o.o.", boldFont, FlowAlign.Center, 0, null, false, 0, false, null);
            c.Text("ul. Testowa 1, 00-000 Miasto", smallFont, FlowAlign.Center, 0, null, false, 0, false, null);
            c.Text("NIP 000-000-00-00", smallFont, FlowAlign.Center, 0, null, false, 0, false, null);
            c.Text("PARAGON FISKALNY", boldFont, FlowAlign.Center, 4, null, false, 0, false, null);
            c.Text($"Nr zamowienia: {orderNumber}", smallFont, FlowAlign.Left, 0, null, false, 0, false, null);
            // Forty dashes at 8 pt form the separator lines above and below the items.
            c.Text(new string('-', 40), smallFont, FlowAlign.Left, 2, null, false, 0, false, null);

            foreach (var item in items)
            {
                c.Text(item.Item1, smallFont, FlowAlign.Left, 2, null, false, 0, false, null);
                // The format strings use the current culture, so the decimal separator follows the
                // device settings. Every line carries the same fixed rate letter "A".
                c.Text($"  {item.Item3} x {item.Item2:0.00} = {item.Item2 * item.Item3:0.00} A",
                    smallFont, FlowAlign.Left, 0, null, false, 0, false, null);
            }

            c.Text(new string('-', 40), smallFont, FlowAlign.Left, 0, null, false, 0, false, null);
            c.Text($"SUMA PLN  {total:0.00}", boldFont, FlowAlign.Right, 0, null, false, 0, false, null);
            c.Text("--- podglad personalizacji e-paragonu ---", M(7), FlowAlign.Center, 4, null, false, 0, false, null);

            // The note is always off here, so a white-label preview has no footer at all.
            return Receipt(c, AbFooter(whiteLabel, false), "Podgląd personalizacji e-paragonu");
        }

        // ---------------------------------------------------------------
        // Zwykły tekst
        // ---------------------------------------------------------------
        public static string PlainText(string text)
        {
            // 495 is the 595 pt page width minus the 50 pt left and right margins passed to
            // RenderContinuous.
            PdfFlow c = new PdfFlow(495, 0);
            // Uses F rather than M, at 8 pt centred. Null text prints as an empty line instead of
            // failing.
            c.Text(text ?? "", F(8), FlowAlign.Center, 0, null, false, 0, false, null);

            // The footer flow is as wide as the whole page, while the content flow leaves room for
            // the side margins.
            PdfFlow footer = new PdfFlow(595, 0);
            footer.Text("Stworzono przy użyciu welviro.pl", F(15), FlowAlign.Center,
                0, GreyMedium, false, 0, false, null);

            // Arguments follow the same slots as in Receipt: width 595, then 50 and 10 in the
            // vertical margin slots, 50 for each side, and 50 in the slot where receipts pass 10.
            byte[] bytes = PdfFlow.RenderContinuous(c, footer, 595, 50, 10, 50, 50, 50, "Dokument");
            return Convert.ToBase64String(bytes);
        }

        // ---------------------------------------------------------------
        // Obraz na stronie A4
        // ---------------------------------------------------------------
        public static string ImagePage(string base64Image)
        {
            // Throws FormatException on invalid Base64. An image that loads as null still yields a
            // page carrying only the footer.
            byte[] imageBytes = Convert.FromBase64String(base64Image);

            using PdfDocument pdf = new PdfDocument();
            // Sets the document's Creator field. The page size is then fixed to A4 in points.
            pdf.Info.Creator = "AB eParagon";
            PdfPage page = pdf.AddPage();
            page.Width = XUnit.FromPoint(A4W);
            page.Height = XUnit.FromPoint(A4H);

            using (XGraphics gfx = XGraphics.FromPdfPage(page))
            {
                XFont footerFont = F(15);
                // The footer band is one line of 15 pt text plus 10 pt, reserved at the bottom of
                // the page.
                double footerHeight = footerFont.GetHeight() + 10;
                XImage? image = PdfFlow.TryLoad(imageBytes, "obraz");
                if (image != null)
                {
                    // wpisanie w obszar strony pomniejszony o stopkę — z zachowaniem proporcji
                    double areaWidth = A4W - 2 * 50;
                    // The footer height is reserved below the image area, so the two never
                    // overlap.
                    double areaHeight = A4H - footerHeight - 2 * 50;
                    // Scales by the tighter of the two ratios, so the image keeps its proportions
                    // and is centred in the area. For example, a 1000×500 pt image in a 495.28 pt
                    // wide area gets a factor of about 0.495.
                    double factor = Math.Min(areaWidth / image.PointWidth, areaHeight / image.PointHeight);
                    double width = image.PointWidth * factor;
                    double height = image.PointHeight * factor;
                    // Each offset is the 50 pt margin plus half the unused space. For example, a
                    // 1000×500 image in a 495.28 pt wide area ends up about 495.28×247.64, with
                    // zero horizontal slack.
                    gfx.DrawImage(image, 50 + (areaWidth - width) / 2, 50 + (areaHeight - height) / 2, width, height);
                }

                // The footer rectangle starts footerHeight above the page bottom and is one line
                // high, which leaves 10 pt below the text.
                gfx.DrawString("Stworzono przy użyciu welviro.pl", footerFont,
                    new XSolidBrush(GreyMedium), new XRect(0, A4H - footerHeight, A4W, footerFont.GetHeight()),
                    XStringFormats.TopCenter);
            }

            using MemoryStream stream = new();
            // With closeStream false the memory stream stays open, and ToArray then copies the
            // whole saved file.
            pdf.Save(stream, false);
            return Convert.ToBase64String(stream.ToArray());
        }

        /// <summary>
        /// Plik techniczny e-paragonu: dane zapisane przez drukarkę fiskalną, bez zmian, na stronach A4
        /// z numeracją; bez białej etykiety stopka zawiera też adres strony.
        /// </summary>
        public static byte[] TechnicalText(string content, bool whiteLabel)
        {
            // A4W (595.28 pt) minus 2×36 is 523.28 pt of text width.
            const double width = A4W - 2 * 36; // strona A4 bez marginesów 36 pt

            // The header flow holds a title, a one-line explanation and a rule. Its vertical gap
            // to the body is 8 pt, against 10 pt in Report.
            PdfFlow header = new PdfFlow(width, 0);
            header.Text("Plik techniczny e-paragonu", SB(16), FlowAlign.Left, 0, null, false, 0, false, null);
            header.Text("To dane e-paragonu zapisane przez drukarkę fiskalną online, bez zmian.", F(9), FlowAlign.Left, 4, GreyDarken2, false, 0, false, null);
            header.Rule(8, 0.5, GreyLighten1);

            PdfFlow body = new PdfFlow(width, 0);
            // The printer data is passed as one text block at 7 pt. Unlike the other Text calls,
            // this one sets the eighth argument to true.
            body.Text(content, M(7), FlowAlign.Left, 0, null, false, 0, true, null);

            // The footer is built per page from the page number and total page count, so numbering
            // reads "page / pages".
            return PdfFlow.RenderPaged(header, 8, body,
                (page, pages) =>
                {
                    // Page numbers are always shown. The site line is added only without white
                    // label, at a smaller size than on receipts.
                    PdfFlow f = new PdfFlow(width, 0);
                    f.Text($"{page} / {pages}", F(8), FlowAlign.Center, 0, GreyMedium, false, 0, false, null);
                    if (!whiteLabel)
                        f.Text("Stworzono przy użyciu welviro.pl", F(10), FlowAlign.Center, 0, GreyMedium, false, 0, false, null);
                    return f;
                },
                A4W, A4H, 36, "Plik techniczny e-paragonu");
        }

        // ---------------------------------------------------------------
        // Raport dobowy i zestawienie raportów
        // ---------------------------------------------------------------

        private static PdfFlow ReportHeader(double width, string title, string companyLabel)
        {
            // The company label line is skipped when blank, so the rule then follows the title
            // directly.
            PdfFlow header = new PdfFlow(width, 0);
            header.Text(title, SB(16), FlowAlign.Left, 0, null, false, 0, false, null);
            if (!string.IsNullOrWhiteSpace(companyLabel))
                header.Text(companyLabel, F(9), FlowAlign.Left, 0, GreyDarken2, false, 0, false, null);
            header.Rule(6, 0.5, GreyLighten1);
            return header;
        }

        private static byte[] Report(string title, string companyLabel, PdfFlow body)
        {
            // The same 36 pt margins as TechnicalText, giving 523.28 pt of text width.
            double width = A4W - 2 * 36;
            // Unlike TechnicalText, the report footer carries only the page number, with no site
            // line whether or not white label is set.
            return PdfFlow.RenderPaged(ReportHeader(width, title, companyLabel), 10, body,
                (page, pages) =>
                {
                    PdfFlow f = new PdfFlow(width, 0);
                    f.Text($"{page} / {pages}", F(8), FlowAlign.Center, 0, GreyMedium, false, 0, false, null);
                    return f;
                },
                A4W, A4H, 36, title);
        }

        /// <summary>
        /// Same width as in Report and TechnicalText. Tables built with it must match the page
        /// layout used by Report.
        /// </summary>
        private static double ReportWidth => A4W - 2 * 36;

        /// <summary>Wiersz etykieta–wartość w tabelce raportu.</summary>
        private static void LabelRow(PdfFlow t, string label, string value)
        {
            // The label cell is fixed at 170 pt and grey, and the value cell takes the rest of the
            // row. Each row uses its own 9.5 pt font.
            var font = F(9.5);
            t.TableRow(new[]
            {
                new FlowCell(label, font, 1, FlowAlign.Left, GreyDarken2, false, 170),
                new FlowCell(value, font, 1, FlowAlign.Left, null, false, null),
            }, null, null, 2, 0, false);
        }

        /// <summary>Sekcja „stawki VAT" raportu (nagłówek, wiersze stawek i suma).</summary>
        private static void RatesTable(PdfFlow target, IReadOnlyList<DailyReportRate> rates, decimal gross, decimal vat)
        {
            // Bold 9.5 pt, the same as RatesHeader, so the total row matches the header row.
            var head = SB(9.5);
            // The table is built separately and then appended, so its header row can repeat on
            // each page.
            PdfFlow t = new PdfFlow(target.Width, 0);
            // The fifth column is VAT and the second title is empty because that column holds the
            // rate description.
            RatesHeader(t, "Stawka", "", "Brutto", "Netto", "VAT");
            foreach (var rate in rates)
            {
                // A missing net or VAT value prints as a dash. A VAT value worked out by the
                // program gets a trailing asterisk, which the footnotes of the reports explain.
                RatesRow(t,
                    rate.Id,
                    DailyReportPdf.RateLabel(rate),
                    DailyReportPdf.Money(rate.Gross),
                    rate.Net is decimal net ? DailyReportPdf.Money(net) : "—",
                    rate.Vat is decimal v ? DailyReportPdf.Money(v) + (rate.Computed ? " *" : "") : "—");
            }
            // The first cell's fixed width of 110 covers the 50 and 60 pt Stawka and description
            // columns of the rows above. Net is derived as gross minus VAT.
            t.TableRow(new[]
            {
                new FlowCell("Razem", head, 1, FlowAlign.Left, null, false, 110),
                new FlowCell(DailyReportPdf.Money(gross), head, 1, FlowAlign.Right, null, false, null),
                new FlowCell(DailyReportPdf.Money(gross - vat), head, 1, FlowAlign.Right, null, false, null),
                new FlowCell(DailyReportPdf.Money(vat), head, 1, FlowAlign.Right, null, false, null),
            }, GreyLighten3, null, 4, 4, false);
            // The whole table is appended to the target in one step, after its rows are complete.
            target.Append(t);
        }

        /// <summary>Nagłówek tabeli stawek VAT (powtarzany na kolejnych stronach).</summary>
        internal static void RatesHeader(PdfFlow table, params string[] titles)
        {
            // Reads exactly five titles, so fewer than five throws IndexOutOfRangeException. The
            // two fixed widths must match RatesRow.
            var head = SB(9.5);
            table.TableRow(new[]
            {
                new FlowCell(titles[0], head, 1, FlowAlign.Left, null, false, 50),
                new FlowCell(titles[1], head, 1, FlowAlign.Left, null, false, 60),
                new FlowCell(titles[2], head, 1, FlowAlign.Left, null, false, null),
                new FlowCell(titles[3], head, 1, FlowAlign.Left, null, false, null),
                new FlowCell(titles[4], head, 1, FlowAlign.Left, null, false, null),
            }, GreyLighten3, null, 4, 4, true);
        }

        /// <summary>Wiersz tabeli stawek VAT: stawka, opis, brutto, netto, VAT.</summary>
        internal static void RatesRow(PdfFlow table, params string[] values)
        {
            // Takes five values in column order and right-aligns the three amount columns. Fewer
            // than five values throws IndexOutOfRangeException.
            var font = F(9.5);
            table.TableRow(new[]
            {
                new FlowCell(values[0], font, 1, FlowAlign.Left, null, false, 50),
                new FlowCell(values[1], font, 1, FlowAlign.Left, null, false, 60),
                new FlowCell(values[2], font, 1, FlowAlign.Right, null, false, null),
                new FlowCell(values[3], font, 1, FlowAlign.Right, null, false, null),
                new FlowCell(values[4], font, 1, FlowAlign.Right, null, false, null),
            }, null, GreyLighten2, 3, 4, false);
        }

        /// <summary>Raport dobowy jako PDF.</summary>
        public static byte[] DailyReportSingle(DailyReport r, string companyLabel)
        {
            // Polish culture formats the report dates and counts, so they look the same whatever
            // the device language is.
            var culture = CultureInfo.GetCultureInfo("pl-PL");
            var rates = r.GetRates();
            // Invoice rates are read once here and reused by both the visibility test and the VAT
            // sum below.
            var invoiceRates = r.GetInvoiceRates();

            PdfFlow body = new PdfFlow(ReportWidth, 8);
            var head = SB(11);
            PdfFlow info = new PdfFlow(ReportWidth, 0);
            // The time is labelled as the printer's clock, since ReportAt comes from the report
            // itself and ReadAt is printed separately at the end.
            LabelRow(info, "Data raportu", r.ReportAt.ToString("dd.MM.yyyy HH:mm", culture) + " (zegar drukarki)");
            // When only one end of the sales period is known, the other end formats as empty text
            // beside the dash.
            if (r.SalesFrom is not null || r.SalesTo is not null)
                LabelRow(info, "Okres sprzedaży", $"{r.SalesFrom:dd.MM.yyyy HH:mm} – {r.SalesTo:dd.MM.yyyy HH:mm}");
            LabelRow(info, "Drukarka", DailyReportPdf.ProtocolLabel(r.Protocol) + ", numer unikatowy " + r.PrinterUniqueNumber);
            LabelRow(info, "Skąd raport", DailyReportPdf.SourceLabel(r.Source, r.PaperPrinted));
            body.Append(info);

            body.Text($"Sprzedaż na paragonach ({r.ReceiptCount}) w stawkach VAT", head, FlowAlign.Left, 6, null, false, 0, false, null);
            // The receipt table uses the report's own gross and tax totals rather than sums of the
            // rate rows.
            RatesTable(body, rates, r.GrossTotal, r.TaxTotal);

            // Invoices are shown if there is any invoice count, gross total or non-zero rate, so
            // zero-only reports leave the section out.
            if (r.InvoiceCount > 0 || r.InvoiceGross != 0 || invoiceRates.Any(x => x.Gross != 0))
            {
                body.Text("Faktury", head, FlowAlign.Left, 6, null, false, 0, false, null);
                // Rates without a VAT value count as 0 in the invoice VAT total.
                RatesTable(body, invoiceRates, r.InvoiceGross, invoiceRates.Sum(x => x.Vat ?? 0));
            }

            // The counters table starts with a 6 pt gap. The invoice and non-fiscal counts appear
            // only when positive, while cancelled receipts always show.
            PdfFlow counters = new PdfFlow(ReportWidth, 0);
            counters.Space(6);
            LabelRow(counters, "Liczba paragonów", r.ReceiptCount.ToString(culture));
            LabelRow(counters, "Paragony anulowane", $"{r.CancelledCount} szt., {DailyReportPdf.Money(r.CancelledAmount)} zł");
            if (r.InvoiceCount > 0)
                LabelRow(counters, "Liczba faktur", r.InvoiceCount.ToString(culture));
            if (r.NonFiscalCount > 0)
                LabelRow(counters, "Wydruki niefiskalne", r.NonFiscalCount.ToString(culture));
            LabelRow(counters, "Waluta", r.Currency);
            body.Append(counters);

            // The footnote appears when the report total or any receipt rate was worked out by the
            // program. Invoice rates are not checked here.
            if (r.TaxComputed || rates.Any(x => x.Computed))
                body.Text("VAT w stawkach wyliczony przez program ze sprzedaży brutto i stawek VAT — drukarka podaje " +
                    "tylko kwoty brutto.", F(8, italic: true), FlowAlign.Left, 0, GreyDarken2, false, 0, false, null);

            if (!string.IsNullOrWhiteSpace(r.Signature))
            {
                body.Text("Podpis drukarki", SB(10), FlowAlign.Left, 6, null, false, 0, false, null);
                // The full signature is printed at 6.5 pt, not cut to a prefix as on receipts.
                body.Text(r.Signature, M(6.5), FlowAlign.Left, 0, null, false, 0, false, null);
            }
            // Only the note is printed here. This method does not embed the document itself.
            if (!string.IsNullOrEmpty(r.OriginalDocument))
                body.Text("Dokument elektroniczny raportu (ten, który drukarka wysyła do Ministerstwa) jest dołączony " +
                    "do tego PDF jako plik.", F(8), FlowAlign.Left, 0, GreyDarken2, false, 0, false, null);

            body.Text($"Odczytano z drukarki fiskalnej {r.ReadAt:dd.MM.yyyy HH:mm}.",
                F(8), FlowAlign.Left, 4, GreyDarken1, false, 0, false, null);

            // The report number goes into the title and becomes both the page heading and the
            // document title.
            return Report($"Raport dobowy nr {r.ReportNumber}", companyLabel, body);
        }

        /// <summary>Zestawienie raportów dobowych z wybranego okresu w jednym PDF.</summary>
        public static byte[] DailyReportSummary(string title, IReadOnlyList<DailyReport> reports,
            IReadOnlyList<DailyReportPdf.MonthRateTotal> totals, bool anyComputed, string companyLabel)
        {
            var culture = CultureInfo.GetCultureInfo("pl-PL");
            // The body flow gets 8 as its second argument, the same as DailyReportSingle.
            PdfFlow body = new PdfFlow(ReportWidth, 8);
            var body10 = F(9.5);
            var head10 = SB(9.5);

            // An empty period still produces a one-page report. The early return also guarantees
            // Min and Max below run on a non-empty list.
            if (reports.Count == 0)
            {
                body.Text("W tym okresie program nie ma zapisanych raportów dobowych.",
                    body10, FlowAlign.Left, 0, null, false, 0, false, null);
                return Report(title, companyLabel, body);
            }

            // Fixed widths of 90, 40, 60 and 60 must stay in line with the totals row below, where
            // 130 equals 90 + 40.
            FlowCell[] Cells(XFont font, string no, string nr, string gross, string sr, string sw, string canc, bool right) =>
            [
                new(no, font, 1, FlowAlign.Left, null, false, 90),
                new(nr, font, 1, FlowAlign.Left, null, false, 40),
                new(gross, font, 1, right ? FlowAlign.Right : FlowAlign.Left, null, false, null),
                new(sr, font, 1, right ? FlowAlign.Right : FlowAlign.Left, null, false, null),
                new(sw, font, 1, right ? FlowAlign.Right : FlowAlign.Left, null, false, 60),
                new(canc, font, 1, right ? FlowAlign.Right : FlowAlign.Left, null, false, 60),
            ];

            PdfFlow rows = new PdfFlow(ReportWidth, 0);
            // The header row is left-aligned and the data rows right-aligned, chosen by the last
            // argument of Cells.
            rows.TableRow(Cells(head10, "Data", "Nr", "Sprzedaż brutto", "VAT", "Paragony", "Anulowane", false),
                GreyLighten3, null, 4, 4, true);
            // One row per report in list order. No sorting happens here, so the caller decides the
            // order.
            foreach (var r in reports)
                rows.TableRow(Cells(body10, r.ReportAt.ToString("dd.MM.yyyy HH:mm", culture), r.ReportNumber.ToString(culture),
                    DailyReportPdf.Money(r.GrossTotal),
                    DailyReportPdf.Money(r.TaxTotal) + (r.TaxComputed ? " *" : ""),
                    r.ReceiptCount.ToString(culture), r.CancelledCount.ToString(culture), true),
                    null, GreyLighten2, 3, 4, false);
            // Suma całego okresu
            rows.TableRow(new[]
            {
                new FlowCell("Razem", head10, 1, FlowAlign.Left, null, false, 130),
                new FlowCell(DailyReportPdf.Money(reports.Sum(r => r.GrossTotal)), head10, 1, FlowAlign.Right, null, false, null),
                new FlowCell(DailyReportPdf.Money(reports.Sum(r => r.TaxTotal)), head10, 1, FlowAlign.Right, null, false, null),
                new FlowCell(reports.Sum(r => r.ReceiptCount).ToString(culture), head10, 1, FlowAlign.Right, null, false, 60),
                new FlowCell(reports.Sum(r => r.CancelledCount).ToString(culture), head10, 1, FlowAlign.Right, null, false, 60),
            }, GreyLighten3, null, 4, 4, false);
            body.Append(rows);

            // The period rate table repeats the layout of RatesHeader and RatesRow, but is built
            // inline from the totals passed in, with no total row.
            body.Text("Suma okresu w stawkach VAT (paragony)", SB(11), FlowAlign.Left, 8, null, false, 0, false, null);
            PdfFlow rates = new PdfFlow(ReportWidth, 0);
            rates.TableRow(new[]
            {
                new FlowCell("Stawka", head10, 1, FlowAlign.Left, null, false, 50),
                new FlowCell("", head10, 1, FlowAlign.Left, null, false, 60),
                new FlowCell("Brutto", head10, 1, FlowAlign.Left, null, false, null),
                new FlowCell("Netto", head10, 1, FlowAlign.Left, null, false, null),
                new FlowCell("VAT", head10, 1, FlowAlign.Left, null, false, null),
            }, GreyLighten3, null, 4, 4, true);
            foreach (var total in totals)
                rates.TableRow(new[]
                {
                    new FlowCell(total.Id, body10, 1, FlowAlign.Left, null, false, 50),
                    new FlowCell(total.Rate, body10, 1, FlowAlign.Left, null, false, 60),
                    new FlowCell(DailyReportPdf.Money(total.Gross), body10, 1, FlowAlign.Right, null, false, null),
                    new FlowCell(DailyReportPdf.Money(total.Net), body10, 1, FlowAlign.Right, null, false, null),
                    new FlowCell(DailyReportPdf.Money(total.Vat), body10, 1, FlowAlign.Right, null, false, null),
                }, null, GreyLighten2, 3, 4, false);
            body.Append(rates);
            // The footnote depends only on the caller's flag, not on the reports themselves, even
            // though report rows mark computed VAT with an asterisk on their own.
            if (anyComputed)
                body.Text("* VAT w stawkach wyliczony przez program ze sprzedaży brutto i stawek VAT — drukarka podaje " +
                    "tylko kwoty brutto.", F(8, italic: true), FlowAlign.Left, 0, GreyDarken2, false, 0, false, null);
            // Min and Max look at report numbers, so first and last mean the lowest and highest
            // number, whatever the list order.
            body.Text($"Raportów w zestawieniu: {reports.Count}. Pierwszy nr {reports.Min(r => r.ReportNumber)}, " +
                $"ostatni nr {reports.Max(r => r.ReportNumber)}.", F(8), FlowAlign.Left, 0, GreyDarken1, false, 0, false, null);

            return Report(title, companyLabel, body);
        }

        /// <summary>
        /// Opens the PDF in modify mode and returns a new byte array; the input array is not
        /// changed.
        /// </summary>
        public static byte[] Attach(byte[] pdf, byte[] data, string fileName, string mimeType,
            string description)
        {
            using MemoryStream inMemory = new MemoryStream(pdf, writable: false);
            using PdfDocument doc = PdfSharp.Pdf.IO.PdfReader.Open(inMemory, PdfDocumentOpenMode.Modify);
            using MemoryStream file = new MemoryStream(data, writable: false);

            // The file spec is created here. DescribeAttachment finds it afterwards by name, so
            // the name must match.
            doc.AddEmbeddedFile(fileName, file);
            // If no file spec is matched or a step fails, the file is still saved embedded, just
            // without the extra description and links.
            DescribeAttachment(doc, fileName, mimeType, description, data);

            using MemoryStream outMemory = new MemoryStream();
            // closeStream false keeps the output stream open for the ToArray call that follows.
            doc.Save(outMemory, closeStream: false);
            return outMemory.ToArray();
        }

        /// <summary>
        /// AddEmbeddedFile (PdfSharp) nie ustawia opisu ani typu pliku; tu dopisujemy je wraz
        /// z powiązaniem /AF dokumentu (PDF/A-3).
        /// </summary>
        private static void DescribeAttachment(PdfDocument doc, string fileName, string mimeType, string description, byte[] data)
        {
            // Any exception inside the loop stops it. Changes already made to earlier specs stay,
            // and the document is still saved by Attach.
            try
            {
                // Scans every object, because the spec created by AddEmbeddedFile is not returned
                // to the caller.
                foreach (PdfObject obj in doc.Internals.GetAllObjects())
                {
                    // Every matching spec is described, so several specs with the same name would
                    // all be updated and added to /AF.
                    if (obj is not PdfDictionary filespec || filespec.Elements.GetName("/Type") != "/Filespec")
                        continue;
                    // Matches on /F or /UF, so specs stored with either name form are found.
                    if (filespec.Elements.GetString("/F") != fileName && filespec.Elements.GetString("/UF") != fileName)
                        continue;

                    // /AFRelationship /Source marks the attachment as the source data of the
                    // document.
                    filespec.Elements.SetString("/Desc", description);
                    filespec.Elements.SetName("/AFRelationship", "/Source");

                    if (filespec.Elements.GetDictionary("/EF")?.Elements.GetReference("/F")?.Value is PdfDictionary stream)
                    {
                        // Slashes in a PDF name must be escaped, so "application/json" becomes
                        // "/application#2Fjson".
                        stream.Elements.SetName("/Subtype", "/" + mimeType.Replace("/", "#2F"));
                        // An existing /Params dictionary is reused. Otherwise the local function
                        // below creates one and attaches it to the stream.
                        PdfDictionary parameters = stream.Elements.GetDictionary("/Params") ?? CreateAndSetParameters();

                        // The checksum is the MD5 of the raw data, stored as a byte string with
                        // one char per byte.
                        byte[] hash = MD5.HashData(data);
                        // MD5 yields 16 bytes, so /CheckSum is a 16-byte raw string.
                        parameters.Elements["/CheckSum"] = new PdfString(
                            new string(hash.Select(b => (char)b).ToArray()), PdfStringEncoding.RawEncoding);
                        // An existing /Size is kept as it is.
                        if (!parameters.Elements.ContainsKey("/Size"))
                            parameters.Elements.SetInteger("/Size", data.Length);

                        // A local function, so it can reach the captured stream dictionary and the
                        // document. It runs only when /Params is missing.
                        PdfDictionary CreateAndSetParameters()
                        {
                            PdfDictionary created = new PdfDictionary(doc);
                            stream.Elements["/Params"] = created;
                            return created;
                        }
                    }

                    // /AF must point to an indirect object, so a direct spec is registered first.
                    if (filespec.Reference == null)
                        doc.Internals.AddObject(filespec);

                    // The /AF array on the catalogue is created on first use, and later
                    // attachments append to it.
                    PdfDictionary catalog = doc.Internals.Catalog;
                    PdfArray? associated = catalog.Elements.GetArray("/AF");
                    if (associated == null)
                    {
                        associated = new PdfArray(doc);
                        catalog.Elements["/AF"] = associated;
                    }
                    // The spec is added by reference, which is why it was registered as an
                    // indirect object just above.
                    associated.Elements.Add(filespec.Reference);
                    // Asks viewers to open with the attachments panel shown.
                    catalog.Elements.SetName("/PageMode", "/UseAttachments");
                }
            }
            catch (Exception ex)
            {
                // Opis jest dodatkiem; bez niego załącznik i tak zostaje w pliku.
                Log.ForContext(typeof(FallbackPdf)).Debug(ex, "PDF (silnik zastępczy): bez opisu załącznika {FileName}", fileName);
            }
        }
    }
}
