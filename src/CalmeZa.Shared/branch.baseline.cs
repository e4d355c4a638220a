/*
 * Splits free-text invoice addresses into street, house and flat parts, and defines the order,
 * invoice, delivery, product and address shapes handed to the ERP side. ErpAddress.FromInvoiceData
 * runs InvoiceData.InvoiceAddress through AddressParser.Split, copies the other invoice fields,
 * and its formatting methods rebuild one-line text from those parts. The utilities check that a
 * product line carries the identifier its lookup mode needs, build normalised product keys with
 * trimmed and symbol fallbacks, reduce text to characters Windows-1250 can encode, and announce
 * alert changes through an event. Small helpers rename dictionary keys and read enum attributes.
 */
namespace CalmeZa.Shared {
    public static class AddressParser {
        /// <summary>
        /// Returns three empty strings for null or blank input; house and flat are filled only when
        /// the final token looks like a number. Example: "ul. Długa 21 m. 41" becomes "ul. Długa
        /// 21/41", tokens are "ul.", "Długa", "21/41", the last matches NumberToken, so the result
        /// is ("ul. Długa", "21", "41").
        /// </summary>
        public static (string Street, string HouseNumber, string FlatNumber) Split(string? address) {
            if (string.IsNullOrWhiteSpace(address)) return ("", "", "");

            // Normalise flat notations BEFORE splitting the trailing number so a polish
            // "21 m. 41" / "21 m 41" splits into street + "21/41" instead of dropping "41".
            // The flat marker ("m.", "m", "lok.", "mieszk.") must be preceded by a number
            // (it always appears between the street number and the flat number); the street
            // itself stays unchanged.
            var normalised = FlatSeparator.Replace(address.Trim(), "/");
            // Tokens are split only on spaces and commas, so tabs or line breaks must be folded
            // into single spaces here or they would stay inside tokens and inside the street
            // returned by the no-number branch.
            normalised = System.Text.RegularExpressions.Regex.Replace(normalised, @"\s+", " ");

            // Commas act as separators and vanish from the street, e.g. "Długa, 5" gives tokens
            // "Długa" and "5".
            var tokens = normalised.Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries);
            // Commas alone leave no token, so tokens[^1] below would run past the array.
            if (tokens.Length == 0) return ("", "", "");
            // Strips a trailing dot before matching, so "12a." is read as house "12a".
            var last = tokens[^1].Trim(',', '.');

            // A trailing word such as "Rynek" yields ("Rynek", "", ""), with the whole normalised
            // text as the street.
            if (!NumberToken.IsMatch(last))
                return (normalised.Trim(' ', ','), "", "");

            // When the address is a bare number like "12", no tokens remain and the street is
            // empty.
            var street = string.Join(" ", tokens[..^1]).Trim(' ', ',');
            // Only "/" separates house from flat; a hyphen stays inside the house, so "5-7" gives
            // house "5-7" and "21/41/2" gives house "21" and flat "41/2".
            var parts = last.Split('/', StringSplitOptions.RemoveEmptyEntries);
            var house = parts.Length > 0 ? parts[0] : "";
            var flat = parts.Length > 1 ? string.Join("/", parts[1..]) : "";
            return (street, house, flat);
        }

        /// <summary>
        /// Matches digits with at most one trailing letter, followed by any number of "/" or "-"
        /// groups of the same shape: "12", "12a", "21/41" and "5-7" match, "a12" and "12ab" do not.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex NumberToken =
            new(@"^\d+[a-zA-Z]?(?:[/\-]\d+[a-zA-Z]?)*$", System.Text.RegularExpressions.RegexOptions.Compiled);

        /// <summary>
        /// Replaces a flat marker with "/" only when a digit (optionally followed by one letter) comes before it and a letter or digit
        /// follows after whitespace. For example, "21 m. 41" and "21 lok 41" both become "21/41". A
        /// street name containing "m" is never touched, because no digit precedes it.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex FlatSeparator = new(
            @"(?<=\d[A-Za-z]?)\s*(?:m|lok|mieszk|mieszkanie|lokal)\.?\s+(?=[\dA-Za-z])",
            System.Text.RegularExpressions.RegexOptions.Compiled | System.Text.RegularExpressions.RegexOptions.IgnoreCase);
    }
}
namespace CalmeZa.Shared {
    /// <summary>
    /// Holds address parts as separate strings that start as "", and its formatting methods join
    /// only the non-blank parts, so no stray separators appear.
    /// </summary>
    public class ErpAddress {
        public string CompanyOrFullName() {
            // A non-blank company always wins over the person's name; both are trimmed.
            return string.IsNullOrWhiteSpace(Company) ? FullName.Trim() : Company.Trim();
        }

        /// <summary>
        /// House "12" and flat "3" give "12/3"; a blank flat gives just "12".
        /// </summary>
        public string HouseWithFlatNumber() {
            return string.IsNullOrWhiteSpace(FlatNumber)
                ? HouseNumber.Trim()
                : HouseNumber.Trim() + "/" + FlatNumber.Trim();
        }

        public string StreetWithNumbers() {
            // Street "Długa" and "12/3" give "Długa 12/3"; a blank street gives "12/3" with no
            // leading space.
            return string.Join(" ", new[] { Street.Trim(), HouseWithFlatNumber() }.Where(x => !string.IsNullOrWhiteSpace(x)));
        }

        /// <summary>
        /// Produces, for example, "Długa 12/3, 00-001 Warszawa"; with no street it is just "00-001
        /// Warszawa". CountryCode, State and AddressAddition are not part of the line.
        /// </summary>
        public string FullAddressLine() {
            var tail = string.Join(" ", new[] { PostCode.Trim(), City.Trim() }.Where(x => !string.IsNullOrWhiteSpace(x)));
            return string.Join(", ", new[] { StreetWithNumbers(), tail }.Where(x => !string.IsNullOrWhiteSpace(x)));
        }

        /// <summary>
        /// A null invoice gives an address with every part empty. Null invoice fields become "",
        /// and Phone, Email, State and AddressAddition keep their "" defaults.
        /// </summary>
        public static ErpAddress FromInvoiceData(InvoiceData? data) {
            if (data == null) return new ErpAddress();
            var split = AddressParser.Split(data.InvoiceAddress);
            return new ErpAddress {
                FullName = data.InvoiceFullname ?? "",
                Company = data.InvoiceCompany ?? "",
                Nip = data.Nip ?? "",
                Street = split.Street,
                HouseNumber = split.HouseNumber,
                FlatNumber = split.FlatNumber,
                PostCode = data.InvoicePostcode ?? "",
                City = data.InvoiceCity ?? "",
                CountryCode = data.InvoiceCountryCodeIso2 ?? ""
            };
        }

        public string FullName { get; set; } = "";
        public string Company { get; set; } = "";
        public string Nip { get; set; } = "";
        public string Street { get; set; } = "";
        public string HouseNumber { get; set; } = "";
        public string FlatNumber { get; set; } = "";
        public string AddressAddition { get; set; } = "";
        public string PostCode { get; set; } = "";
        public string City { get; set; } = "";
        public string State { get; set; } = "";
        public string CountryCode { get; set; } = "";
        public string Phone { get; set; } = "";
        public string Email { get; set; } = "";
    }
}
namespace CalmeZa.Shared {
    /// <summary>
    /// Carries one order's data between steps and has no behaviour of its own.
    /// </summary>
    public class ErpOrder {
        public long OrderId { get; set; }
        public long StatusId { get; set; }
        /// <summary>
        /// Has no initializer, so it is null until a caller assigns a list.
        /// </summary>
        public List<ProductData> Products { get; set; }
        public InvoiceData? Invoice { get; set; }
        public DeliveryData? Delivery { get; set; }
        /// <summary>
        /// A public field, not a property, created empty so entries can be added without a null
        /// check.
        /// </summary>
        public Dictionary<string, string?> Tags = new();
        public string? Currency { get; set; }
        public string? PaymentMethod { get; set; }
        public string? PhoneNumber { get; set; }
        public string? OrderSourceWithId { get; set; }
        public string? OrderSourceNumber { get; set; }
        public string? Comments { get; set; }
        public string? OrderSourceWithName { get; set; }
        public string? ShippingNumber { get; set; }
        public decimal OrderTotal { get; set; }
        public int DocumentCategory { get; set; }
        public int CashRegistry { get; set; }
        public string? DocumentNumberExtension { get; set; }
        public string? Email { get; set; }
        /// <summary>
        /// Uses the same InvoiceData shape as Invoice.
        /// </summary>
        public InvoiceData? ReceiverData { get; set; }
        public string? DocumentSigner { get; set; }
        public string? PaymentId { get; set; }
        public string? AdditionalFieldCustomField { get; set; }
        public string? AdditionalFieldCustomField2 { get; set; }
        public string? AdditionalFieldCustomField3 { get; set; }
        public string? AdditionalFieldCustomField4 { get; set; }
        public string? Login { get; set; }
        public string? CustomerIdFromOMSExtraField { get; set; }
        public string? InvoiceTypeFromExtraField { get; set; }
        /// <summary>
        /// Only code in this assembly can set it; other callers can only read it.
        /// </summary>
        public DateTime? SalesDateExtraField { get; internal set; }
        public bool DontUpdateCustomerFromMapping { get; set; }
        public string? OmsZkIdFromExtraField { get; set; }
        public string? PaymentIdFromExtraField { get; set; }
        public bool IsCod { get; set; }
        public string? PickupPointCode { get; set; }
        public string? PickupPointAddress { get; set; }

        public ErpAddress? DeliveryAddress { get; set; }

        public ErpAddress? BillingAddress { get; set; }

        public string? ForcedCustomerSymbol { get; set; }

        public bool OverwriteZkNotes { get; set; }
    }
}
namespace CalmeZa.Shared {
    /// <summary>
    /// Declared with an empty primary constructor; DeliveryMethod has no initializer and stays null
    /// until set, while IsSet is a flag separate from the price and method values.
    /// </summary>
    public class DeliveryData() {
        public bool IsSet { get; set; }
        public decimal DeliveryPrice { get; set; } = 0M;
        public string DeliveryMethod { get; set; }
        public decimal Quantity { get; set; }
        public decimal? TaxRate { get; set; }
    }
}
namespace CalmeZa.Shared {
    public class InvoiceData {
        public string? FullNumber { get; set; }
        public string? CorrectiveNumber { get; set; }
        public long Id { get; set; }
        public string? Nip { get; set; }
        public string? InvoiceCountryCodeIso2 { get; set; }
        public string? InvoiceCompany { get; set; }
        public string? InvoiceFullname { get; set; }
        public string? InvoiceAddress { get; set; }
        public string? InvoicePostcode { get; set; }
        public string? InvoiceCity { get; set; }
        public decimal ExchangeRate { get; set; }
        public DateTime ExchangeDate { get; set; }
        public DateTime? SaleDate { get; set; }
        public string? ExchangeCurrency { get; set; }
        public string? AdditionalInfo { get; set; }
        public long SeriesId { get; set; }
        public long? OriginalSeriesId { get; set; }
        /// <summary>
        /// True when any of address, postcode or city is non-empty; whitespace-only text counts as
        /// present here, unlike AddressParser.Split, which treats blank text as empty.
        /// </summary>
        public bool AddressExists => !string.IsNullOrEmpty(InvoiceAddress) || !string.IsNullOrEmpty(InvoicePostcode) || !string.IsNullOrEmpty(InvoiceCity);
    }
}
namespace CalmeZa.Shared {
    public static class DictionaryHelper {
        /// <summary>
        /// Renames or updates an entry. oldKey is removed only when it is non-null and differs from
        /// newKey ignoring case; the indexer then adds or overwrites newKey, so a duplicate newKey
        /// never throws. When the keys differ only by case, the old entry is not removed.
        /// </summary>
        public static void AddOrModifyEntry<TValue>(this Dictionary<string, TValue> dictionary, string? oldKey, string newKey, TValue value) {
            if ((oldKey != null) && !oldKey.Equals(newKey, StringComparison.InvariantCultureIgnoreCase)) {
                dictionary.Remove(oldKey);
            }
            dictionary[newKey] = value;
        }
    }
}
namespace CalmeZa.Shared {
    public static class EnumHelper {
        public static T? GetAttribute<T>(this Enum value) where T : Attribute? {
            // value must be a named member of its enum: GetMember with the ToString text must
            // return at least one member, or indexing [0] throws. Only attributes declared
            // directly on that member are read, with no inheritance.
            var attributes = (value.GetType().GetMember(value.ToString())[0].GetCustomAttributes(typeof(T), false));

            // With several attributes of type T, the first returned is used; none gives null.
            return attributes.Length <= 0 ? default : (T?)attributes[0];
        }

        public static string GetDescription(this Enum value) {
            var attribute = GetAttribute<System.ComponentModel.DescriptionAttribute>(value);

            // Falls back to the member name when the member has no DescriptionAttribute.
            return attribute == null ? value.ToString() : attribute.Description;
        }
    }
}
namespace CalmeZa.Shared {
    /// <summary>
    /// One order line; Sku and Name have no initializers and start as null.
    /// </summary>
    public class ProductData {
        public long LineId { get; set; }
        public string Sku { get; set; }
        public string? Ean { get; set; }
        public decimal GrossPrice { get; set; }
        public decimal Quantity { get; set; }
        public string Name { get; set; }
        public decimal TaxRate { get; set; }
        public string? PositionDescription { get; set; }
    }
}
namespace CalmeZa.Shared.Utilities {
    /// <summary>
    /// Holds a single current alert. SetAlert replaces type and message and shows the alert;
    /// DismissAlert only hides it and keeps the last type and message. Both raise
    /// NotificationUpdated afterwards, so handlers read the new state from the properties.
    /// </summary>
    public class NotificationService {
        public string AlertType { get; private set; } = "";
        public string AlertMessage { get; private set; } = "";
        public bool ShouldShow { get; private set; }

        public event NotificationUpdatedEventHandler? NotificationUpdated;

        public void SetAlert(string type, string message) {
            AlertType = type;
            AlertMessage = message;
            ShouldShow = true;
            // Handlers run synchronously on the caller's thread; with no subscribers nothing is
            // raised.
            NotificationUpdated?.Invoke(this, new NotificationUpdatedEventArgs());
        }

        public void DismissAlert() {
            ShouldShow = false;
            NotificationUpdated?.Invoke(this, new NotificationUpdatedEventArgs());
        }
    }
}
namespace CalmeZa.Shared.Utilities {
    /// <summary>
    /// Carries no data; listeners read the state from the sending NotificationService.
    /// </summary>
    public class NotificationUpdatedEventArgs();
}
namespace CalmeZa.Shared.Utilities {
    public static class ProductKey {
        /// <summary>
        /// Normalises an identifier used for product lookup. When
        /// <paramref name="trimEdges"/> is true (product mapping "Usuwaj spacje z krawędzi SKU/EAN")
        /// leading/trailing spaces are removed.
        /// </summary>
        public static string Normalize(string? key, bool trimEdges)
            => trimEdges ? (key?.Trim() ?? string.Empty) : (key ?? string.Empty);

        /// <summary>True when the identifier carries spaces at its edges (worth a trimmed retry).</summary>
        public static bool HasEdgeWhitespace(string? key)
            => !string.IsNullOrEmpty(key) && key.Trim().Length != key.Length;

        /// <summary>
        /// Trimmed variants of the raw identifiers, excluding blanks and anything already present.
        /// Empty when <paramref name="trimEdges"/> is off.
        /// </summary>
        public static string[] TrimmedFallbacks(IEnumerable<string?> identifiers, bool trimEdges) {
            // With trimming off there are no fallbacks to try, so an empty array is returned.
            if (!trimEdges) return Array.Empty<string>();
            // Materialised once so the input is enumerated a single time and the Contains check
            // below sees every original value. Example: " ABC", "ABC", "X " trim to "ABC", "ABC",
            // "X"; "ABC" already exists, so only "X" is returned. Contains is an exact,
            // case-sensitive comparison.
            var originals = identifiers.ToList();
            return originals
                .Select(x => Normalize(x, true))
                .Where(x => x.Length > 0 && !originals.Contains(x))
                .Distinct()
                .ToArray();
        }

        /// <summary>
        /// Variant (catalog number) key. SKU-first, optionally
        /// falling back to the symbol when the SKU is empty or has no matching goods variant in ERP.
        /// </summary>
        public static string VariantKey(string? catalogNumber, string? symbol, bool symbolFallback, bool trimEdges, Func<string, bool> existsInErp) {
            // The catalog number is upper-cased before optional trimming. With symbolFallback off,
            // this value is returned unchecked, even when empty or absent from the ERP.
            var sku = Normalize(catalogNumber?.ToUpper(), trimEdges);
            // An empty SKU skips the existsInErp call, so the delegate runs at most twice per
            // call.
            if (!symbolFallback || (sku.Length > 0 && existsInErp(sku)))
                return sku;

            var sym = Normalize(symbol?.ToUpper(), trimEdges);
            // Example with trimming and fallback on: catalog " ab1 " and symbol "s1" give "AB1";
            // if "AB1" is missing and "S1" exists, the result is "S1", otherwise "AB1".
            return sym.Length > 0 && existsInErp(sym) ? sym : sku;
        }
    }
}
namespace CalmeZa.Shared.Utilities {
    public static class ProductMappingValidation {
        /// <summary>
        /// SKU and AF need a non-blank sku, EAN needs an ean, SKU_EAN and EAN_SKU need either one,
        /// and any other lookup mode always passes. On failure it throws InvalidOperationException
        /// naming the line, or a fallback text when productName is null, and the missing
        /// identifier.
        /// </summary>
        public static void RequireProductIdentifier(CalmeZa.Shared.UserInfo.SettingsEnums.ProductLookupEnum lookup, string? sku, string? ean, string? productName = null) {
            var present = lookup switch {
                CalmeZa.Shared.UserInfo.SettingsEnums.ProductLookupEnum.SKU or CalmeZa.Shared.UserInfo.SettingsEnums.ProductLookupEnum.AF => !string.IsNullOrWhiteSpace(sku),
                CalmeZa.Shared.UserInfo.SettingsEnums.ProductLookupEnum.EAN => !string.IsNullOrWhiteSpace(ean),
                CalmeZa.Shared.UserInfo.SettingsEnums.ProductLookupEnum.SKU_EAN or CalmeZa.Shared.UserInfo.SettingsEnums.ProductLookupEnum.EAN_SKU => !string.IsNullOrWhiteSpace(sku) || !string.IsNullOrWhiteSpace(ean),
                _ => true,
            };
            if (present) return;

            // Reached only on failure; the label names the identifier the selected mode needed.
            var label = lookup switch {
                CalmeZa.Shared.UserInfo.SettingsEnums.ProductLookupEnum.EAN => "EAN",
                CalmeZa.Shared.UserInfo.SettingsEnums.ProductLookupEnum.AF => "SKU używane do mapowania na pole własne Subiekta",
                CalmeZa.Shared.UserInfo.SettingsEnums.ProductLookupEnum.SKU_EAN or CalmeZa.Shared.UserInfo.SettingsEnums.ProductLookupEnum.EAN_SKU => "SKU i EAN",
                _ => "SKU",
            };
            throw new InvalidOperationException($"Pozycja „{productName ?? "bez nazwy"}”: puste {label}. Uzupełnij wybrany identyfikator przed wystawieniem dokumentu.");
        }

        /// <summary>
        /// Throws InvalidOperationException when the shipping SKU is null, empty or whitespace.
        /// </summary>
        public static void RequireShippingIdentifier(string? sku) {
            if (string.IsNullOrWhiteSpace(sku))
                throw new InvalidOperationException("Puste SKU transportu. Uzupełnij mapowanie wybranej dostawy albo domyślne SKU transportu przed wystawieniem dokumentu.");
        }

        /// <summary>
        /// Throws InvalidOperationException when the custom field name is null, empty or
        /// whitespace.
        /// </summary>
        public static void RequireAdditionalField(string? fieldName) {
            if (string.IsNullOrWhiteSpace(fieldName))
                throw new InvalidOperationException("Wybrano mapowanie na pole własne Subiekta, ale nie wskazano pola. Uzupełnij konfigurację mapowania.");
        }
    }
}
namespace CalmeZa.Shared.Utilities {
    /// <summary>
    /// Rewrites text so every remaining character can be encoded in Windows-1250, keeping what
    /// already encodes and replacing or dropping the rest.
    /// </summary>
    public static class TransliterationHelper {
        /// <summary>
        /// Keyed by Unicode code point (Rune.Value) and consulted only for runes Windows-1250
        /// cannot encode; entries mapped to "" remove the character.
        /// </summary>
        private static readonly Dictionary<int, string> ManualMap = new() {
            // Cyrillic → Polish
            { 0x0410, "A" }, { 0x0411, "B" }, { 0x0412, "V" }, { 0x0413, "G" }, { 0x0414, "D" },
            { 0x0415, "E" }, { 0x0401, "Yo" }, { 0x0416, "Zh" }, { 0x0417, "Z" }, { 0x0418, "I" },
            { 0x0419, "Y" }, { 0x041A, "K" }, { 0x041B, "L" }, { 0x041C, "M" }, { 0x041D, "N" },
            { 0x041E, "O" }, { 0x041F, "P" }, { 0x0420, "R" }, { 0x0421, "S" }, { 0x0422, "T" },
            { 0x0423, "U" }, { 0x0424, "F" }, { 0x0425, "Kh" }, { 0x0426, "Ts" }, { 0x0427, "Ch" },
            { 0x0428, "Sh" }, { 0x0429, "Sch" }, { 0x042A, "" }, { 0x042B, "Y" }, { 0x042C, "" },
            { 0x042D, "E" }, { 0x042E, "Yu" }, { 0x042F, "Ya" },
            { 0x0430, "a" }, { 0x0431, "b" }, { 0x0432, "v" }, { 0x0433, "g" }, { 0x0434, "d" },
            { 0x0435, "e" }, { 0x0451, "yo" }, { 0x0436, "zh" }, { 0x0437, "z" }, { 0x0438, "i" },
            { 0x0439, "y" }, { 0x043A, "k" }, { 0x043B, "l" }, { 0x043C, "m" }, { 0x043D, "n" },
            { 0x043E, "o" }, { 0x043F, "p" }, { 0x0440, "r" }, { 0x0441, "s" }, { 0x0442, "t" },
            { 0x0443, "u" }, { 0x0444, "f" }, { 0x0445, "kh" }, { 0x0446, "ts" }, { 0x0447, "ch" },
            { 0x0448, "sh" }, { 0x0449, "sch" }, { 0x044A, "" }, { 0x044B, "y" }, { 0x044C, "" },
            { 0x044D, "e" }, { 0x044E, "yu" }, { 0x044F, "ya" },
            // Greek → Polish
            { 0x0391, "A" }, { 0x0392, "V" }, { 0x0393, "G" }, { 0x0394, "D" }, { 0x0395, "E" },
            { 0x0396, "Z" }, { 0x0397, "I" }, { 0x0398, "Th" }, { 0x0399, "I" }, { 0x039A, "K" },
            { 0x039B, "L" }, { 0x039C, "M" }, { 0x039D, "N" }, { 0x039E, "X" }, { 0x039F, "O" },
            { 0x03A0, "P" }, { 0x03A1, "R" }, { 0x03A3, "S" }, { 0x03A4, "T" }, { 0x03A5, "Y" },
            { 0x03A6, "F" }, { 0x03A7, "Ch" }, { 0x03A8, "Ps" }, { 0x03A9, "O" },
            { 0x03B1, "a" }, { 0x03B2, "v" }, { 0x03B3, "g" }, { 0x03B4, "d" }, { 0x03B5, "e" },
            { 0x03B6, "z" }, { 0x03B7, "i" }, { 0x03B8, "th" }, { 0x03B9, "i" }, { 0x03BA, "k" },
            { 0x03BB, "l" }, { 0x03BC, "m" }, { 0x03BD, "n" }, { 0x03BE, "x" }, { 0x03BF, "o" },
            { 0x03C0, "p" }, { 0x03C1, "r" }, { 0x03C3, "s" }, { 0x03C2, "s" }, { 0x03C4, "t" },
            { 0x03C5, "y" }, { 0x03C6, "f" }, { 0x03C7, "ch" }, { 0x03C8, "ps" }, { 0x03C9, "o" },
            // Romanian: comma below variants (not covered by CP1250 as precomposed)
            { 0x0219, "s" }, { 0x0218, "S" }, { 0x021B, "t" }, { 0x021A, "T" },
            // Typographic characters not in CP1250
            { 0x201D, "\"" }, { 0x201C, "\"" }, { 0x201E, "\"" }, { 0x2013, "-" },
            { 0x2014, "-" }, { 0x2026, "..." }, { 0x00A9, "(C)" }, { 0x00AE, "(R)" },
            { 0x2122, "(TM)" },
        };

        /// <summary>
        /// Each rune that encodes is kept. Otherwise its replacement text is checked rune by rune,
        /// and only encodable pieces are appended, so anything without a usable replacement is
        /// dropped and the result can be shorter than the input.
        /// </summary>
        public static string TransliterateToWindows1250(this string input) {
            // ExceptionFallback makes GetBytes throw instead of substituting a placeholder, which
            // is what CanEncode relies on. On .NET Core and later, code page 1250 is available
            // only after CodePagesEncodingProvider has been registered; otherwise GetEncoding
            // throws.
            var encoding = System.Text.Encoding.GetEncoding(
                1250,
                System.Text.EncoderFallback.ExceptionFallback,
                System.Text.DecoderFallback.ExceptionFallback);

            var sb = new System.Text.StringBuilder();
            // Iterating runes keeps surrogate pairs together, so a character outside the Basic
            // Multilingual Plane is tested and replaced as one unit.
            foreach (System.Text.Rune rune in input.EnumerateRunes()) {
                if (CanEncode(rune, encoding)) {
                    sb.Append(rune.ToString());
                    continue;
                }

                foreach (System.Text.Rune successor in TransliterateRune(rune).EnumerateRunes()) {
                    if (CanEncode(successor, encoding))
                        sb.Append(successor.ToString());
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Encodability is tested by attempting the conversion; any exception counts as not
        /// encodable.
        /// </summary>
        private static bool CanEncode(System.Text.Rune rune, System.Text.Encoding encoding) {
            try {
                encoding.GetBytes(rune.ToString());
                return true;
            } catch {
                return false;
            }
        }

        private static string TransliterateRune(System.Text.Rune rune) {
            // Manual table takes precedence (covers Cyrillic, Greek, etc.)
            if (ManualMap.TryGetValue(rune.Value, out var mapped))
                return mapped;

            // Canonical decomposition splits a letter from its accents; for example "ã" becomes
            // "a" plus a combining tilde, and only "a" is kept below.
            var normalized = rune.ToString().Normalize(System.Text.NormalizationForm.FormD);
            var sb = new System.Text.StringBuilder();
            foreach (char ch in normalized) {
                if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(ch) != System.Globalization.UnicodeCategory.NonSpacingMark)
                    sb.Append(ch);
            }
            return sb.Length > 0 ? sb.ToString() : "";
        }
    }
}
namespace CalmeZa.Shared.UserInfo {
    /// <summary>
    /// Pairs a label and optional example with delegates that read and write a field name on an
    /// AddressCustomFieldsMapping and compute the field's value from an address and its order; all
    /// members are fixed at construction.
    /// </summary>
    public class AddressCustomFieldDescriptor {
        public AddressCustomFieldDescriptor(AddressScopeEnum scope, string label, Func<AddressCustomFieldsMapping, string?> getFieldName, Action<AddressCustomFieldsMapping, string> setFieldName, Func<ErpAddress, ErpOrder, string> getValue, string example = "") {
            Scope = scope;
            Label = label;
            GetFieldName = getFieldName;
            SetFieldName = setFieldName;
            GetValue = getValue;
            Example = example;
        }

        public AddressScopeEnum Scope { get; }
        public string Label { get; }
        public string Example { get; }
        public Func<AddressCustomFieldsMapping, string?> GetFieldName { get; }
        public Action<AddressCustomFieldsMapping, string> SetFieldName { get; }
        public Func<ErpAddress, ErpOrder, string> GetValue { get; }
    }
}
