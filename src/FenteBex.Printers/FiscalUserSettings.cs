using FenteBex.Printers.Attributes;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace FenteBex.Printers
{
    public class FiscalUserSettings
    {
        /// <summary>
        /// Added to the next midnight to give the pause end. It also sets how long after midnight
        /// the previous day's pause stays in force.
        /// </summary>
        public static readonly TimeSpan DailyReportPauseEndMargin = TimeSpan.FromMinutes(1);

        //api
        [SecretSetting(SecretSettingKind.Secret)]
        public string TokenAPI { get; set; } = "";

        public string ApiBaseUrl { get; set; } = "";

        public int GetReceiptsIntervalInSecconds { get; set; } = 3;
        public int ApiLimitPerMinute { get; set; } = 60;

        /// <summary>
        /// Minimum margin reserved for receipt requests in the API rate-limit window.
        /// Monitoring / health-check requests are only allowed when remaining credits
        /// exceed this value. Default: 40 (they can use at most 20 of the 60-per-minute budget).
        /// </summary>
        public int ApiReceiptReservePerMinute { get; set; } = 40;

        [Key]
        public int Id { get; set; }

        [SecretSetting(SecretSettingKind.Secret)]
        public string LicenseKey { get; set; } = "";

        public int SeriesId { get; set; }

        public bool StoreInDatabase { get; set; } = true;

        public bool StoreImagesInDatabase { get; set; } = true;

        public bool BlockSecondReceiptForSameOrder { get; set; } = true;

        public bool PrintOnlyOneReceipt { get; set; }

        public int FileExtraFieldIdForVisualisation { get; set; } = 0;
        public int FileExtraFieldIdForJSON { get; set; } = 0;

        public string DbServer { get; set; } = "";

        public string DbName { get; set; } = "";

        public string DbUser { get; set; } = "";

        [SecretSetting(SecretSettingKind.Secret)]
        public string DbPassword { get; set; } = "";

        public List<string> SelectedDocumentCreators { get; set; } = new List<String>();

        public List<int> SelectedWarehouseIds { get; set; } = new List<int>();

        public List<int> SelectedDocumentTypes { get; set; } = new List<int>();

        public BaselinkerEparagonTarget BaselinkerEparagonTarget { get; set; }

        public bool BaselinkerMarkErpReceipts { get; set; } = false;

        public int ErrorStatus { get; set; }

        public int SuccessStatus { get; set; }

        [NotMapped]
        public PrinterConnectionDetails? PrinterConnectionDetails { get; set; }

        public int StoreInDatabaseForDays { get; set; } = 0;

        public bool PdfClassicEngine { get; set; }

        public ReceiptFooterOption FooterType { get; set; }

        public bool AddPtuLetter { get; set; }

        /// <summary>
        /// Forces the use of A or B stawka VAT (in comparison to the calculated value of the article's tax rate)
        /// </summary>
        public bool Always23Vat { get; set; } = false;

        public bool DontUpdateNumberInOms { get; set; } = false;

        public bool AddSkuToName { get; set; } = false;

        public string ERPOrderNumberSeparator { get; set; } = "";

        public bool VatExempt { get; set; } = false;

        public bool PosDefaultPaperReceipt { get; set; }

        public ApplicationType ApplicationType { get; set; }

        public bool StartFiscalization { get; set; } = false;

        public int ErrorTextFieldId { get; set; }

        public ErpProviderType ErpProvider { get; set; }

        public bool WindowsAuth { get; set; }

        //subiekt
        public bool ERPGetOrderNumberFromNotes { get; set; }

        public bool ERPStripNonNumericFromOrderNumber { get; set; }

        public bool ERPSkipInvoicesWithNip { get; set; }

        public DateTime? ERPNipReceiptsFrom { get; set; }

        public bool ERPSkipOmsUploadForInvoices { get; set; }

        public bool ERPSkipWdtAndOssInvoices { get; set; } = true;

        public bool SubiektMarkInvoicesAsFP { get; set; }

        public bool SubiektDetectPackagingByProductType { get; set; }

        public List<string> PackagingSkuPrefixes { get; set; } = new List<string>();

        public List<string> PackagingNamePrefixes { get; set; } = new List<string>();

        public bool ApiEnabled { get; set; }

        public bool ApiRequireKey { get; set; } = true;

        public bool EparagonUseBackupServer { get; set; }

        //planowanie
        public bool DailyReportEnabled { get; set; } = false;

        public TimeSpan DailyReportTime { get; set; } = new TimeSpan(23, 00, 00);

        public List<DayOfWeek> DailyReportDays { get; set; } = new List<DayOfWeek>();

        public bool DailyReportOnlyIfDocumentsFiscalized { get; set; }

        /// <summary>
        /// When enabled, receipt fiscalization is paused from the latest scheduled daily report
        /// of the day until <see cref="DailyReportPauseEndMargin"/> past the following midnight.
        /// </summary>
        public bool PauseFiscalizationAfterDailyReport { get; set; }

        public bool DailyReportPrintIfMissed { get; set; }

        /// <summary>
        /// Time at which the paused fiscalization was last resumed. When it falls after the
        /// latest scheduled daily report, the pause window starts from this time instead.
        /// </summary>
        public DateTime? PauseAfterDailyReportResumedAt { get; set; }

        /// <summary>
        /// When true, SQL polling is idle during the configured quiet window.
        /// </summary>
        public bool SqlQuietHoursEnabled { get; set; }

        public TimeSpan SqlQuietHoursStart { get; set; } = new TimeSpan(1, 0, 0);

        public TimeSpan SqlQuietHoursEnd { get; set; } = new TimeSpan(3, 0, 0);

        /// <summary>
        /// Returns true when <paramref name="now"/>'s time-of-day falls inside the configured
        /// quiet window. Wrap-around (start > end, e.g. 23:00 → 02:00) is supported.
        /// </summary>
        public bool IsInSqlQuietWindow(DateTime now)
        {
            if (SqlQuietHoursEnabled == false)
                return false;

            // Equal start and end are treated as an empty window, not as the whole day.
            if (SqlQuietHoursStart == SqlQuietHoursEnd)
                return false;

            var t = now.TimeOfDay;
            // The start is inclusive and the end exclusive, in both branches.
            if (SqlQuietHoursStart < SqlQuietHoursEnd)
                return t >= SqlQuietHoursStart && t < SqlQuietHoursEnd;

            // Start is after end, so the window spans midnight. With 23:00–02:00, both 23:30 and
            // 01:00 match, while 02:00 does not.
            return t >= SqlQuietHoursStart || t < SqlQuietHoursEnd;
        }

        /// <summary>
        /// Returns the latest scheduled daily report occurrence that is not later than
        /// <paramref name="now"/>, looking back at most one week.
        /// </summary>
        public DateTime? GetLastScheduledDailyReportOccurrence(DateTime now)
        {
            // With no report days configured there is no occurrence, which also disables the pause
            // window.
            if (DailyReportDays == null || DailyReportDays.Count == 0)
                return null;

            // Looking back 0 through 7 days covers the case where the only scheduled weekday is
            // today but its time has not yet come. The same weekday a week earlier is then
            // returned.
            for (int daysBack = 0; daysBack <= 7; daysBack++)
            {
                DateTime day = now.Date.AddDays(-daysBack);
                if (!DailyReportDays.Contains(day.DayOfWeek))
                    continue;

                DateTime occurrence = day + DailyReportTime;
                // On the current day the scheduled time may still be ahead of now. Such a day is
                // skipped and the search moves back, which only matters when daysBack is 0.
                if (occurrence <= now)
                    return occurrence;
            }

            return null;
        }

        /// <summary>
        /// Returns the pause window for the day of <paramref name="now"/>, or null when no
        /// daily report was scheduled earlier that day.
        /// </summary>
        public DailyReportPauseWindow? GetDailyReportPauseWindow(DateTime now)
        {
            if (!PauseFiscalizationAfterDailyReport || !DailyReportEnabled)
                return null;

            // Within the first minute after midnight the reference is moved back to the last tick
            // of the previous day, so a report from that day still yields a window. At 00:00:30
            // the reference is 23:59:59.9999999 of the day before, and the window runs until
            // 00:01:00 on the current day.
            DateTime reference = now.TimeOfDay < DailyReportPauseEndMargin
                ? now.Date.AddTicks(-1)
                : now;

            DateTime? lastOccurrence = GetLastScheduledDailyReportOccurrence(reference);
            // The window exists only when the latest occurrence falls on the reference day. An
            // occurrence from an earlier day in the look-back means no report was scheduled today,
            // so nothing is paused.
            if (!lastOccurrence.HasValue || lastOccurrence.Value.Date != reference.Date)
                return null;

            DateTime threshold = lastOccurrence.Value;
            // A resume time counts only when it lies after the scheduled report and not after now.
            // A future value, or one left over from an earlier day, cannot move the start of the
            // window.
            if (PauseAfterDailyReportResumedAt is DateTime resumedAt
                && resumedAt > threshold
                && resumedAt <= now)
            {
                threshold = resumedAt;
            }

            // The end is always the following midnight plus the margin, measured from the
            // reference day. With a report at 23:00 the window is [23:00, 00:01 of the next day).
            return new DailyReportPauseWindow(threshold, reference.Date.AddDays(1) + DailyReportPauseEndMargin);
        }

        public int ErpReceiptDelay { get; set; } = 10;

        //config
        public string BDO { get; set; } = "";

        public DateTime? ERPStartDate { get; set; }

        public int ApiloReceiptDocumentTypeId { get; set; }

        public string ApiloPaymentMappings { get; set; } = "";

        public bool ApiloEmailDelivery { get; set; }

        public DateTime? ApiloStartDate { get; set; }

        public List<long> OMSPrintOnlySeriesIds { get; set; } = new();

        public List<string> ERPPrintOnlyDocumentCreators { get; set; } = new();

        // ── Email delivery ───────────────────────────────────────────────────
        public List<long> OMSEmailDeliverySeriesIds { get; set; } = new();

        public List<string> ERPEmailDeliveryDocumentCreators { get; set; } = new();

        public ErpEmailNotesMode ERPEmailNotesMode { get; set; }

        public string ERPEmailNotesSeparator { get; set; } = "";

        public int ERPEmailNotesPart { get; set; } = 2;

        public string ERPEmailNotesRegex { get; set; } = "";

        // ── SMTP transport ───────────────────────────────────────────────────
        public string EmailSmtpHost { get; set; } = "";

        public int EmailSmtpPort { get; set; } = 587;

        public string EmailSmtpUser { get; set; } = "";

        [SecretSetting(SecretSettingKind.Secret)]
        public string EmailSmtpPassword { get; set; } = "";

        public bool EmailSmtpUseSsl { get; set; } = true;

        public string EmailFromAddress { get; set; } = "";

        public string EmailFromName { get; set; } = "";

        public string EmailSubjectTemplate { get; set; } = "Twój e-paragon do zamówienia {OrderNumber}";

        public const string DefaultEmailBodyTemplate =
            "Dzień dobry,\n\nW załączeniu przesyłamy e-paragon fiskalny do zamówienia {OrderNumber}.\n\nPozdrawiamy.";

        public const string DefaultEmailBodyTemplateLinkOnly =
            "Dzień dobry,\n\nTwój e-paragon fiskalny do zamówienia {OrderNumber} jest pod linkiem poniżej. Na stronie zobaczysz paragon i możesz zapisać oryginalny plik e-paragonu.\n\nPozdrawiamy.";

        public string EmailBodyTemplate { get; set; } = DefaultEmailBodyTemplate;

        /// <summary>
        /// Compares an email body template against the default body template, trimming leading
        /// and trailing whitespace so a cosmetic edit (extra blank lines) is not treated as a
        /// user-customised body.
        /// </summary>
        public static bool IsDefaultEmailBodyTemplate(string? template) =>
            template is not null &&
            string.Equals(
                template.Replace("\r\n", "\n").Trim(),
                DefaultEmailBodyTemplate,
                StringComparison.Ordinal);

        [SecretSetting(SecretSettingKind.TooLarge)]
        public string CompanyLogoBase64 { get; set; } = "";

        // ── Link-only e-paragon delivery ─────────────────────────────────────

        /// <summary>
        /// Switch for the link-only e-paragon mode.
        /// </summary>
        public bool EReceiptLinkEnabled { get; set; }

        /// <summary>
        /// When the customer-facing link page is generated/delivered.
        /// </summary>
        public EReceiptLinkDelivery EReceiptLinkDelivery { get; set; }

        /// <summary>
        /// Where the generated link page is saved.
        /// </summary>
        public EReceiptLinkStorage EReceiptLinkStorage { get; set; }

        public bool EReceiptLinkOmsWriteEnabled { get; set; }

        public int EReceiptLinkOmsFieldId { get; set; }

        public int EReceiptLinkBrandVersion { get; set; }

        public string EReceiptLinkLogoBase64 { get; set; } = "";

        public string EReceiptLinkBrandId { get; set; } = "";

        public string EReceiptLinkBrandHash { get; set; } = "";
    }
}
