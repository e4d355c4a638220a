/*
 * Decides whether e-receipt link delivery settings can work and, per receipt, whether a link can
 * reach the buyer. Three predicates classify the settings: whether receipts come from an OMS
 * source, whether any non-API source exists, and whether mail routes are configured. Check
 * combines these into blocking problems and warnings, returned together as a
 * LinkConfigurationCheck. CheckReceipt runs Check without the field or series lists, then applies
 * the receipt's own order reference and buyer address. It returns a message only when the link has
 * nowhere to go.
 */
using FenteBex.Printers;
using System.Net.Mail;
namespace FenteBex.MAUI.Shared.Services
{
    /// <summary>Readiness checks for e-receipt link delivery settings.</summary>
    public static class EReceiptLinkConfigurationValidator
    {
        /// <summary>
        /// True only when no ERP provider is set and either the API is off or a token is present;
        /// for example, ERP None with the API on and a blank token gives false.
        /// </summary>
        public static bool HasOmsSource(FiscalUserSettings s) =>
            s.ErpProvider == ErpProviderType.None && (!s.ApiEnabled || !string.IsNullOrWhiteSpace(s.TokenAPI));

        public static bool HasNonApiSource(FiscalUserSettings s) =>
            s.ErpProvider != ErpProviderType.None || HasOmsSource(s);

        /// <summary>
        /// Without an ERP, mail needs an OMS source, an application type other than the excluded
        /// one, and at least one series marked for email. With an ERP, at least one document
        /// creator must be marked for email.
        /// </summary>
        public static bool HasMailRoutes(FiscalUserSettings s) => s.ErpProvider == ErpProviderType.None
            ? HasOmsSource(s) && s.ApplicationType != ApplicationType.Baselinker && s.OMSEmailDeliverySeriesIds.Count > 0
            : s.ERPEmailDeliveryDocumentCreators.Count > 0;

        public static bool IsEmail(string address) => MailAddress.TryCreate(address, out var m) &&
            string.Equals(m.Address, address?.Trim(), StringComparison.OrdinalIgnoreCase);

        public static LinkConfigurationCheck Check(FiscalUserSettings s,
            IReadOnlyList<OmsFieldDefinition> fields = null, IReadOnlyCollection<long> receiptSeries = null)
        {
            var blocking = new List<string>();
            var warnings = new List<string>();
            // With the feature off, both lists stay empty and no other rule is checked.
            if (!s.EReceiptLinkEnabled) return new(blocking, warnings);
            bool hasNonApiSource = HasNonApiSource(s);
            // && binds tighter than ||, so the base URL is required only for the default
            // application type, while a blank token always blocks.
            if (HasOmsSource(s) && (string.IsNullOrWhiteSpace(s.TokenAPI) || s.ApplicationType == default(ApplicationType) && string.IsNullOrWhiteSpace(s.ApiBaseUrl)))
                blocking.Add("Uzupełnij połączenie ze sklepem będącym źródłem paragonów. Sam mail nie wymaga pól na pliki.");
            // Writing to an order field counts only when a non-API source exists to supply the
            // order.
            bool omsWriteActive = s.EReceiptLinkOmsWriteEnabled && hasNonApiSource;
            bool mailActive = HasMailRoutes(s);
            // Blocks when there is a source but neither delivery path. For the excluded
            // application type with no ERP, mail can never be active, so the message points only
            // to the order field.
            if (hasNonApiSource && !omsWriteActive && !mailActive)
                blocking.Add(s.ApplicationType == ApplicationType.Baselinker && s.ErpProvider == ErpProviderType.None
                    ? "Wybierz tekstowe pole zamówienia na link. W Base wiadomość do kupującego wysyła Base — ustaw ją w jego panelu."
                    : "Wybierz, dokąd przekazywać link: mailem lub do pola zamówienia. Wysyłkę mailem ustaw dla serii lub wystawców w Ustawieniach.");

            if (omsWriteActive)
            {
                if (!OmsFieldService.Supports(s.ApplicationType) ||
                    string.IsNullOrWhiteSpace(s.TokenAPI) ||
                    (s.ApplicationType == default(ApplicationType) && string.IsNullOrWhiteSpace(s.ApiBaseUrl)))
                    blocking.Add("Uzupełnij połączenie ze sklepem, do którego ma trafić link.");
                // A non-positive ID blocks, and so does reuse of the file or error field IDs.
                // Without a fetched field list this is only a warning; with one, the field must
                // exist and match the Link role.
                if (s.EReceiptLinkOmsFieldId <= 0)
                    blocking.Add("Wybierz tekstowe pole zamówienia na link do e-paragonu.");
                else if (s.EReceiptLinkOmsFieldId == s.FileExtraFieldIdForVisualisation ||
                    s.EReceiptLinkOmsFieldId == s.FileExtraFieldIdForJSON ||
                    s.EReceiptLinkOmsFieldId == s.ErrorTextFieldId)
                    blocking.Add("Pole na link jest już używane do pliku lub błędu. Wybierz osobne pole tekstowe.");
                else if (fields == null)
                    warnings.Add($"Pole na link: niesprawdzone. Pole zapisane: {s.EReceiptLinkOmsFieldId} — kliknij Przygotuj pola, żeby sprawdzić.");
                else
                {
                    var field = fields.FirstOrDefault(f => f.Id == s.EReceiptLinkOmsFieldId);
                    if (field == null) blocking.Add("Wybrane pole na link nie istnieje w sklepie. Odśwież pola i wybierz inne.");
                    else if (!field.Matches(EReceiptFieldRole.Link)) blocking.Add("Wybrane pole na link nie jest tekstowe. Wybierz pole tekstowe.");
                }
                if (s.ErpProvider != ErpProviderType.None)
                {
                    warnings.Add("Link do pola sklepu trafi tylko dla dokumentów powiązanych z zamówieniem sklepu. Numer dokumentu ERP nie zastępuje numeru zamówienia.");
                    // When ERP invoices skip the OMS upload, they can only be delivered by mail,
                    // so a missing mail route blocks.
                    if (s.ERPSkipOmsUploadForInvoices && !mailActive) blocking.Add("Faktury z ERP pomijają sklep. Ustaw dla ich wystawców wysyłkę mailem lub zmień opcję pomijania sklepu.");
                }
            }

            if (mailActive)
            {
                // The port must be 1–65535, and a password is required only when a user name is
                // set.
                if (string.IsNullOrWhiteSpace(s.EmailSmtpHost) || s.EmailSmtpPort is < 1 or > 65535 || !IsEmail(s.EmailFromAddress) || (!string.IsNullOrWhiteSpace(s.EmailSmtpUser) && string.IsNullOrWhiteSpace(s.EmailSmtpPassword)))
                    blocking.Add("Uzupełnij wysyłkę mailem: serwer, port, adres nadawcy oraz hasło, jeśli serwer wymaga logowania.");
                if (!omsWriteActive && s.ErpProvider != ErpProviderType.None)
                {
                    // Holds the selected creators that are not print-only. Example: selected
                    // {A,B,C}, print-only {C}, email {A} leaves B without a route, which blocks.
                    var printOnly = s.SelectedDocumentCreators.Except(s.ERPPrintOnlyDocumentCreators).ToArray();
                    if (s.SelectedDocumentCreators.Count == 0)
                        blocking.Add("Przy samym mailu wybierz wystawców pobieranych z ERP i włącz mail dla każdego z nich (poza zwykłym wydrukiem).");
                    else if (printOnly.Except(s.ERPEmailDeliveryDocumentCreators).Any())
                        blocking.Add("Włącz wysyłkę mailem dla wszystkich wybranych wystawców e-paragonów albo dodaj odbiornik w sklepie.");
                }
                else if (!omsWriteActive)
                {
                    // A configured SeriesId takes precedence over the passed receiptSeries.
                    // Example: series {1,2,3}, print-only {2}, email {1} leaves 3, which blocks.
                    var series = s.SeriesId > 0 ? new long[] { s.SeriesId } : receiptSeries;
                    if (series == null) warnings.Add("Zakres serii: niesprawdzony. Mail z linkiem dostaną tylko serie zaznaczone do wysyłki mailem; pozostałe wymagają odbiornika w sklepie.");
                    else if (series.Except(s.OMSPrintOnlySeriesIds).Except(s.OMSEmailDeliverySeriesIds).Any())
                        blocking.Add("Włącz mail dla każdej pobieranej serii e-paragonów albo dodaj odbiornik w sklepie.");
                }
                warnings.Add("Adres kupującego jest wymagany na każdym dokumencie wysyłanym mailem. Dokument bez adresu wymaga poprawy.");
            }
            return new(blocking, warnings);
        }

        /// <summary>
        /// Returns null when there is nothing to object to. This includes every case where the
        /// feature, the receipt or the printer's eParagon flag rules the link out, where
        /// PrinterConnectionDetails is null, or where the configuration itself is invalid.
        /// </summary>
        public static string CheckReceipt(FiscalUserSettings s, Printers.Models.Receipt receipt)
        {
            if (!s.EReceiptLinkEnabled || receipt.BypassEParagon || Printers.Models.ReceiptSources.IsIssuedInApp(receipt.Source) ||
                s.PrinterConnectionDetails?.eParagonActive != true ||
                !Check(s).IsValid)
                return null;
            // A null HasOmsOrderReference still allows the write. OrderNumber "123" passes, while
            // "A-12" or "0" does not.
            bool omsWriteRequested = s.EReceiptLinkOmsWriteEnabled && s.EReceiptLinkOmsFieldId > 0 &&
                receipt.HasOmsOrderReference != false && long.TryParse(receipt.OrderNumber, out var orderId) && orderId > 0;
            // With an ERP and invoices skipping the OMS, a receipt carrying a NIP cannot use the
            // field.
            if (omsWriteRequested && s.ErpProvider != ErpProviderType.None && s.ERPSkipOmsUploadForInvoices
                && !string.IsNullOrWhiteSpace(receipt.Nip)) omsWriteRequested = false;
            if (!omsWriteRequested && !(receipt.EmailDelivery && IsEmail(receipt.BuyerEmail)))
                return "Nie można przekazać linku: uzupełnij adres mailowy kupującego i trasę wysyłki albo powiązanie z zamówieniem sklepu. Paragon nie został wystawiony.";
            return null;
        }
    }
}
