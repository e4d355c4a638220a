/*
 * Renders PDFs with QuestPDF and returns each one as a Base64 string. The inputs are an image,
 * plain text, two kinds of receipt data and a generated sample receipt. Each PDF-producing method
 * sets the QuestPDF license, describes one page through nested Column and Row callbacks, calls
 * GeneratePdf and Base64-encodes the resulting bytes. The two receipt converters parse their input
 * first, one with JSON deserialization and one with FiscalJwsDecoder. They then emit the parsed
 * sections in a fixed order and divide most money fields by 1000 before printing with two
 * decimals. The JWS converter also uses FindCancelledByStorno to strike through cancelled lines
 * and GetSignaturePrefix to print a hex excerpt of the signature, while CleanHtmlText strips
 * markup from header and info text.
 */
using CalmeZa.Shared.Eparagon;
using CalmeZa.Shared.Eparagon.EParagonResponses;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using System.Text.Json;

namespace CalmeZa.Shared.PDF
{
    /// <summary>
    /// The class has no fields. Each method works only from its arguments, the images in
    /// PDFToolsResources and the process-wide QuestPDF settings, so the order of calls does not
    /// matter.
    /// </summary>
    public static class PDFTools
    {
        /// <summary>
        /// Converts a Base64 encoded image into a Base64 encoded PDF file containing the image and a footer.
        /// </summary>
        /// <param name="base64Image">The Base64 encoded string of the image.</param>
        /// <returns>A Base64 encoded string of the generated PDF.</returns>
        public static string ConvertBase64ImageToBase64PDF(string base64Image)
        {
            // QuestPDF needs a license type before it will generate a document. The setting is
            // global to the process, so assigning it on every call keeps each method usable on its
            // own.
            QuestPDF.Settings.License = LicenseType.Community;

            // Convert.FromBase64String throws FormatException for malformed input and
            // ArgumentNullException for null. Neither is caught here, so the caller gets the
            // exception and no PDF is produced.
            var imageBytes = Convert.FromBase64String(base64Image);

            // Document.Create only records the layout callbacks. GeneratePdf at the end runs the
            // layout and returns the finished PDF as a byte array.
            var pdf = Document
                .Create(document =>
                {
                    document.Page(page =>
                    {
                        page.Size(PageSizes.A4);
                        // The page itself has no margin. The 50-point padding on the content below
                        // supplies the white border, and the footer sits at the very bottom edge
                        // apart from its own 10-point padding.
                        page.Margin(0, Unit.Point);
                        page.DefaultTextStyle(x => x.FontSize(10));

                        // FitArea scales the image to fit inside the padded area in both
                        // directions while keeping its aspect ratio. A small image is enlarged and
                        // a tall one is shrunk until its height fits.
                        page.Content()
                            .Padding(50)
                            .AlignCenter()
                            .AlignMiddle()
                            .Image(imageBytes)
                            .FitArea();

                        // The footer is a fixed grey attribution line in 15-point text, drawn
                        // under the content on the single A4 page.
                        page.Footer()
                            .PaddingBottom(10)
                            .AlignCenter()
                            .Text("Stworzono przy użyciu welviro.pl")
                            .FontSize(15)
                            .FontColor(Colors.Grey.Medium);
                    });
                })
                .GeneratePdf();

            // The PDF bytes are returned Base64-encoded, in the same transport form as the image
            // input.
            return Convert.ToBase64String(pdf);
        }

        /// <summary>
        /// Converts a text into a PDF file encoded in Base64 format.
        /// </summary>
        /// <param name="text">The text to be placed in the PDF.</param>
        /// <returns>A Base64 encoded string of the generated PDF.</returns>
        public static string ConvertTextToBase64PDF(string text)
        {
            QuestPDF.Settings.License = LicenseType.Community;

            var pdf = Document
                .Create(document =>
                {
                    document.Page(page =>
                    {
                        // ContinuousSize gives the page a fixed width of 595 points, the width of
                        // A4, and a height that grows with the content. Long text therefore stays
                        // on one tall page instead of breaking onto several.
                        page.ContinuousSize(595);
                        page.Margin(0, Unit.Point);
                        page.DefaultTextStyle(x => x.FontSize(8));

                        // The whole text is placed as one centred block inside 50 points of
                        // padding, in the 8-point default style set above.
                        page.Content()
                            .Padding(50)
                            .AlignCenter()
                            .AlignMiddle()
                            .Text(text);

                        page.Footer()
                            .PaddingBottom(10)
                            .AlignCenter()
                            .Text("Stworzono przy użyciu welviro.pl")
                            .FontSize(15)
                            .FontColor(Colors.Grey.Medium);
                    });
                })
                .GeneratePdf();

            return Convert.ToBase64String(pdf);
        }

        /// <summary>
        /// Konwertuje paragon Posnet (JSON) na PDF formatu termicznego/paragonu (~80mm).
        /// </summary>
        public static string ConvertPosnetParagonToBase64PDF(string posnetParagonJson)
        {
            QuestPDF.Settings.License = LicenseType.Community;

            // System.Text.Json matches property names case-sensitively by default. Malformed JSON
            // throws JsonException from this call, and the literal JSON null returns null, which
            // the check below turns into an ArgumentException.
            var paragon = JsonSerializer.Deserialize<PosnetParagon>(posnetParagonJson);
            if (paragon == null)
                throw new ArgumentException("Nie można zdeserializować paragonu Posnet", nameof(posnetParagonJson));

            var pdf = Document
                .Create(document =>
                {
                    document.Page(page =>
                    {
                        // The page is 250 points wide and grows in height with the receipt. After
                        // the 4 mm side margins, a narrow strip is left for every row below.
                        page.ContinuousSize(250); // 80mm paragon szerokość
                        page.MarginTop(10, Unit.Millimetre);
                        page.MarginBottom(10, Unit.Millimetre);
                        page.MarginLeft(4, Unit.Millimetre);
                        page.MarginRight(4, Unit.Millimetre);
                        // Courier New is the default for everything on the receipt, so columns of
                        // characters line up. Individual lines override only the size or the
                        // weight.
                        page.DefaultTextStyle(x => x.FontSize(9).FontFamily("Courier New"));

                        // The column stacks items top to bottom with 3 points between them. The
                        // order of the blocks in this callback is the order in which they appear
                        // on the receipt.
                        page.Content().Column(column =>
                        {
                            column.Spacing(3);

                            // Logo - dekodowanie Base64 i osadzenie
                            if (paragon.Header != null)
                            {
                                // Each header entry can add a logo, a block of shop text and a
                                // data block, in that order. Several entries repeat the whole
                                // sequence.
                                foreach (var header in paragon.Header)
                                {
                                    if (header.Image?.Data != null)
                                    {
                                        // If decoding or placing the logo throws, the exception is
                                        // swallowed and the logo is left out. The rest of the
                                        // receipt still renders.
                                        try
                                        {
                                            var imageBytes = Convert.FromBase64String(header.Image.Data);
                                            column.Item().PaddingVertical(5).AlignCenter().Image(imageBytes).FitWidth();
                                        }
                                        catch { }
                                    }

                                    // Nagłówek sklepu
                                    if (header.HeaderText?.HeaderTextLines != null)
                                    {
                                        // CleanHtmlText turns each opening div into a newline and
                                        // drops the other tags. For example,
                                        // "<div>Shop</div><div>Town</div>" becomes "Shop\nTown",
                                        // which the split below prints as two bold centred lines.
                                        var cleanedHeader = CleanHtmlText(header.HeaderText.HeaderTextLines);
                                        // RemoveEmptyEntries drops the empty strings that
                                        // back-to-back newlines would produce. Whitespace-only
                                        // pieces survive the split but are trimmed when printed.
                                        var headerLines = cleanedHeader.Split('\n', StringSplitOptions.RemoveEmptyEntries);
                                        foreach (var line in headerLines)
                                        {
                                            column.Item().AlignCenter().Text(line.Trim()).FontSize(10).Bold();
                                        }
                                    }

                                    // Dane paragonu
                                    if (header.HeaderData != null)
                                    {
                                        // An empty item with only a bottom border draws a
                                        // horizontal rule. Together with the rule at the end, it
                                        // frames the NIP, document number and date lines.
                                        column.Item().PaddingTop(5).BorderBottom(1).BorderColor(Colors.Black);
                                        column.Item().PaddingTop(3).Row(row =>
                                        {
                                            row.RelativeItem().Text($"NIP: {header.HeaderData.Tin}").FontSize(9);
                                        });
                                        column.Item().Row(row =>
                                        {
                                            row.RelativeItem().Text($"Nr dok: {header.HeaderData.DocNumber}").FontSize(9);
                                        });
                                        column.Item().Row(row =>
                                        {
                                            // The timestamp is converted to the time zone of the
                                            // machine running this code before formatting. The
                                            // same receipt can therefore show different times on
                                            // servers in different zones.
                                            row.RelativeItem().Text($"Data: {header.HeaderData.Date.ToLocalTime():yyyy-MM-dd HH:mm:ss}").FontSize(9);
                                        });
                                        column.Item().BorderBottom(1).BorderColor(Colors.Black);
                                    }
                                }
                            }

                            // Body - pozycje paragonu
                            if (paragon.Body != null)
                            {
                                // The variable lives outside the Body loop, so a VatSummary item
                                // only affects SumInCurrency items that come after it in Body. A
                                // later VatSummary overwrites an earlier total, and the value
                                // stays null when VatRatesSummary is null.
                                decimal? totalVatAmount = null; // Declared here for access in SumInCurrency

                                // A single Body item is tested against every section type below,
                                // in this fixed order. An item carrying several sections therefore
                                // prints them all, in the order of these checks rather than the
                                // order of the data.
                                foreach (var item in paragon.Body)
                                {
                                    // Pozycja sprzedaży (SellLine)
                                    if (item.SellLine != null)
                                    {
                                        column.Item().PaddingTop(5).Text(item.SellLine.Name).FontSize(9).Bold();

                                        if (!string.IsNullOrWhiteSpace(item.SellLine.Desc))
                                        {
                                            column.Item().Text($"  Opis: {item.SellLine.Desc}").FontSize(8).Italic();
                                        }

                                        column.Item().Row(row =>
                                        {
                                            var quantity = item.SellLine.Quantity;
                                            // A missing or blank unit falls back to the default
                                            // label, so the quantity line always has a unit.
                                            var unit = string.IsNullOrWhiteSpace(item.SellLine.Unit) ? "szt" : item.SellLine.Unit;
                                            // Amounts are scaled by 1000 and printed with two
                                            // decimals. A Price of 12340 shows as 12.34 and a
                                            // Total of 24680 as 24.68.
                                            var price = item.SellLine.Price / 1000m;
                                            var total = item.SellLine.Total / 1000m;
                                            var vat = item.SellLine.VatId;

                                            // The three relative items split the row width 2:1:2.
                                            // Quantity and price sit on the left, the VAT id in
                                            // the narrow middle column and the bold total on the
                                            // right.
                                            row.RelativeItem(2).Text($"{quantity} {unit} x {price:F2}");
                                            row.RelativeItem(1).AlignRight().Text(vat ?? "");
                                            row.RelativeItem(2).AlignRight().Text($"{total:F2}").Bold();
                                        });
                                    }

                                    // Rabat na pozycji (DiscountBill)
                                    if (item.DiscountBill != null)
                                    {
                                        // Base is scaled but not printed. Only Value appears, and
                                        // it is always shown with a leading minus.
                                        var discountValue = item.DiscountBill.Value / 1000m;
                                        var discountBase = item.DiscountBill.Base / 1000m;
                                        var discountName = item.DiscountBill.Name ?? "Rabat";

                                        // Percent discounts add the rate to the label. A Percent
                                        // of 8000 prints as "8.00%", while the amount on the right
                                        // still comes from Value.
                                        if (item.DiscountBill.IsPercent)
                                        {
                                            var percent = item.DiscountBill.Percent / 1000m;
                                            column.Item().PaddingTop(3).Row(row =>
                                            {
                                                row.RelativeItem().Text($"{discountName} {percent:F2}%").FontSize(9);
                                                row.RelativeItem().AlignRight().Text($"-{discountValue:F2}").FontSize(9).Bold();
                                            });
                                        }
                                        else
                                        {
                                            column.Item().PaddingTop(3).Row(row =>
                                            {
                                                row.RelativeItem().Text(discountName ?? "").FontSize(9);
                                                row.RelativeItem().AlignRight().Text($"-{discountValue:F2}").FontSize(9).Bold();
                                            });
                                        }
                                    }

                                    // Podsumowanie rabatów (DiscountSummary)
                                    if (item.DiscountSummary != null)
                                    {
                                        // Discounts is scaled like the other amounts and always
                                        // printed with a minus prefix.
                                        var totalDiscounts = item.DiscountSummary.Discounts / 1000m;
                                        column.Item().PaddingTop(3).Row(row =>
                                        {
                                            row.RelativeItem().Text("Razem rabaty:").FontSize(9).Bold();
                                            row.RelativeItem().AlignRight().Text($"-{totalDiscounts:F2}").FontSize(9).Bold();
                                        });
                                    }

                                    // Podsumowanie VAT
                                    if (item.VatSummary != null)
                                    {
                                        column.Item().PaddingTop(5).BorderTop(1).BorderColor(Colors.Black);
                                        column.Item().PaddingTop(3).Text("PODSUMOWANIE VAT").FontSize(9).Bold();

                                        if (item.VatSummary.VatRatesSummary != null)
                                        {
                                            // The PTU total is the sum of every rate's VatAmount,
                                            // taken before scaling. Amounts of 2300 and 800 give
                                            // 3100, shown later as 3.10.
                                            totalVatAmount = item.VatSummary.VatRatesSummary.Sum(v => v.VatAmount) / 1000m;

                                            foreach (var vat in item.VatSummary.VatRatesSummary)
                                            {
                                                // A VatRate of 23000 prints as "23.00%". VatSale is
                                                // shown as the gross figure, and VatAmount appears
                                                // on its own right-aligned line.
                                                var vatRate = vat.VatRate / 1000m;
                                                var vatSale = vat.VatSale / 1000m;
                                                var vatAmount = vat.VatAmount / 1000m;
                                                var net = vatSale - vatAmount;

                                                column.Item().Row(row =>
                                                {
                                                    row.RelativeItem().Text($"{vat.VatId} {vatRate:F2}%");
                                                    row.RelativeItem().AlignRight().Text($"Brutto: {vatSale:F2}");
                                                });
                                                column.Item().Row(row =>
                                                {
                                                    row.RelativeItem().AlignRight().Text($"VAT: {vatAmount:F2}");
                                                });
                                            }
                                        }
                                    }

                                    // Suma w walucie
                                    if (item.SumInCurrency != null)
                                    {
                                        // FiscalTotal is the main SUMA line. The optional PTU line
                                        // and the payable line below depend on earlier Body items
                                        // and on TotalWithPacks.
                                        var total = item.SumInCurrency.FiscalTotal / 1000m;
                                        var currency = item.SumInCurrency.Currency;
                                        column.Item().PaddingTop(5).BorderTop(1).BorderColor(Colors.Black);
                                        column.Item().PaddingTop(3).Row(row =>
                                        {
                                            row.RelativeItem().Text("SUMA:").FontSize(12).Bold();
                                            row.RelativeItem().AlignRight().Text($"{total:F2} {currency}").FontSize(12).Bold();
                                        });
                                        // This line appears only when a VatSummary item with rates
                                        // came earlier in Body.
                                        if (totalVatAmount.HasValue)
                                        {
                                            column.Item().Row(row =>
                                            {
                                                row.RelativeItem().Text("SUMA PTU:").FontSize(12).Bold();
                                                row.RelativeItem().AlignRight().Text($"{totalVatAmount.Value:F2} {currency}").FontSize(12).Bold();
                                            });
                                        }
                                        // The extra payable line appears only when TotalWithPacks
                                        // differs from FiscalTotal. When the two are equal, SUMA
                                        // already shows the amount due.
                                        if (item.SumInCurrency.TotalWithPacks != item.SumInCurrency.FiscalTotal)
                                        {
                                            var totalWithPacks = item.SumInCurrency.TotalWithPacks / 1000m;
                                            column.Item().Row(row =>
                                            {
                                                row.RelativeItem().Text("Do zapłaty:").FontSize(10);
                                                row.RelativeItem().AlignRight().Text($"{totalWithPacks:F2} {currency}").FontSize(10).Bold();
                                            });
                                        }
                                        column.Item().BorderBottom(1).BorderColor(Colors.Black);
                                    }

                                    // Sekcja informacyjna (Section)
                                    if (item.Section != null)
                                    {
                                        // Section types 0, 2 and 3 add only an empty padded item,
                                        // which acts as a spacer. Types 100 and 101 print an
                                        // amount only when Amount has a value, and every other
                                        // type prints nothing.
                                        if (item.Section.Type == 0 || item.Section.Type == 2 || item.Section.Type == 3)
                                        {
                                            column.Item().PaddingVertical(3);
                                        }
                                        else if (item.Section.Type == 100 && item.Section.Amount.HasValue)
                                        {
                                            // Amount is scaled like the other money fields. A
                                            // value of 500 prints as "0.50" followed by the
                                            // section currency.
                                            var amount = item.Section.Amount.Value / 1000m;
                                            column.Item().PaddingTop(3).Row(row =>
                                            {
                                                row.RelativeItem().Text("Opakowania zwrotne:").FontSize(9);
                                                row.RelativeItem().AlignRight().Text($"{amount:F2} {item.Section.Currency}").FontSize(9);
                                            });
                                        }
                                        else if (item.Section.Type == 101 && item.Section.Amount.HasValue)
                                        {
                                            // Total with pack (final total)
                                            var amount = item.Section.Amount.Value / 1000m;
                                            // Type 101 prints a larger bold amount-due line and
                                            // then a rule to close it off.
                                            column.Item().PaddingTop(3).Row(row =>
                                            {
                                                row.RelativeItem().Text("DO ZAPŁATY:").FontSize(11).Bold();
                                                row.RelativeItem().AlignRight().Text($"{amount:F2} {item.Section.Currency}").FontSize(11).Bold();
                                            });
                                            column.Item().BorderBottom(1).BorderColor(Colors.Black);
                                        }
                                    }

                                    // Opakowanie zwrotne (Pack)
                                    if (item.Pack != null)
                                    {
                                        // The minus sign comes only from IsNegative. Total itself
                                        // is printed as scaled, without its own sign being
                                        // checked.
                                        var packTotal = item.Pack.Total / 1000m;
                                        var packPrice = item.Pack.Price / 1000m;
                                        var sign = item.Pack.IsNegative ? "-" : "";

                                        column.Item().PaddingTop(3).Text(item.Pack.Name).FontSize(9);
                                        column.Item().Row(row =>
                                        {
                                            row.RelativeItem().Text($"{item.Pack.Quantity} x {packPrice:F2}");
                                            row.RelativeItem().AlignRight().Text($"{sign}{packTotal:F2}").FontSize(9);
                                        });
                                    }

                                    // Płatność w walucie obcej (CurrencyPayment)
                                    if (item.CurrencyPayment != null)
                                    {
                                        var currencyAmount = item.CurrencyPayment.CurrencyAmount / 1000m;
                                        // Rate uses a scale of 100000 and four decimals, unlike
                                        // the other amounts. A Rate of 432100 prints as 4.3210,
                                        // while CurrencyAmount and Amount use the usual 1000
                                        // scale.
                                        var rate = item.CurrencyPayment.Rate / 100000m;
                                        var amount = item.CurrencyPayment.Amount / 1000m;
                                        // When Name is null the currency code is used as the
                                        // label. Only null triggers the fallback; an empty Name is
                                        // printed as is.
                                        var paymentName = item.CurrencyPayment.Name ?? item.CurrencyPayment.Code;

                                        column.Item().PaddingTop(3).Text($"Płatność: {paymentName}").FontSize(10);
                                        column.Item().Row(row =>
                                        {
                                            row.RelativeItem().Text($"{currencyAmount:F2} {item.CurrencyPayment.Code} x {rate:F4}");
                                            row.RelativeItem().AlignRight().Text($"{amount:F2} {item.CurrencyPayment.Currency}").FontSize(10);
                                        });
                                    }

                                    // Płatność (Payment)
                                    if (item.Payment != null)
                                    {
                                        var amount = item.Payment.Amount / 1000m;
                                        // Types "0" and "1" both map to the same cash label, and
                                        // any code outside "0" to "8" gets the generic label. The
                                        // string match is exact, so " 2" or "02" fall to the
                                        // default.
                                        var paymentName = item.Payment.Type switch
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

                                        // Use custom payment name if available
                                        if (!string.IsNullOrWhiteSpace(item.Payment.Name))
                                        {
                                            // A non-blank Name from the data always overrides the
                                            // label chosen from the type code.
                                            paymentName = item.Payment.Name;
                                        }

                                        column.Item().PaddingTop(3).Row(row =>
                                        {
                                            row.RelativeItem().Text($"Płatność: {paymentName}").FontSize(10);
                                            row.RelativeItem().AlignRight().Text($"{amount:F2} {item.Payment.Currency}").FontSize(10);
                                        });
                                    }

                                    // Reszta (Rest)
                                    if (item.Rest != null)
                                    {
                                        var restAmount = item.Rest.Amount / 1000m;
                                        // Only codes "0" to "2" get specific labels here; every
                                        // other change type prints the generic change label.
                                        var restType = item.Rest.Type switch
                                        {
                                            "0" => "GOTÓWKA",
                                            "1" => "GOTÓWKA",
                                            "2" => "KARTA",
                                            _ => "RESZTA"
                                        };

                                        column.Item().Row(row =>
                                        {
                                            row.RelativeItem().Text($"Reszta ({restType}):").FontSize(10);
                                            row.RelativeItem().AlignRight().Text($"{restAmount:F2} {item.Rest.Currency}").FontSize(10);
                                        });
                                    }

                                    // Stopka fiskalna (FiscalFooter)
                                    if (item.FiscalFooter != null)
                                    {
                                        // The fiscal footer starts with a top rule and a centred
                                        // title. Number, register, cashier, buyer NIP, date and
                                        // unique number follow in that order.
                                        column.Item().PaddingTop(5).BorderTop(1).BorderColor(Colors.Black);
                                        column.Item().PaddingTop(3).Text("PARAGON FISKALNY").FontSize(10).Bold().AlignCenter();
                                        column.Item().Row(row =>
                                        {
                                            row.RelativeItem().Text($"Nr paragonu: {item.FiscalFooter.BillNumber}").FontSize(8);
                                        });
                                        // A register number equal to the string "0" is hidden. Any
                                        // other value, including an empty string, is printed.
                                        if (item.FiscalFooter.CashNumber != "0")
                                        {
                                            column.Item().Row(row =>
                                            {
                                                row.RelativeItem().Text($"Kasa: {item.FiscalFooter.CashNumber}").FontSize(8);
                                            });
                                        }
                                        // As with the register number, only a cashier equal to the
                                        // string "0" is hidden.
                                        if (item.FiscalFooter.Cashier != "0")
                                        {
                                            column.Item().Row(row =>
                                            {
                                                row.RelativeItem().Text($"Kasjer: {item.FiscalFooter.Cashier}").FontSize(8);
                                            });
                                        }
                                        // NIP nabywcy
                                        if (item.FiscalFooter.CustomerTin != null && !string.IsNullOrWhiteSpace(item.FiscalFooter.CustomerTin.Tin))
                                        {
                                            // The buyer NIP line is shown only when a non-blank
                                            // Tin exists. The data's own Prompt replaces the
                                            // default label when it is not null.
                                            var prompt = item.FiscalFooter.CustomerTin.Prompt ?? "NIP NABYWCY:";
                                            column.Item().Row(row =>
                                            {
                                                row.RelativeItem().Text($"{prompt} {item.FiscalFooter.CustomerTin.Tin}").FontSize(8);
                                            });
                                        }
                                        column.Item().Row(row =>
                                        {
                                            // The footer date is converted to the server's local
                                            // time, like the header date.
                                            row.RelativeItem().Text($"{item.FiscalFooter.Date.ToLocalTime():yyyy-MM-dd HH:mm:ss}").FontSize(8);
                                        });
                                        // Unique number
                                        column.Item().Row(row =>
                                        {
                                            // The fiscal logo gets a fixed 12 by 8 point box and
                                            // is scaled into it with FitArea. The empty
                                            // ConstantItem(5) after it is a gap before the unique
                                            // number text.
                                            var logoSize = row.ConstantItem(12).Height(8);
                                            logoSize.Image(PDFToolsResources.FiscalLogoBytes)
                                                .FitArea();
                                            row.ConstantItem(5);
                                            row.RelativeItem().Text(item.FiscalFooter.UniqueNumber ?? "").FontSize(8);
                                        });
                                    }

                                    // Komunikaty informacyjne (AddLine)
                                    if (item.AddLine != null && !string.IsNullOrWhiteSpace(item.AddLine.Data))
                                    {
                                        // Added lines go through the same tag stripping as the
                                        // header, but are printed as one text item. Any newlines
                                        // left by div tags stay inside that single block.
                                        var cleaned = CleanHtmlText(item.AddLine.Data);
                                        column.Item().PaddingTop(2).Text(cleaned.Trim()).FontSize(8);
                                    }

                                    // Info line (osobne pole)
                                    if (item.InfoLine?.Data != null)
                                    {
                                        var cleaned = CleanHtmlText(item.InfoLine.Data);
                                        // Info lines are cleaned like added lines but printed
                                        // larger, bold and centred.
                                        column.Item().PaddingTop(5).AlignCenter().Text(cleaned.Trim()).FontSize(10).Bold();
                                    }

                                    // Barcode
                                    if (item.Barcode?.Data != null)
                                    {
                                        // The barcode data is first treated as Base64 and decoded
                                        // to UTF-8 text. Only a decoding exception falls back to
                                        // printing the raw string, so any text that happens to be
                                        // valid Base64 is always decoded.
                                        try
                                        {
                                            // Barcode może być Base64 - dekodujemy i wyświetlamy
                                            var barcodeBytes = Convert.FromBase64String(item.Barcode.Data);
                                            // UTF8.GetString does not throw on invalid byte
                                            // sequences by default. Bytes that are not UTF-8 text
                                            // come out as replacement characters rather than
                                            // reaching the fallback.
                                            var barcodeText = System.Text.Encoding.UTF8.GetString(barcodeBytes);
                                            column.Item().PaddingTop(5).AlignCenter().Text(barcodeText).FontSize(8).FontFamily("Courier New");
                                        }
                                        catch
                                        {
                                            // Jeśli barcode nie jest Base64, wyświetlamy jako tekst
                                            column.Item().PaddingTop(5).AlignCenter().Text(item.Barcode.Data).FontSize(8).FontFamily("Courier New");
                                        }
                                    }

                                    // System number
                                    if (item.SysNumber?.Data != null)
                                    {
                                        // The system number is printed small and centred with a
                                        // fixed prefix, without any cleaning.
                                        column.Item().AlignCenter().Text("System: " + item.SysNumber.Data).FontSize(7);
                                    }

                                    // Image (reklama) na paragonie - dekodujemy Base64 i wyświetlamy
                                    if (item.Image?.Data != null)
                                    {
                                        // Advertising images are handled like the header logo. A
                                        // decode or placement exception is swallowed and the image
                                        // is skipped.
                                        try
                                        {
                                            var imageBytes = Convert.FromBase64String(item.Image.Data);
                                            column.Item().PaddingVertical(5).AlignCenter().Image(imageBytes).FitWidth();
                                        }
                                        catch { }
                                    }
                                }
                            }

                            // Podpis
                            if (paragon.Sign != null && !string.IsNullOrWhiteSpace(paragon.Sign))
                            {
                                // Only the first 40 characters of the signature are printed.
                                // Math.Min keeps Substring in range when the signature is shorter.
                                column.Item().PaddingTop(5).AlignCenter().Text(paragon.Sign.Substring(0, Math.Min(40, paragon.Sign.Length)) ?? "").FontSize(7);
                            }
                        });

                        // This footer uses 14-point text and top padding, while the two simple
                        // converters use 15-point text and bottom padding.
                        page.Footer()
                            .PaddingTop(10)
                            .AlignCenter()
                            .Text("Stworzono przy użyciu welviro.pl")
                            .FontSize(14)
                            .FontColor(Colors.Grey.Medium);
                    });
                })
                .GeneratePdf();

            return Convert.ToBase64String(pdf);
        }

        /// <summary>
        /// Returns the indices of normal lines that a later storno line cancels. Each storno,
        /// meaning a line with Oper set, looks backwards for the nearest earlier normal line with
        /// equal Nazwa, Cena, Ilosc, IdStPTU and Brutto that is not yet cancelled. Each storno
        /// claims at most one line.
        /// </summary>
        internal static HashSet<int> FindCancelledByStorno(IReadOnlyList<Pozycja> pozycje)
        {
            var result = new HashSet<int>();
            // Example with positions [0: A, 1: A, 2: storno A, 3: storno A]. Position 2 claims
            // index 1. Position 3 skips index 1 because it is already in the set and claims index
            // 0, so the result is {0, 1}.
            for (int i = 0; i < pozycje.Count; i++)
            {
                var storno = pozycje[i].Towar;
                // Entries without a Towar and normal lines never start a search; only storno lines
                // do.
                if (storno == null || !storno.Oper) continue;

                // The search runs backwards from the storno's own position, so it picks the
                // closest match before it. A normal line that comes after the storno can never be
                // cancelled by it.
                for (int j = i - 1; j >= 0; j--)
                {
                    var normal = pozycje[j].Towar;
                    // Other storno lines, entries without a Towar and lines already claimed are
                    // skipped. This is what keeps two stornos from cancelling the same line.
                    if (normal == null || normal.Oper || result.Contains(j)) continue;

                    // All five fields must be equal. A storno whose price or quantity differs in
                    // any way cancels nothing, and the original line stays unstruck.
                    if (normal.Nazwa == storno.Nazwa && normal.Cena == storno.Cena
                        && normal.Ilosc == storno.Ilosc && normal.IdStPTU == storno.IdStPTU
                        && normal.Brutto == storno.Brutto)
                    {
                        result.Add(j);
                        // The break stops this storno after its first match, so it cancels exactly
                        // one line.
                        break;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Renders a sample e-paragon preview with the given customization settings.
        /// </summary>
        public static string ConvertPersonalizationSampleToBase64PDF(
            byte[]? companyLogo = null,
            bool whiteLabel = false)
        {
            QuestPDF.Settings.License = LicenseType.Community;

            // A new Random is used on every call, so the order number and the milk quantity change
            // from one preview to the next. Next(100, 9999) gives 100 to 9998, and Next(1, 4)
            // gives 1 to 3.
            var rnd = new Random();
            int order = rnd.Next(100, 9999);
            // Each tuple holds a name, a unit price and a quantity, which the code reads as Item1,
            // Item2 and Item3.
            var items = new[] {
                ("Kawa ziarnista 1kg", 49.99m, 1),
                ("Mleko 3,2% 1L", 3.49m, rnd.Next(1, 4)),
                ("Czekolada gorzka 100g", 6.20m, 2),
            };
            // The total sums price times quantity. With a milk quantity of 2, it is 49.99 + 6.98 +
            // 12.40 = 69.37.
            var total = items.Sum(i => i.Item2 * i.Item3);

            var pdf = Document.Create(document =>
            {
                document.Page(page =>
                {
                    page.ContinuousSize(250);
                    page.MarginTop(10, Unit.Millimetre);
                    page.MarginBottom(10, Unit.Millimetre);
                    page.MarginLeft(4, Unit.Millimetre);
                    page.MarginRight(4, Unit.Millimetre);
                    page.DefaultTextStyle(x => x.FontSize(9).FontFamily("Courier New"));

                    page.Content().Column(column =>
                    {
                        column.Spacing(3);

                        // Logo
                        if (companyLogo != null && companyLogo.Length > 0)
                        {
                            // The logo is capped at 230 by 80 points and scaled into that box with
                            // FitArea. Wide or tall logos shrink to fit the 250-point receipt
                            // width without distorting.
                            column.Item().PaddingBottom(6).AlignCenter()
                                .MaxWidth(230)
                                .MaxHeight(80)
                                .Image(companyLogo).FitArea();
                        }

                        // Mock company header
                        column.Item().AlignCenter().Text("PRZYKLADOWA FIRMA Sp. z o.o.").FontSize(10).Bold();
                        column.Item().AlignCenter().Text("ul. Testowa 1, 00-000 Miasto").FontSize(8);
                        column.Item().AlignCenter().Text("NIP 000-000-00-00").FontSize(8);

                        // Mock receipt header
                        column.Item().PaddingTop(4).AlignCenter().Text("PARAGON FISKALNY").FontSize(10).Bold();
                        column.Item().Text($"Nr zamowienia: {order}").FontSize(8);

                        // The separator is 40 dashes printed as text, drawn in the monospace
                        // default font.
                        column.Item().PaddingTop(2).Text(new string('-', 40)).FontSize(8);

                        // Mock receipt items
                        foreach (var item in items)
                        {
                            column.Item().PaddingTop(2).Text(item.Item1).FontSize(8);
                            // Each item line shows quantity, unit price and line total with two
                            // decimals. "0.00" formatting is used here instead of "F2".
                            column.Item().Text($"  {item.Item3} x {item.Item2:0.00} = {item.Item2 * item.Item3:0.00} A").FontSize(8);
                        }
                        column.Item().Text(new string('-', 40)).FontSize(8);
                        column.Item().AlignRight().Text($"SUMA PLN  {total:0.00}").FontSize(10).Bold();
                        column.Item().PaddingTop(4).AlignCenter().Text("--- podglad personalizacji e-paragonu ---").FontSize(7);
                    });

                    // When whiteLabel is true, no footer is added at all, so the preview carries
                    // no branding banner or link.
                    if (!whiteLabel)
                    {
                        page.Footer()
                            .PaddingTop(10)
                            .AlignCenter()
                            .Column(column =>
                            {
                                // The banner image itself is a clickable link, and the text link
                                // under it points to the same address.
                                column.Item().AlignCenter().Hyperlink("https://www.welviro.pl").Image(PDFToolsResources.AbLogoFiscal).FitArea();
                                column.Item().PaddingTop(5).AlignCenter().Text(text =>
                                {
                                    text.Hyperlink("www.welviro.pl", "https://www.welviro.pl");
                                });
                            });
                    }
                });
            }).GeneratePdf();

            return Convert.ToBase64String(pdf);
        }

        /// <summary>
        /// Konwertuje paragon JPK (JWS payload) na PDF formatu termicznego/paragonu (~80mm).
        /// </summary>
        public static string ConvertJWSPayloadToBase64PDF(string jwsPayloadJson, string orderNumber = "", string bdo = "", byte[]? companyLogo = null, bool whiteLabel = false, bool embeddedEReceiptNote = false)
        {
            QuestPDF.Settings.License = LicenseType.Community;

            // DecodeJws handles the JWS input. A null result, a missing Dokument or a missing
            // Paragon all lead to the same ArgumentException.
            var jwsPayload = FiscalJwsDecoder.DecodeJws(jwsPayloadJson);
            if (jwsPayload?.Dokument?.Paragon == null)
                throw new ArgumentException("Nie można zdeserializować paragonu JPK", nameof(jwsPayloadJson));

            var dokument = jwsPayload.Dokument;
            var paragon = dokument.Paragon;
            // Podmiot1 can be null. In that case the whole seller block, from the name through the
            // date, is skipped, and so is the unique number at the end.
            var podmiot = dokument.Podmiot1;

            var pdf = Document
                .Create(document =>
                {
                    document.Page(page =>
                    {
                        page.ContinuousSize(250); // 80mm paragon szerokość
                        page.MarginTop(10, Unit.Millimetre);
                        page.MarginBottom(10, Unit.Millimetre);
                        page.MarginLeft(4, Unit.Millimetre);
                        page.MarginRight(4, Unit.Millimetre);
                        page.DefaultTextStyle(x => x.FontSize(9).FontFamily("Courier New"));

                        page.Content().Column(column =>
                        {
                            column.Spacing(3);

                            // Company logo
                            if (companyLogo != null && companyLogo.Length > 0)
                            {
                                // The custom logo follows the same 230 by 80 point limit as the
                                // personalization preview, so both look the same.
                                column.Item().PaddingBottom(6)
                                    .AlignCenter()
                                    .MaxWidth(230)
                                    .MaxHeight(80)
                                    .Image(companyLogo)
                                    .FitArea();
                            }

                            // Nagłówek - firma
                            if (podmiot != null)
                            {
                                // Nazwa firmy
                                column.Item().AlignCenter().Text(podmiot.NazwaPod ?? "").FontSize(10).Bold();

                                // Adres
                                if (podmiot.AdresPod != null)
                                {
                                    // Two address layouts are chosen by whether Ulica is set.
                                    // Street addresses print the street line first and then
                                    // "postcode town". Addresses without a street print "postcode
                                    // post office" and then "town number/unit".
                                    var adres = podmiot.AdresPod;
                                    if (!string.IsNullOrWhiteSpace(adres.Ulica))
                                    {
                                        // House and unit numbers are appended only when non-blank.
                                        // Ulica "A", NrDomu "5" and NrLok "3" give "A 5/3", and a
                                        // blank NrDomu with NrLok "3" gives "A/3".
                                        var addrLine = adres.Ulica;
                                        if (!string.IsNullOrWhiteSpace(adres.NrDomu))
                                            addrLine += " " + adres.NrDomu;
                                        if (!string.IsNullOrWhiteSpace(adres.NrLok))
                                            addrLine += "/" + adres.NrLok;
                                        column.Item().AlignCenter().Text(addrLine).FontSize(10).Bold();

                                        if (!string.IsNullOrWhiteSpace(adres.KodPoczt) || !string.IsNullOrWhiteSpace(adres.Miejsc))
                                        {
                                            var cityLine = "";
                                            if (!string.IsNullOrWhiteSpace(adres.KodPoczt)) cityLine += adres.KodPoczt + " ";
                                            if (!string.IsNullOrWhiteSpace(adres.Miejsc)) cityLine += adres.Miejsc;
                                            column.Item().AlignCenter().Text(cityLine.Trim()).FontSize(10).Bold();
                                        }
                                    }
                                    else
                                    {
                                        // In this layout the second part of the postal line is
                                        // Poczta, not Miejsc. Miejsc is used on the line below
                                        // instead.
                                        if (!string.IsNullOrWhiteSpace(adres.KodPoczt) || !string.IsNullOrWhiteSpace(adres.Poczta))
                                        {
                                            var postalLine = "";
                                            if (!string.IsNullOrWhiteSpace(adres.KodPoczt)) postalLine += adres.KodPoczt + " ";
                                            if (!string.IsNullOrWhiteSpace(adres.Poczta)) postalLine += adres.Poczta;
                                            column.Item().AlignCenter().Text(postalLine.Trim()).FontSize(10).Bold();
                                        }
                                        // The line starts from Miejsc, so with no Miejsc it can
                                        // begin with a space before the house number. The Trim
                                        // when printing removes that space.
                                        var addrLine = "";
                                        if (!string.IsNullOrWhiteSpace(adres.Miejsc)) addrLine += adres.Miejsc;
                                        if (!string.IsNullOrWhiteSpace(adres.NrDomu)) addrLine += " " + adres.NrDomu;
                                        if (!string.IsNullOrWhiteSpace(adres.NrLok)) addrLine += "/" + adres.NrLok;
                                        if (!string.IsNullOrWhiteSpace(addrLine))
                                            column.Item().AlignCenter().Text(addrLine.Trim()).FontSize(10).Bold();
                                    }
                                }

                                // An empty bordered item draws the rule that opens the seller data
                                // block.
                                column.Item().PaddingTop(5).BorderBottom(1).BorderColor(Colors.Black);

                                // Informacje BDO
                                if (!string.IsNullOrWhiteSpace(bdo))
                                {
                                    column.Item().PaddingTop(3).Row(row =>
                                    {
                                        row.RelativeItem().Text($"BDO: {bdo}").FontSize(9);
                                    });
                                }

                                // The NIP line is always printed when Podmiot1 exists, even if the
                                // NIP value is empty.
                                column.Item().PaddingTop(3).Row(row =>
                                {
                                    row.RelativeItem().Text($"NIP: {podmiot.NIP}").FontSize(9);
                                });

                                if (!string.IsNullOrWhiteSpace(podmiot.NrEwid))
                                {
                                    column.Item().Row(row =>
                                    {
                                        row.RelativeItem().Text($"Nr ewid: {podmiot.NrEwid}").FontSize(9);
                                    });
                                }

                                column.Item().Row(row =>
                                {
                                    row.RelativeItem().Text($"Nr dok: {paragon.NrDok}").FontSize(9);
                                });

                                column.Item().Row(row =>
                                {
                                    // ZakSprzed is converted to the server's local time zone. The
                                    // same value is printed again in the fiscal footer further
                                    // down.
                                    row.RelativeItem().Text($"Data: {paragon.ZakSprzed.ToLocalTime():yyyy-MM-dd HH:mm:ss}").FontSize(9);
                                });

                                column.Item().BorderBottom(1).BorderColor(Colors.Black);
                            }

                            // Bilety
                            if (paragon.Bilet != null && paragon.Bilet.Any())
                            {
                                // The ticket block is printed only when the list has at least one
                                // entry. Each ticket shows its type line, followed by only the
                                // optional fields that are non-blank.
                                column.Item().PaddingTop(5).Text("BILETY").FontSize(10).Bold();
                                foreach (var bilet in paragon.Bilet)
                                {
                                    column.Item().PaddingTop(3).Text($"Typ: {bilet.Typ}, Rodzaj: {bilet.Rodzaj}").FontSize(9);
                                    if (!string.IsNullOrWhiteSpace(bilet.ImieINazw))
                                    {
                                        column.Item().Text($"  {bilet.ImieINazw}").FontSize(8);
                                    }
                                    if (!string.IsNullOrWhiteSpace(bilet.Ulga))
                                    {
                                        column.Item().Text($"  Ulga: {bilet.Ulga}").FontSize(8);
                                    }
                                    if (!string.IsNullOrWhiteSpace(bilet.NrKursu))
                                    {
                                        column.Item().Text($"  Nr kursu: {bilet.NrKursu}").FontSize(8);
                                    }
                                    if (!string.IsNullOrWhiteSpace(bilet.Zakres))
                                    {
                                        column.Item().Text($"  Zakres: {bilet.Zakres}").FontSize(8);
                                    }
                                }
                            }

                            // Taxi
                            if (paragon.Taxi != null)
                            {
                                // The vehicle numbers are always printed once Taxi is present. The
                                // trip times, distance and price appear only when Kurs exists.
                                column.Item().PaddingTop(5).Text("TAXI").FontSize(10).Bold();
                                column.Item().Text($"Nr boczny: {paragon.Taxi.NrBoczny}").FontSize(9);
                                column.Item().Text($"Nr rej: {paragon.Taxi.NrRej}").FontSize(9);
                                if (paragon.Taxi.Kurs != null)
                                {
                                    var kurs = paragon.Taxi.Kurs;
                                    column.Item().PaddingTop(2).Text($"Od: {kurs.CzasR.ToLocalTime():yyyy-MM-dd HH:mm:ss}").FontSize(8);
                                    column.Item().Text($"Do: {kurs.CzasZ.ToLocalTime():yyyy-MM-dd HH:mm:ss}").FontSize(8);
                                    column.Item().Text($"Droga: {kurs.Droga} km").FontSize(8);
                                    if (kurs.CenaUm != null)
                                    {
                                        // Only the unit price block's Wart is scaled by 1000;
                                        // Droga is printed exactly as stored.
                                        var cena = kurs.CenaUm.Wart / 1000m;
                                        column.Item().PaddingTop(2).Row(row =>
                                        {
                                            row.RelativeItem().Text("Razem:").FontSize(9).Bold();
                                            row.RelativeItem().AlignRight().Text($"{cena:F2}").FontSize(9).Bold();
                                        });
                                    }
                                }
                            }

                            // Pozycje
                            if (paragon.Pozycja != null)
                            {
                                // Normalna pozycja, po której idzie storno (oper=true) o tej samej treści, jest przekreślona.
                                var cancelledIndices = FindCancelledByStorno(paragon.Pozycja);

                                // The counter starts at -1 and is raised at the top of every
                                // iteration, before any checks. It therefore equals the list index
                                // even for entries without a Towar, which keeps it aligned with
                                // the indices from FindCancelledByStorno.
                                int positionIndex = -1;
                                foreach (var pozycja in paragon.Pozycja)
                                {
                                    positionIndex++;
                                    // Towar
                                    if (pozycja.Towar != null)
                                    {
                                        var towar = pozycja.Towar;
                                        // The storno lines themselves are never in the cancelled
                                        // set. They are marked by the prefix and minus sign below,
                                        // while the normal lines they cancel get struck through.
                                        var isCancelled = cancelledIndices.Contains(positionIndex);

                                        // Storno lines get a "STORNO: " prefix on the name and a
                                        // minus before the total. Brutto is printed as scaled,
                                        // with the sign added only as text.
                                        var znak = towar.Oper ? "-" : "";
                                        var nameText = column.Item().PaddingTop(5).Text(towar.Oper ? $"STORNO: {towar.Nazwa}" : towar.Nazwa).FontSize(9).Bold();
                                        // Strikethrough is applied to the name here and to the
                                        // quantity, VAT and total texts below. Description lines
                                        // and discounts under a cancelled line are not struck.
                                        if (isCancelled)
                                            nameText.Strikethrough();

                                        if (towar.Opis != null)
                                        {
                                            foreach (var opis in towar.Opis)
                                            {
                                                if (opis.Tekst != null)
                                                {
                                                    foreach (var tekst in opis.Tekst)
                                                    {
                                                        column.Item().Text($"  {tekst}").FontSize(8).Italic();
                                                    }
                                                }
                                                if (!string.IsNullOrWhiteSpace(opis.KodKreskowy))
                                                {
                                                    column.Item().Text($"  Kod: {opis.KodKreskowy}").FontSize(8);
                                                }
                                            }
                                        }
                                        column.Item().Row(row =>
                                        {
                                            // Ilosc is printed as the data gives it and defaults
                                            // to "1" only when null. An empty string is printed as
                                            // empty.
                                            var quantity = towar.Ilosc ?? "1";

                                            var unit = !string.IsNullOrWhiteSpace(towar.Jm) ? towar.Jm : "szt";

                                            // Cena 12340 and Brutto 24680 print as "12.34" and
                                            // "24.68", using the same 2:1:2 column split as the
                                            // other receipt format.
                                            var price = towar.Cena / 1000m;
                                            var total = towar.Brutto / 1000m;
                                            var vat = towar.IdStPTU;

                                            var qtyText = row.RelativeItem(2).Text($"{quantity} {unit} x {price:F2}");
                                            var vatText = row.RelativeItem(1).AlignRight().Text(vat ?? "");
                                            var totalText = row.RelativeItem(2).AlignRight().Text($"{znak}{total:F2}").Bold();

                                            if (isCancelled)
                                            {
                                                qtyText.Strikethrough();
                                                vatText.Strikethrough();
                                                totalText.Strikethrough();
                                            }
                                        });

                                        // Item discounts print Wart as scaled with no minus added,
                                        // so the sign shown is the sign stored in the data.
                                        if (towar.Rabat != null)
                                        {
                                            var rabatValue = towar.Rabat.Wart / 1000m;
                                            var rabatName = towar.Rabat.Nazwa ?? "Rabat";
                                            column.Item().PaddingTop(2).Row(row =>
                                            {
                                                row.RelativeItem().Text(rabatName ?? "").FontSize(9);
                                                row.RelativeItem().AlignRight().Text($"{rabatValue:F2}").FontSize(9);
                                            });
                                        }
                                    }

                                    // Zaliczka (zał)
                                    if (pozycja.Zal != null)
                                    {
                                        // An advance payment prints its Opis, or a default label,
                                        // in bold. It is followed by its VAT id and the scaled
                                        // Wart on one row.
                                        var zal = pozycja.Zal;
                                        var zalValue = zal.Wart / 1000m;
                                        var zalSum = zal.Suma / 1000m;
                                        column.Item().PaddingTop(3).Text(zal.Opis ?? "Zaliczka").FontSize(9).Bold();
                                        column.Item().Row(row =>
                                        {
                                            row.RelativeItem().Text(zal.IdStPTU ?? "");
                                            row.RelativeItem().AlignRight().Text($"{zalValue:F2}").FontSize(9);
                                        });
                                    }

                                    // Rabat na pozycji
                                    if (pozycja.Rabat != null)
                                    {
                                        var rabat = pozycja.Rabat;
                                        // This entry-level discount is a separate field from the
                                        // Towar discount above and is printed the same way,
                                        // without adding a sign.
                                        var rabatValue = rabat.Wart / 1000m;
                                        var rabatName = rabat.Nazwa ?? "Rabat";
                                        column.Item().PaddingTop(3).Row(row =>
                                        {
                                            row.RelativeItem().Text(rabatName ?? "").FontSize(9);
                                            row.RelativeItem().AlignRight().Text($"{rabatValue:F2}").FontSize(9);
                                        });
                                    }
                                }
                            }

                            // Podsumowanie VAT
                            if (paragon.StPTU != null && paragon.StPTU.Any())
                            {
                                // The header prints whenever StPTU has entries. Everything after
                                // it, including SUMA, packaging and the amount due, is nested
                                // under the Podsum.SumaNetto check, so those totals appear only
                                // when SumaNetto is present.
                                column.Item().PaddingTop(5).BorderTop(1).BorderColor(Colors.Black);
                                column.Item().PaddingTop(3).Text("PODSUMOWANIE VAT").FontSize(9).Bold();

                                if (paragon.Podsum?.SumaNetto != null)
                                {
                                    // The PTU total is added up from the printed rates only,
                                    // because the rows skipped below never reach the addition.
                                    decimal totalVat = 0;

                                    foreach (var sumaNetto in paragon.Podsum.SumaNetto)
                                    {
                                        var brutto = sumaNetto.Brutto / 1000m;
                                        var vat = sumaNetto.Vat / 1000m;
                                        var netto = brutto - vat;

                                        // Rates with Brutto of zero or less are neither shown nor
                                        // counted in the PTU total.
                                        if (brutto <= 0) continue;

                                        totalVat += vat;

                                        // The matching rate is looked up by Id. If no StPTU entry
                                        // has that Id, or its Wart is null, the label prints as
                                        // "?%".
                                        var stptu = paragon.StPTU.FirstOrDefault(s => s.Id == sumaNetto.IdStPTU);
                                        string vatRate = stptu?.Wart?.ToString() ?? "?";
                                        // A Wart of 23000 parses and prints as "23.00". A value
                                        // that does not parse as a decimal is shown exactly as its
                                        // ToString gave it.
                                        if (decimal.TryParse(vatRate, out decimal vatValue))
                                        {
                                            vatRate = (vatValue / 1000m).ToString("F2");
                                        }

                                        column.Item().Row(row =>
                                        {
                                            row.RelativeItem().Text($"{sumaNetto.IdStPTU} {vatRate}%");
                                            row.RelativeItem().AlignRight().Text($"Brutto: {brutto:F2}");
                                        });
                                        column.Item().Row(row =>
                                        {
                                            row.RelativeItem().AlignRight().Text($"VAT: {vat:F2}");
                                        });
                                    }

                                    if (paragon.Podsum != null)
                                    {
                                        var sumaBrutto = paragon.Podsum.SumaBrutto / 1000m;
                                        var currency = paragon.Podsum.Waluta ?? "PLN";
                                        column.Item().PaddingTop(5).BorderTop(1).BorderColor(Colors.Black);
                                        column.Item().PaddingTop(3).Row(row =>
                                        {
                                            row.RelativeItem().Text("SUMA:").FontSize(12).Bold();
                                            row.RelativeItem().AlignRight().Text($"{sumaBrutto:F2} {currency}").FontSize(12).Bold();
                                        });
                                        // The PTU line is hidden when no rate added a positive VAT
                                        // amount.
                                        if (totalVat > 0)
                                        {
                                            column.Item().Row(row =>
                                            {
                                                row.RelativeItem().Text("SUMA PTU:").FontSize(12).Bold();
                                                row.RelativeItem().AlignRight().Text($"{totalVat:F2} {currency}").FontSize(12).Bold();
                                            });
                                        }

                                        // Packaging prints its total on one line and then each
                                        // item as "name: quantity x price". Only the price is
                                        // scaled, while Ilosc is printed as stored.
                                        if (paragon.Opak != null)
                                        {
                                            var opakWart = paragon.Opak.Wart / 1000m;
                                            column.Item().PaddingTop(2).Row(row =>
                                            {
                                                row.RelativeItem().Text($"Opakowania:").FontSize(9);
                                                row.RelativeItem().AlignRight().Text($"{opakWart:F2} {currency}").FontSize(9);
                                            });
                                            if (paragon.Opak.DaneOpak != null)
                                            {
                                                foreach (var op in paragon.Opak.DaneOpak)
                                                {
                                                    var opCena = op.Cena / 1000m;
                                                    column.Item().Text($"  {op.Nazwa}: {op.Ilosc} x {opCena:F2}").FontSize(8);
                                                }
                                            }
                                        }

                                        if (paragon.Total != null)
                                        {
                                            // The amount-due line comes from Total.ZaplZwrot, so
                                            // it can differ from SUMA when packaging or other
                                            // adjustments apply.
                                            var zaplZwrot = paragon.Total.ZaplZwrot / 1000m;
                                            column.Item().PaddingTop(2).Row(row =>
                                            {
                                                row.RelativeItem().Text($"DO ZAPŁATY:").FontSize(11).Bold();
                                                row.RelativeItem().AlignRight().Text($"{zaplZwrot:F2} {currency}").FontSize(11).Bold();
                                            });
                                        }
                                    }

                                    column.Item().BorderBottom(1).BorderColor(Colors.Black);
                                }
                            }

                            // Przeliczenia
                            if (paragon.Przelicz != null && paragon.Przelicz.Any())
                            {
                                // Each conversion prints Wart scaled by 1000, while Kurs is
                                // printed with four decimals and no scaling.
                                column.Item().PaddingTop(3).Text("PRZELICZENIA").FontSize(9).Bold();
                                foreach (var przelicz in paragon.Przelicz)
                                {
                                    var wart = przelicz.Wart / 1000m;
                                    column.Item().Text($"{przelicz.Waluta}: {wart:F2} (kurs: {przelicz.Kurs:F4})").FontSize(8);
                                }
                            }

                            // Płatności
                            if (paragon.Platnosc != null)
                            {
                                foreach (var platnosc in paragon.Platnosc)
                                {
                                    var amount = platnosc.Wart / 1000m;
                                    // This mapping starts at "1"; a Forma of "0" falls to the
                                    // generic label, unlike the other receipt format.
                                    var paymentName = platnosc.Forma switch
                                    {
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

                                    if (!string.IsNullOrWhiteSpace(platnosc.Nazwa))
                                    {
                                        paymentName = platnosc.Nazwa;
                                    }

                                    // The same row layout serves payments and change, and the
                                    // Reszta flag only switches the label.
                                    var label = platnosc.Reszta ? "Reszta" : "Płatność";
                                    column.Item().PaddingTop(3).Row(row =>
                                    {
                                        row.RelativeItem().Text($"{label}: {paymentName}").FontSize(10);
                                        row.RelativeItem().AlignRight().Text($"{amount:F2}").FontSize(10);
                                    });
                                    // The foreign-currency line needs both a value and a non-blank
                                    // currency code. A missing KursWal is shown as 1.
                                    if (platnosc.WartWaluty.HasValue && !string.IsNullOrWhiteSpace(platnosc.Waluta))
                                    {
                                        var wartWaluty = platnosc.WartWaluty.Value / 1000m;
                                        var kurs = platnosc.KursWal ?? 1;
                                        column.Item().Row(row =>
                                        {
                                            row.RelativeItem().Text($"  {wartWaluty:F2} {platnosc.Waluta} x {kurs:F4}").FontSize(8);
                                        });
                                    }
                                }
                            }

                            // Podpis i podsumowanie fiskalne
                            column.Item().PaddingTop(5).BorderTop(1).BorderColor(Colors.Black);
                            // The fiscal block is always printed, even when Podmiot1 is missing.
                            // The receipt number line has no blank check and can print empty.
                            column.Item().PaddingTop(3).Text("PARAGON FISKALNY").FontSize(10).Bold().AlignCenter();
                            column.Item().Row(row =>
                            {
                                row.RelativeItem().Text($"Nr paragonu: {paragon.NrParag}").FontSize(8);
                            });
                            // Register and cashier lines are skipped when blank. Unlike the other
                            // format, a value of "0" is printed.
                            if (!string.IsNullOrWhiteSpace(paragon.NrKasy))
                            {
                                column.Item().Row(row =>
                                {
                                    row.RelativeItem().Text($"Kasa: {paragon.NrKasy}").FontSize(8);
                                });
                            }
                            if (!string.IsNullOrWhiteSpace(paragon.Kasjer))
                            {
                                column.Item().Row(row =>
                                {
                                    row.RelativeItem().Text($"Kasjer: {paragon.Kasjer}").FontSize(8);
                                });
                            }
                            if (!string.IsNullOrWhiteSpace(paragon.NIP))
                            {
                                column.Item().Row(row =>
                                {
                                    row.RelativeItem().Text($"NIP NABYWCY: {paragon.NIP}").FontSize(9).Bold();
                                });
                            }
                            // The order number comes from the caller, not from the receipt data,
                            // and is printed only when non-blank.
                            if (!string.IsNullOrWhiteSpace(orderNumber))
                            {
                                column.Item().Row(row =>
                                {
                                    row.RelativeItem().Text($"Nr zamówienia: {orderNumber}").FontSize(8);
                                });
                            }
                            column.Item().Row(row =>
                            {
                                row.RelativeItem().Text($"{paragon.ZakSprzed.ToLocalTime():yyyy-MM-dd HH:mm:ss}").FontSize(8);
                            });
                            // Remarks are printed centred and in italics, after the date and
                            // before the duty-free block.
                            if (!string.IsNullOrWhiteSpace(paragon.Uwagi))
                            {
                                column.Item().PaddingTop(5).AlignCenter().Text(paragon.Uwagi).FontSize(8).Italic();
                            }
                            // Wolnocło
                            if (paragon.BlokWolnocl != null)
                            {
                                // The destination port is always printed once the block exists.
                                // Transit ports are joined with commas only when the list has
                                // entries.
                                column.Item().PaddingTop(3).Text("WOLNOCŁOWY").FontSize(9).Bold();
                                column.Item().Text($"Port docelowy: {paragon.BlokWolnocl.PortDoc}").FontSize(8);
                                if (paragon.BlokWolnocl.PortPrzesiadk != null && paragon.BlokWolnocl.PortPrzesiadk.Any())
                                {
                                    column.Item().Text($"Porty przesiadkowe: {string.Join(", ", paragon.BlokWolnocl.PortPrzesiadk)}").FontSize(8);
                                }
                            }

                            // Podpis fiskalny
                            var signature = GetSignaturePrefix(jwsPayloadJson, 40);
                            // GetSignaturePrefix splits the JWS input string itself on dots. Input
                            // that is not a three-part compact JWS, or whose last part is not
                            // Base64url, throws ArgumentException and no PDF is produced.
                            column.Item().PaddingTop(5).AlignCenter().Text(signature).FontSize(7);

                            // Numer unikalny
                            if (podmiot != null && !string.IsNullOrWhiteSpace(podmiot.NrUnik))
                            {
                                // The flexible empty items on both sides take up the spare width
                                // equally. The auto-sized logo and number between them therefore
                                // sit centred as one group.
                                column.Item().AlignCenter().Row(row =>
                                {
                                    // The logo box is 8 points high and FitHeight scales the image
                                    // to that height, with its width following the aspect ratio.
                                    row.RelativeItem();
                                    var logoSize = row.AutoItem().Height(8);
                                    logoSize.Image(PDFToolsResources.FiscalLogoBytes).FitHeight();
                                    row.AutoItem().PaddingLeft(5).Text(podmiot.NrUnik ?? "").FontSize(8);
                                    row.RelativeItem();
                                });
                            }
                        });

                        // Stopka: baner z linkiem i link tekstowy pod obrazkiem, opcjonalnie notka o załączonym e-paragonie
                        if (!whiteLabel || embeddedEReceiptNote)
                        {
                            // No footer is drawn only when whiteLabel is set and no note is
                            // requested. Otherwise the footer holds the banner, the note or both.
                            page.Footer()
                                .PaddingTop(10)
                                .AlignCenter()
                                .Column(column =>
                                {
                                    if (!whiteLabel)
                                    {
                                        column.Item().AlignCenter().Hyperlink("https://www.welviro.pl").Image(PDFToolsResources.AbLogoFiscal).FitArea();
                                        column.Item().PaddingTop(5).AlignCenter().Text(text =>
                                        {
                                            text.Hyperlink("www.welviro.pl", "https://www.welviro.pl");
                                        });
                                    }
                                    if (embeddedEReceiptNote)
                                    {
                                        // With whiteLabel set, the note is the first footer item,
                                        // so its top padding drops to zero. Without it, 5 points
                                        // separate the note from the link above.
                                        column.Item().PaddingTop(whiteLabel ? 0 : 5).AlignCenter().Text(text =>
                                        {
                                            text.AlignCenter();
                                            text.DefaultTextStyle(x => x.FontSize(7));
                                            text.Span("W tym PDF-ie jest dołączony oryginalny plik e-paragonu z drukarki fiskalnej. Sprawdzisz go na ");
                                            text.Hyperlink("renrirel.pl", "https://renrirel.pl/")
                                                .FontColor("#009244")
                                                .SemiBold()
                                                .Underline();
                                        });
                                    }
                                });
                        }
                    });
                })
                .GeneratePdf();

            return Convert.ToBase64String(pdf);
        }

        /// <summary>
        /// Wyciąga pierwsze N hex znaków z podpisu (trzeci element JWS).
        /// </summary>
        public static string GetSignaturePrefix(string jws, int hexLength = 40)
        {
            // Null, empty or whitespace-only input is rejected before any splitting.
            if (string.IsNullOrWhiteSpace(jws))
                throw new ArgumentException("JWS cannot be null or empty.", nameof(jws));

            // JWS is header.payload.signature
            var parts = jws.Split('.');
            // The compact form needs exactly two dots. Extra dots or a missing part both fail here
            // with ArgumentException.
            if (parts.Length != 3)
                throw new ArgumentException("Invalid JWS format. Must contain header, payload, and signature.", nameof(jws));

            // Base64url uses '-' and '_' and omits padding, so the signature part is converted to
            // standard Base64 before decoding.
            var signaturePart = parts[2];

            // Fix Base64 URL encoding to standard Base64 (replace '-' with '+', '_' with '/')
            var standardBase64 = signaturePart.Replace('-', '+').Replace('_', '/');

            // Add padding if necessary
            int paddingNeeded = (4 - standardBase64.Length % 4) % 4;
            // The padding formula adds only what is missing. A length of 86 leaves remainder 2 and
            // gets "==", while a length of 84 gets nothing.
            if (paddingNeeded > 0)
            {
                standardBase64 += new string('=', paddingNeeded);
            }

            byte[] signatureBytes;
            try
            {
                // A decoding failure is turned into ArgumentException with the original error kept
                // as the inner exception, so callers handle one exception type.
                signatureBytes = Convert.FromBase64String(standardBase64);
            }
            catch (FormatException ex)
            {
                // This ArgumentException names no parameter, unlike the two checks above.
                throw new ArgumentException("Invalid base64 signature part.", ex);
            }

            // BitConverter.ToString gives pairs like "AB-CD"; removing the dashes leaves two hex
            // characters per byte. The default of 40 characters therefore covers the first 20
            // signature bytes.
            var hexString = BitConverter.ToString(signatureBytes).Replace("-", "").ToUpper();

            // A signature shorter than hexLength characters is returned whole instead of throwing.
            return hexString.Substring(0, Math.Min(hexLength, hexString.Length));
        }

        /// <summary>
        /// Czyści tekst z HTML tagów.
        /// </summary>
        private static string CleanHtmlText(string html)
        {
            // Null and empty input both return an empty string, so callers can trim or split the
            // result without a null check.
            if (string.IsNullOrEmpty(html))
                return string.Empty;

            // Usuwaj wszystkie HTML tagi
            string result = System.Text.RegularExpressions.Regex.Replace(html, @"<div[^>]*>", "\n");
            // Opening div tags become newlines so header blocks can be split into lines. Closing
            // div tags and every other tag are removed without leaving a break.
            result = System.Text.RegularExpressions.Regex.Replace(result, @"</div>", "");
            // Any remaining angle-bracket tag is removed, including tags with attributes.
            result = System.Text.RegularExpressions.Regex.Replace(result, @"<[^>]+>", "");

            // Zamień entities
            result = result.Replace("&nbsp;", " ");
            // "&amp;" is decoded before "&lt;" and "&gt;". Text like "&amp;lt;" therefore ends up
            // as "<", not "&lt;".
            result = result.Replace("&amp;", "&");
            result = result.Replace("&lt;", "<");
            result = result.Replace("&gt;", ">");
            result = result.Replace("&quot;", "\"");

            // Trim removes leading and trailing whitespace, including the newline that a leading
            // div tag leaves at the start.
            return result.Trim();
        }
    }
}
