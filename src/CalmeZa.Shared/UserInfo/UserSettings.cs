/*
 * Holds one user's connection and integration settings as a flat set of public auto-properties,
 * most with defaults set by initializers, plus a few computed members derived from them. Server,
 * DbName, WindowsAuth, DbUser and DbPassword describe the ERP database, and SGTConnectionString
 * turns them into a SQL Server connection string. Data-annotation attributes on the first three of
 * those let a validator reject an incomplete form. ApplicationName selects the order management
 * system through OmsTypeEnum, and UserModules drives the two license flags. DeepClone copies the
 * object through a System.Text.Json round trip, so the JSON attributes decide what a copy keeps:
 * members marked JsonIgnore or lacking a setter are not carried over, and everything else is.
 */
namespace CalmeZa.Shared.UserInfo
{
    using CalmeZa.Shared.Common;
    using CalmeZa.Shared.DataValidation;
    using CalmeZa.Shared.Database;
    using CalmeZa.Shared.License;
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;
    using System.Text.Json;
    using System.Text.Json.Serialization;
    using CalmeZa.Shared.UserInfo.SettingsEnums;

    /// <summary>
    /// Every stored member is a public get/set auto-property, so any holder of a reference can
    /// change settings in place; DeepClone gives a copy that does not share its collections with
    /// the source.
    /// </summary>
    [LogSourceName("Ustawienia")]
    public class UserSettings
        {
        /// <summary>
        /// JsonSerializer.Deserialize in DeepClone calls this constructor, and the property
        /// initializers run as part of it, so any property missing from the JSON keeps its declared
        /// default rather than the type default.
        /// </summary>
        public UserSettings()
        {
        }

        /// <summary>
        /// Id has no initializer and starts at 0; DeepClone copies it, so a clone carries the same
        /// Id as its source.
        /// </summary>
        public int Id { get; set; }
        /// <summary>
        /// WindowsAuth picks the authentication part of SGTConnectionString and is the member named
        /// in DbUser's RequiredIf attribute.
        /// </summary>
        public bool WindowsAuth { get; set; }

        /// <summary>
        /// NotMapped keeps UserModules out of the database mapping, but without JsonIgnore
        /// DeepClone still writes and reads it. It has no initializer, so it may be null, and the
        /// two license properties below treat null in opposite ways.
        /// </summary>
        [NotMapped]
        public List<ModulesEnum> UserModules { get; set; }

        /// <summary>
        /// IsConfigOnly is both unmapped and JSON-ignored, so DeepClone never copies it: a clone
        /// always has false here, whatever the source held.
        /// </summary>
        [NotMapped]
        [JsonIgnore]
        public bool IsConfigOnly { get; set; }

        /// <summary>
        /// Null UserModules counts as having the full Subiekt license because of the ?? true, while
        /// a non-null list must contain SubiektFull; an empty list therefore yields false.
        /// </summary>
        [NotMapped]
        [JsonIgnore]
        public bool HasSubiektFullLicense => UserModules?.Contains(ModulesEnum.SubiektFull) ?? true;

        /// <summary>
        /// Null UserModules yields false here, and only a list containing NexoInterCompany yields
        /// true. JsonIgnore keeps both computed flags out of the serialized form.
        /// </summary>
        [NotMapped]
        [JsonIgnore]
        public bool HasInterCompanyLicense => UserModules?.Contains(ModulesEnum.NexoInterCompany) ?? false;

        /// <summary>
        /// Builds an independent copy by serializing this instance to JSON and deserializing it.
        /// Lists, dictionaries and nested objects are rebuilt, so changing a collection on the copy
        /// does not touch the source. Members with no setter or marked JsonIgnore are not restored
        /// and fall back to their initializer or type default.
        /// </summary>
        public UserSettings DeepClone()
        {
            // Próbujemy sklonować obiekt używając metody Serialize i Deserialize
            try
            {
                // The read-only SGTConnectionString is written into the JSON but skipped on
                // reading, since it has no setter; the copy recomputes it from the copied
                // connection fields. Any exception from either step is replaced by a general
                // Exception carrying a fixed Polish message.
                return JsonSerializer.Deserialize<UserSettings>(JsonSerializer.Serialize(this));
            }
            catch (Exception ex)
            {
                // Reagujemy na błędy podczas procesu klonowania
                throw new Exception("Nie mogę wykonać kopii ustawień!");
            }
        }

        /// <summary>
        /// Required with AllowEmptyStrings = false rejects null, empty and whitespace-only text.
        /// Because the initializer is "", a new instance fails this check until Server is set.
        /// </summary>
        [Required(ErrorMessage = "Nazwa serwera jest wymagana!", AllowEmptyStrings = false)]
        public string Server { get; set; } = "";

        /// <summary>
        /// Same rule as Server. DbName also shapes the Database part of SGTConnectionString, and an
        /// empty value makes that property return an empty string.
        /// </summary>
        [Required(ErrorMessage = "Podaj nazwę bazy danych (podmiotu Subiekt)!", AllowEmptyStrings = false)]
        public string DbName { get; set; } = "";

        /// <summary>
        /// RequiredIf is given WindowsAuth and the value false, which ties DbUser's requirement to
        /// the authentication mode. DbPassword below has no validation attribute and may stay
        /// empty.
        /// </summary>
        [RequiredIf(nameof(WindowsAuth), false, ErrorMessage = "Nazwa użytkownika jest wymagana!")]
        public string DbUser { get; set; } = "";
        public string DbPassword { get; set; } = "";
        public string OMSApiKey { get; set; } = "";
        public string OMSUrl { get; set; } = "";
        /// <summary>
        /// Ten separate price id slots, numbered 1 through 10, each empty by default. They are not
        /// a collection, so code that handles all of them has to name each property.
        /// </summary>
        public string OMSPrice1Id { get; set; } = "";
        public string OMSPrice2Id { get; set; } = "";
        public string OMSPrice3Id { get; set; } = "";
        public string OMSPrice4Id { get; set; } = "";
        public string OMSPrice5Id { get; set; } = "";
        public string OMSPrice6Id { get; set; } = "";
        public string OMSPrice7Id { get; set; } = "";
        public string OMSPrice8Id { get; set; } = "";
        public string OMSPrice9Id { get; set; } = "";
        public string OMSPrice10Id { get; set; } = "";
        /// <summary>
        /// OMSWarehouseId is a string, while SGTWarehouseIds below holds ints.
        /// </summary>
        public string OMSWarehouseId { get; set; } = "";

        /// <summary>
        /// This list starts empty rather than null. All collection and nested-object properties in
        /// this class have initializers except UserModules, so they are non-null on a fresh
        /// instance unless JSON explicitly sets them to null.
        /// </summary>
        public List<int> SGTWarehouseIds { get; set; } = new List<int>();

        public string Operator { get; set; } = "";
        public string OperatorPassword { get; set; } = "";
        public int OMSInventoryId { get; set; }
        /// <summary>
        /// Per-minute call limits for two OMS API areas, 60 and 30 by default; this class only
        /// stores them.
        /// </summary>
        public int OMSInvoicingApiLimitPerMinute { get; set; } = 60;
        public int OMSUtilsApiLimitPerMinute { get; set; } = 30;
        /// <summary>
        /// The default holds one entry, OrderStatusChange. When JSON supplies this property,
        /// System.Text.Json replaces the whole list, so an empty JSON array clears the default
        /// rather than adding to it.
        /// </summary>
        public List<OMSZKCreationEvent> OMSZKCreationEvents { get; set; } = new() { OMSZKCreationEvent.OrderStatusChange };
        public long OMSZKCreateUpdateStatusId { get; set; } = 0;

        /// <summary>
        /// OMSZKRemoveStatusId holds any number of long status ids, while OMSZKCreateUpdateStatusId
        /// just above is a single long that defaults to 0.
        /// </summary>
        public List<long> OMSZKRemoveStatusId { get; set; } = new();
        /// <summary>
        /// The journal interval defaults to 3 seconds and the stock product update interval to 10
        /// minutes. Property names here are also the JSON member names DeepClone relies on.
        /// </summary>
        public int OMSJournalIntervalSecconds { get; set; } = 3;
        public int OMSStockProductsUpdateIntervalMinutes { get; set; } = 10;
        /// <summary>
        /// JsonIgnore keeps this getter out of DeepClone's JSON. Without it, serializing an
        /// instance whose ApplicationName is unsupported would throw from the getter and make
        /// DeepClone fail.
        /// </summary>
        [JsonIgnore]
        public OmsTypeEnum OmsTypeEnum
        {
            // Matches ApplicationName case-insensitively through ToLower, so "Baselinker" and
            // "SELLASIST" both map. The default empty string, or any other name, throws
            // ArgumentException with a Polish message, so read this only after ApplicationName has
            // been set.
            get
            {
                //try parse to OmsTypeEnum from ApplicationName
                return ApplicationName.ToLower() switch
                {
                    "baselinker" => OmsTypeEnum.Baselinker,
                    "sellasist" => OmsTypeEnum.Sellasist,
                    _ => throw new ArgumentException("Nieobsługiwany OMS!"),
                };
            }
        }

        public List<long> OMSZKAdditionalCreateUpdateStatuses { get; set; } = new();
        public List<StatusWzRule> OMSStatusToWzRules { get; set; } = new();
        public List<ZkErpPriceRule> OMSStatusToZkErpPriceRules { get; set; } = new();
        public long OMSInvoiceRemoveStatusId { get; set; } = 0;
        public bool OMSGetUncofirmedOrders { get; set; } = true;
        /// <summary>
        /// Enum settings such as MissingNIP and StockProductLookupType get explicit defaults; enum
        /// properties without an initializer take the enum's zero value.
        /// </summary>
        public MissingNipEnum MissingNIP { get; set; } = MissingNipEnum.FSdAndReceipt;
        public StockProductLookupEnum StockProductLookupType { get; set; } = StockProductLookupEnum.SKU;
        public string DefaultShippingSKU { get; set; } = "";
        public string DeliveryPrefix { get; set; } = "DST_";
        public Dictionary<string, string> ShippingMethodNameToErpSku { get; set; } = new();
        public List<AdditionalFieldToCategoryMapFields> AdditionalFieldToCategoryMap { get; set; } = new();
        public List<AdditionalFieldToCashRegisterMapFields> AdditionalFieldToCashRegisterMap { get; set; } = new();
        public ProductLookupEnum ProductLookupType { get; set; } = ProductLookupEnum.SKU;
        /// <summary>
        /// Both missing-identifier lists start with DontCreateDocument as their single entry, and
        /// JSON replaces them rather than merging with that entry.
        /// </summary>
        public List<MissingSKUHandlingEnum> MissingProductIdentifierZK { get; set; } = new() { MissingSKUHandlingEnum.DontCreateDocument };
        public List<MissingSKUHandlingEnum> MissingProductIdentifierOtherDocuments { get; set; } = new() { MissingSKUHandlingEnum.DontCreateDocument };
        public long OMSMissingSkuNewStatus { get; set; }
        public long OMSMissingSkuOtherDocumentsNewStatus { get; set; }
        public long OMSMissingSkuCorrectiveInvoicesNewStatus { get; set; }
        public bool SetSalesDateOnFinancialDocument { get; set; }
        public int DefaultCorrectiveInvoiceDescriptionId { get; set; }
        public bool SetCorrectiveReasonOnlyOnChangedPositions { get; set; }
        public string OneTimeServiceUnitSymbol { get; set; } = "";
        /// <summary>
        /// AddRebateInERPWhenNegativePosition is one of the few flags that default to true, along
        /// with OMSGetUncofirmedOrders above. Most boolean settings here default to false, either
        /// explicitly or by having no initializer.
        /// </summary>
        public bool AddRebateInERPWhenNegativePosition { get; set; } = true;
        public int DefaultDocCategory { get; set; }
        public int DefaultFiscalPrinterId { get; set; }
        public bool UseSeriesStatusMapping { get; set; }
        public bool DontSkipReservationsOnFinalDoc { get; set; }
        public bool StoreOrdersInDb { get; set; }
        public bool ExtendedLogs { get; set; }
        public bool DontSetPricesOnWZ { get; set; } = false;
        public bool UpdateStockInOMS { get; set; } = false;
        public bool StartJournalService { get; set; }
        public bool UseSellasistPriorityJournal { get; set; } = false;
        public bool PrioritizeSellasistZkCreation { get; set; } = false;
        public bool ExternalFiscalization { get; set; } = false;
        public bool AddProductsToOMS { get; set; } = false;
        public bool AddProductsToOMSActive { get; set; } = false;
        public bool ErrorFieldWithoutLineBreaks { get; set; } = false;
        /// <summary>
        /// NoteTemplate has no initializer and is null until set. It and the four Save...Path
        /// properties further down are the only strings here that do not start as "".
        /// </summary>
        public string NoteTemplate { get; set; }
        public bool BaselinkerNotesFromTemplate { get; set; }
        public bool AddSubiektAdditionalFieldValueToStock { get; set; }
        public bool UpdatePricesInOms { get; set; } = false;
        public bool UpdatePriceFieldsInOms { get; set; } = false;
        public bool UpdatePurchasePricesInOms { get; set; } = false;
        public bool UpdateEanInOMS { get; set; } = false;
        public bool UpdateSkuInOMS { get; set; } = false;
        public bool UpdateNamesInOMS { get; set; } = false;
        public bool UpdateLocationInOMS { get; set; } = false;
        public bool OnlySyncWebShopProducts { get; set; } = false;
        public bool DontSubtractReservationsFromStock { get; set; } = false;
        public int StockWithoutReservationsProductFieldId { get; set; }
        public List<long> DoNotSendInvoiceToOMSForSeriesIds { get; set; } = new();
        public List<long> UploadRelatedWzForSeriesIds { get; set; } = new();
        /// <summary>
        /// RelatedWzPdfFieldId and the field ids from InvoiceFieldId to ZKPdfFieldId start at -1,
        /// whereas other additional-field ids in this class start at 0. A check for an unset id has
        /// to use the value that matches each property.
        /// </summary>
        public int RelatedWzPdfFieldId { get; set; } = -1;
        /// <summary>
        /// Dictionaries keyed by series id use string keys, while SkipSeriesIds and similar lists
        /// hold long ids, so the same series appears as text in one setting and as a number in
        /// another.
        /// </summary>
        public Dictionary<string, int> SeriesIdToPrintoutId { get; set; } = new();
        public Dictionary<string, int> SeriesIdToMagId { get; set; } = new();
        public Dictionary<string, int> SourceToMagId { get; set; } = new();
        /// <summary>
        /// StatusToMagId is a list of IntToIntMap pairs rather than a dictionary, so this class
        /// does not reject duplicate keys.
        /// </summary>
        public List<IntToIntMap> StatusToMagId { get; set; } = new();
        public int SgtPurchasePriceId { get; set; }
        public int OmsPriceToSgtPriceId { get; set; }
        public bool TrimProductKeys { get; set; } = false;
        public bool OmsVariantSymbolFallback { get; set; } = false;
        public bool SgtPurchasePriceFromAvgBuyingPrice { get; set; }
        public bool SgtPurchasePriceFromAvgBuyingPriceTakeNet { get; set; }
        public List<int> SGTFiscalWarehouseIds { get; set; } = new();
        public bool UpdateIDoSellStock { get; set; } = false;
        public string SplitSkuAtString { get; set; } = "";
        public bool NotInStockZK { get; set; } = false;
        public bool NotInStockInOmsCart { get; set; } = false;
        public long OMSMissingStockNewStatus { get; set; }
        public bool ChangeStatusAfterZK { get; set; } = false;
        public long OMSChangeStatusAfterZKStatusId { get; set; }
        public bool ChangeStatusAfterFS { get; set; } = false;
        public long OMSChangeStatusAfterFSStatusId { get; set; }
        public long OMSZKRemovedStatusId { get; set; }
        public long OMSZKCompleteWithoutDocStatusId { get; set; }
        public string OMSOrderSourceCustomField { get; set; } = "";
        public string OMSOrderSourceNumberCustomField { get; set; } = "";
        public string OMSOrderNumberCustomField { get; set; } = "";
        public string OMSShippingNumberCustomField { get; set; } = "";
        /// <summary>
        /// ApplicationName defaults to "", which OmsTypeEnum rejects; it has to name a supported
        /// OMS before that property is read.
        /// </summary>
        public string ApplicationName { get; set; } = "";
        public int InvoiceFieldId { get; set; } = -1;
        public int CorrectiveInvoiceFieldId { get; set; } = -1;
        public int DocumentNumberTextFieldId { get; set; } = -1;
        public int DocumentErrorTextFieldId { get; set; } = -1;
        public int ZKPdfFieldId { get; set; } = -1;
        public bool UpdateProductNameInERP { get; set; } = false;
        public bool UseDefaultCustomerOnZkCustomerError { get; set; } = false;
        public string AdditionalStockFieldInSubiekt { get; set; } = "";
        public string AdditionalProductIdentifierFieldInSubiekt { get; set; } = "";
        public string LocationFieldInSubiekt { get; set; } = "";
        /// <summary>
        /// ProductLackConfiguration starts with the single entry RwPw.
        /// </summary>
        public List<ProductLackConfigurationEnum> ProductLackConfiguration { get; set; } = new List<ProductLackConfigurationEnum>() { ProductLackConfigurationEnum.RwPw };
        /// <summary>
        /// DefaultSgtPriceId defaults to 1, not 0 like most numeric ids here.
        /// </summary>
        public int DefaultSgtPriceId { get; set; } = 1;
        public Dictionary<string, List<int>> PaymentMapping { get; set; } = new();
        public List<int> DefaultPaymentMapping { get; set; } = new();
        public bool SetElementsOnZk { get; set; } = true;
        /// <summary>
        /// The fiscalisation wait defaults to 10 seconds, and WaitAfterReceiptInSecconds to 3. Both
        /// are plain ints with no lower bound here, so 0 or negative values are accepted.
        /// </summary>
        public int WaitForFiscalisationSecconds { get; set; } = 10;
        public KwzCorrectionModeEnum KwzCorrectionMode { get; set; } = KwzCorrectionModeEnum.DeleteWzDocument;
        public string IDoSellApiKey { get; set; } = "";
        public bool OnlySyncForAuctionProducts { get; set; } = false;
        public string IDoSellUrl { get; set; } = "";
        public string UserAppHash { get; set; } = "";
        public string ZKKntSymbol { get; set; } = "SYSTEM_ZK";
        public ErpTypeEnum ErpType { get; set; } = ErpTypeEnum.Subiekt;
        public bool CalculateSetsFromComponents { get; set; } = true;
        /// <summary>
        /// The IdoSell stock update interval defaults to 1 minute, against 10 minutes for
        /// OMSStockProductsUpdateIntervalMinutes.
        /// </summary>
        public int IdoSellStockProductsUpdateIntervalMinutes { get; set; } = 1;
        public string SendZkToOmsFlagIdAfterSending { get; set; } = "";
        public string SendZkToOmsFlagIdAfterError { get; set; } = "";
        public List<long> SkipSeriesIds { get; set; } = new();
        public List<long> RemoveInvoiceFromSellasistSeriesIds { get; set; } = new();
        public List<long> DontRemoveZkForSeries { get; set; } = new();
        public Dictionary<int, string> DontUpdateCustomerByAdditionalField { get; set; } = new();
        public List<long> DontUpdateCustomerBySeriesIds { get; set; } = new();
        public List<long> OMSZKUpdateWithoutChangingStatus { get; set; } = new();
        /// <summary>
        /// Remote support credentials are plain strings. DeepClone writes them into its
        /// intermediate JSON text like every other member that is not ignored.
        /// </summary>
        public bool RemoteSupportEnabled { get; set; } = false;
        public string RemoteSupportPassword { get; set; } = "";
        public string RemoteSupportSalt { get; set; } = "";
        public string RemoteSessionId { get; set; } = "";
        public int GetZKIntervalInMinutes { get; set; } = 1;
        public List<StringToStringMap> SubiektSkuToShippingIdInOms { get; set; } = new List<StringToStringMap>();

        /// <summary>
        /// Pre-filled with the five listed Subiekt payment types, each mapped to an empty string,
        /// so lookups by these keys succeed on a fresh instance. If JSON provides this dictionary
        /// it replaces the whole set, and any key absent from the JSON is then absent from the
        /// object.
        /// </summary>
        public Dictionary<SubiektPaymentTypeEnum, string> SubiektPaymentToOmsPayment { get; set; } = new()
        {
            {SubiektPaymentTypeEnum.PlatnoscKartaKwota, ""},
            {SubiektPaymentTypeEnum.PlatnoscKredytKwota, ""},
            {SubiektPaymentTypeEnum.PlatnoscRatyKwota, ""},
            {SubiektPaymentTypeEnum.PlatnoscPrzelewKwota, ""},
            {SubiektPaymentTypeEnum.PlatnoscGotowkaKwota, ""},
        };
        public Dictionary<int, string> NexoDeliveryMethodToOmsShipping { get; set; } = new();
        public Dictionary<string, string> NexoPaymentToOmsPayment { get; set; } = new();
        public List<int> NexoSendZkToOmsStatusIds { get; set; } = new();
        public int NexoSendZkToOmsMaxAgeDays { get; set; } = 7;
        public string NexoDefaultOmsShippingId { get; set; } = "";
        public string NexoSendZkToOmsErrorFieldName { get; set; } = "";
        public bool NexoSendZkToOmsNotes { get; set; } = true;
        /// <summary>
        /// Notes are sent by default with target Both, and the shipment phone source defaults to
        /// Receiver.
        /// </summary>
        public ZkNotesTargetEnum NexoSendZkToOmsNotesTarget { get; set; } = ZkNotesTargetEnum.Both;
        public List<string> NexoPaymentsMarkedPaid { get; set; } = new();
        public ZkShipmentPhoneSourceEnum NexoSendZkToOmsShipmentPhoneSource { get; set; } = ZkShipmentPhoneSourceEnum.Receiver;
        public string OMSShippingNameCustomField { get; set; } = "";
        public List<IntToIntMap> StatusToPrintoutIdForZk { get; set; } = new();
        public List<ChangeStatusBasedOnFlagSettings> ChangeStatusBasedOnFlagSettings { get; set; } = new();
        public int WaitAfterReceiptInSecconds { get; set; } = 3;
        public bool NewVersionForSearchingCustomersWithNip { get; set; } = true;
        public bool DontCheckDuplicatedNIPOnAddingCustomer { get; set; } = true;
        public string OMSPaymentIdCustomField { get; set; } = "";
        public string OMSPickupPointCustomField { get; set; } = "";
        /// <summary>
        /// AddressCustomFields is a nested object created by its own constructor. DeepClone
        /// rebuilds it, so a clone does not share it with the source.
        /// </summary>
        public AddressCustomFieldsMapping AddressCustomFields { get; set; } = new();
        public string OMSAdditionalFieldCustomField { get; set; } = "";
        public string OMSAdditionalFieldCustomField2 { get; set; } = "";
        public string OMSAdditionalFieldCustomField3 { get; set; } = "";
        public string OMSAdditionalFieldCustomField4 { get; set; } = "";
        public Dictionary<string, string> SeriesIdToPrintoutName { get; set; } = new();
        public List<IntToIntMap> IdosellWarehouseToSubiektWarehouseMap { get; set; } = new();
        public List<StockRangeAdjustment> StockRangeAdjustments { get; set; } = new();
        public bool UseNewTransliterationMethod { get; set; } = true;
        public bool UseNewBaselinkerProductSync { get; set; } = true;
        public Dictionary<string, int> OrderSourceToSgtCategory { get; set; } = new();
        public bool EnableSellasistNewDocs { get; set; } = true;
        /// <summary>
        /// The interval defaults to 100 minutes. Its switch, UpdateGTAdditionalField, sits further
        /// down and defaults to false.
        /// </summary>
        public int UpdateGTAdditionalFieldIntervalInMinutes { get; set; } = 100;
        public string UpdateGTAdditionalFieldFieldName { get; set; } = "";
        public string UpdateGTAdditionalFieldFileUrl { get; set; } = "";
        public string NexoInstanceSuffix { get; set; } = "AB";
        public Dictionary<string, MmSeriesMapping> SeriesIdToMM { get; set; } = new();
        public List<NexoClientSearchTypeEnum> ClientSearchPriority { get; set; } = new();
        /// <summary>
        /// ZKStatus defaults to StockReservation, DocStatus to Executed, BundleSetAction to
        /// Assemble and SellDateType to SellDate.
        /// </summary>
        public ErpZKStatusEnum ZKStatus { get; set; } = ErpZKStatusEnum.StockReservation;
        public ErpDocStatusEnum DocStatus { get; set; } = ErpDocStatusEnum.Executed;
        public BundleSetActionEnum BundleSetAction { get; set; } = BundleSetActionEnum.Assemble;
        public SellDateTypeEnum SellDateType { get; set; } = SellDateTypeEnum.SellDate;
        public Dictionary<string, string> PaymentMappingString { get; set; } = new();
        public Dictionary<string, int> SeriesIdToPrinterId { get; set; } = new Dictionary<string, int>();
        public Dictionary<string, int> SeriesIdToTransactionCode { get; set; } = new Dictionary<string, int>();
        public Dictionary<string, long> SeriesIdToSuccessStatusId { get; set; } = new Dictionary<string, long>();
        public Dictionary<string, long> SeriesIdToErrorStatusId { get; set; } = new Dictionary<string, long>();
        public List<PriceListMappingItem> PriceListMappings { get; set; } = new List<PriceListMappingItem>();
        public bool UseStockModifications { get; set; } = false;
        public bool AddVatFromOrderOnWSTOSK { get; set; } = false;
        /// <summary>
        /// KSeF settings are spread across the class: the series list and the 10-minute check
        /// interval here, and KsefSendingMode (default None) with the other Ksef flags further
        /// down.
        /// </summary>
        public List<long> KsefSendForSeriesIds { get; set; } = new();
        public int KsefCheckIntervalMinutes { get; set; } = 10;
        public bool AddCustomerDeliveryAddress { get; set; } = false;
        public bool AddGroupIdToNewCustomer { get; set; } = false;
        public int DefaultCustomerGroupId { get; set; } = 0;
        public bool Allow0ValueInvoices { get; set; } = false;
        public bool MapCustomerByExtraField { get; set; } = false;
        public bool MapCustomerByAdditionalField { get; set; } = false;
        public int CustomerOMSCustomFieldId { get; set; } = 0;
        public Dictionary<string, int> OrderSourceToCustomerGroup { get; set; } = new();
        public int InvoiceTypeFieldId { get; set; }
        public bool AddPaymentCommissionToShipping { get; set; } = false;
        public int SkipIdosellParameterId { get; set; } = 0;
        public bool SkipIdosellReservations { get; set; } = false;
        public bool MapIdosellByProducerCode { get; set; } = false;
        public bool MapIdosellByEanSubiekt { get; set; } = false;
        public bool IdosellUpdateAutomaticCalculationPrice { get; set; } = false;
        public bool AddProductsToIdosell { get; set; } = false;
        public bool SimulateAddingIdosellProducts { get; set; } = false;
        public bool CreatePZInGT { get; set; } = false;
        public bool PzLastDeliveryPriceWhenNoShopPrice { get; set; } = false;
        public string CustomerSubiektCustomFieldName { get; set; } = "";
        public bool SkipDeliveryOnWZ { get; set; } = false;
        /// <summary>
        /// Like NoteTemplate, the four Save...Path properties have no initializer and are null
        /// until set.
        /// </summary>
        public string SaveDetalReturnPath { get; set; }
        public string SaveInvoicesPath { get; set; }
        public string SaveReceiptPath { get; set; }
        public string SaveFSCorrectsReturnPath { get; set; }
        public int AdditionalFieldForMappingCustomer { get; set; } = 0;
        public int AdditionalFieldForNumberExtension { get; set; } = 0;
        public int NexoSendZkToOmsFlagAfterSendingId { get; set; } = 0;
        public int NexoSendZkToOmsFlagAfterErrorId { get; set; } = 0;
        public int OmsZkIdAdditionalFieldId { get; set; } = 0;
        public bool UseInvoiceCountryCodeAsNumberExtension { get; set; } = false;
        public int AdditionalFieldForDocumentSigner { get; set; } = 0;
        public bool Skip0ValuePositions { get; set; }
        /// <summary>
        /// Scheduler start and stop times are separate hour and minute ints, all 0 by default, so a
        /// fresh instance has start and stop both at 00:00. No range check limits hours to 0–23 or
        /// minutes to 0–59.
        /// </summary>
        public bool EnableScheduler { get; set; } = false;
        public int SchedulerStopAtHour { get; set; } = 0;
        public int SchedulerStopAtMinute { get; set; } = 0;
        public int SchedulerStartAtHour { get; set; } = 0;
        public int SchedulerStartAtMinute { get; set; } = 0;
        public bool UpdateGTAdditionalField { get; set; } = false;
        public bool MoveQtyAndPriceFromZk { get; set; } = false;
        public bool ThrowExceptionWhenZKNotExists { get; set; } = false;
        public bool SkipIfOrderIsNoLongerInStatus { get; set; } = false;
        public bool TurnOnCorrectiveModule { get; set; }
        public bool ChangeStatusAfterCorrect { get; set; }
        public int OMSChangeStatusAfterCorrectStatusId { get; set; }
        public bool ScanFlagForInvoices { get; set; }
        public bool OmsOrderIdInSubtitle { get; set; } = false;
        public bool SourceNumberToOriginalZKNumber { get; set; } = false;
        public bool SkipPdfGenerationForReceipts { get; set; } = false;
        public int SalesDateFieldId { get; set; }
        public int SendZkToOmsNotesAFId { get; set; }
        public bool NeverFiscalizeDocuments { get; set; } = false;
        public bool NeverPrintDocs { get; set; } = false;
        /// <summary>
        /// Both PDF timing values have no initializer and start at 0.
        /// </summary>
        public int PdfGenerationTimeoutSeconds { get; set; }
        public int PdfGenerationDelaySeconds { get; set; }
        public bool ResetSferaAfterPdfError { get; set; } = false;
        public bool ResetSferaAfterFatalComError { get; set; } = false;
        public bool ResetSferaKillOnlyOwnOperator { get; set; } = false;
        public bool SferaDedicatedSubiekt { get; set; } = false;
        public bool ErpRemoveZkAfterCreateDoc { get; set; } = false;
        public ClientDetailSearchModeEnum ClientDetailSearchMode { get; set; } = ClientDetailSearchModeEnum.Phone;
        public KsefSendingModeEnum KsefSendingMode { get; set; } = KsefSendingModeEnum.None;
        public bool KsefNOTSetROZ { get; set; } = false;
        public bool GetPdfIfKsefSuccess { get; set; } = false;
        public bool NexoPassPaymentIdToCesja { get; set; } = false;
        public int NexoPaymentIdAdditionalFieldId { get; set; } = 0;
        public bool NexoPaymentIdPackageNumberForCod { get; set; } = false;
        public bool SetReceiverRole { get; set; } = false;
        public bool SgtPurchasePriceFromLastGoodsReceivingPrice { get; set; } = false;
        public bool KsefSendAllPLInvoicesWithNIP { get; set; } = false;
        public bool KsefSendOnlyForSelectedSeries { get; set; } = false;
        public bool KsefIgnoreSubiektSettings { get; set; } = false;
        public bool KsefSkipPdfUploadForEfaktura { get; set; } = false;
        public bool KsefCheckNumberAssigned { get; set; } = false;
        public bool KsefUploadPdfAfterNumberAssigned { get; set; } = false;
        public int KsefNumberAdditionalFieldId { get; set; } = 0;
        public int KsefNumberAdditionalFieldIdCorrection { get; set; } = 0;
        public int KsefPrintoutId { get; set; } = 0;
        public int KsefPrintoutIdKfs { get; set; } = 0;
        public int KsefWDTPrintoutId { get; set; } = 0;
        public bool GenerateKsefAfterSave { get; set; } = false;
        public bool AssembleSetsOnZk { get; set; } = false;
        public bool SetFiscalStatusOnInvoicesWithNip { get; set; }
        public bool SetFiscalStatusOnInvoicesWitouthNip { get; set; }
        public bool UpdateZKAfterAddingPackageNumberInOMS { get; set; } = false;
        public bool UpdateZKAfterPositionEditInOMS { get; set; } = false;
        public bool VerifyOrderTotals { get; set; } = false;
        public bool SkipValueCheckOnWZ { get; set; } = false;
        public bool AddVatFromOrderOnOss { get; set; } = false;
        public bool AddVatFromOrderToProductName { get; set; } = false;
        public bool AddZkNumberToOrderNotes { get; set; } = false;
        public bool FixRebateCalculation { get; set; } = false;
        public bool SplitShippingCostsConsideringPositionsVAT { get; set; } = false;
        public bool SplitShippingCostsConsideringPositionsVATInternational { get; set; } = false;
        public bool SetNotesToOmsOrderNumber { get; set; } = false;
        public bool CreateCustomerInDatabase { get; set; } = false;
        public bool MapCustomerByPhone { get; set; } = false;
        public bool PutCustomerLoginToSkypeFieldInGT { get; set; } = false;
        public bool ConvertInvoiceToPlnExceptEuro { get; set; } = false;

        /// <summary>
        /// Flags and the additional-field ids they use come in pairs, such as
        /// PutDocNumberInAdditionalField with DocNumberAdditionalFieldId. The ids default to 0, and
        /// this class does not check them against their flags.
        /// </summary>
        public bool PutDocNumberInAdditionalField { get; set; } = false;
        public int DocNumberAdditionalFieldId { get; set; } = 0;
        public int DocCorrectiveNumberAdditionalFieldId { get; set; } = 0;
        public bool PutZKNumberInAdditionalField { get; set; } = false;
        public int ZKNumberAdditionalFieldId { get; set; } = 0;
        public bool UpdateVolume { get; set; } = false;
        public bool UpdateWeight { get; set; } = false;
        public bool SetReceiverDetails { get; set; } = false;
        public bool CreateCustomerOnZK { get; set; } = false;
        public bool SetIaiMinimalPrice { get; set; } = false;
        public int IaiMinimalSgtPriceId { get; set; } = 0;
        public bool SetPaymentOnZk { get; set; } = false;
        public bool ErrorOnZkWhenDeferredPaymentRejected { get; set; } = false;
        public bool SendZkToOms { get; set; } = false;
        public bool SendZkToOmsSplitPayerReceiver { get; set; } = false;
        public bool SendZkToOmsSetAFWithOperator { get; set; } = false;
        public bool SendZkToOmsSetAFWithKntSymbol { get; set; } = false;
        public int SendZkToOmsAFForOperator { get; set; } = 0;
        public int SendZkToOmsAFForSymbol { get; set; } = 0;
        public int SendZkToOmsZKNumberAFId { get; set; }
        public int SendZkToOmsFlagId { get; set; } = 0;
        public bool SendZkToOmsUploadZkPdf { get; set; } = false;
        public int SendZkToOmsZkPdfPrintoutId { get; set; } = 0;
        public int CreateZkInOmsStatusId { get; set; } = 0;
        public bool UseSubiektRebateStrategy { get; set; } = false;
        /// <summary>
        /// Computed on every read from Server, DbName, WindowsAuth, DbUser and DbPassword. Nothing
        /// is cached, so changing any of them changes the next result.
        /// </summary>
        public string SGTConnectionString
        {
            get
            {
                // An empty or null DbName returns "" before DbName[0] is indexed, which would
                // otherwise throw on an empty string.
                if (!string.IsNullOrEmpty(DbName))
                {
                    // A database name starting with a digit gets a leading underscore and is
                    // otherwise kept as is, so 1abc-x becomes _1abc-x. Any other name has each
                    // hyphen replaced by an underscore, so abc-x becomes abc_x. WindowsAuth adds
                    // Integrated Security=SSPI; otherwise DbUser and DbPassword are inserted
                    // verbatim as User Id and Password. TrustServerCertificate=True ends the
                    // string.
                    return $"Server={Server};Database={(char.IsDigit(DbName[0]) ? "_" + DbName : DbName.Replace("-","_"))};{(WindowsAuth ? "Integrated Security=SSPI;" : $"User Id={DbUser};Password={DbPassword};")};TrustServerCertificate=True";
                }
                else
                {
                    return "";
                }
            }
        }
        public bool DontUpdateCustomer { get; set; } = false;
        public bool UpdateCustomerEmail { get; set; } = false;
        public bool UpdateCustomerPhone { get; set; } = false;
        /// <summary>
        /// Defaults to OnlyChangeFlag; the property has the same name as its enum type.
        /// </summary>
        public EventAfterCreatingZkInOms EventAfterCreatingZkInOms { get; set; } = EventAfterCreatingZkInOms.OnlyChangeFlag;
        public bool SendZKPdfToOMS { get; set; } = false;
        public bool UploadZkPdfOnUpdateWithoutStatusChange { get; set; } = false;
        public bool ScanFlagChanges { get; set; } = false;
        public bool LogStockChanges { get; set; } = false;
        public bool LogProductKeyWarnings { get; set; } = false;
        public int PositionDescriptionFieldId { get; set; }
        public bool AddPositionDescription { get; set; } = false;
        public bool DontCreateInvoiceOnlyUploadIt { get; set; } = false;
        public bool DontCreateCorrectiveInvoiceOnlyUploadIt { get; set; } = false;
        public bool CreateProductsIfNotFound { get; set; } = false;
        public bool CreateProductInErp { get; set; } = false;
        public bool CreateProductInErpWithHighestVat { get; set; } = false;

        public bool SetNewCustomerAsReceiver { get; set; } = false;
        public bool DontReserveStockOnZK { get; set; } = false;
        /// <summary>
        /// SetZkAsCompletedWithoutDoc is stored apart from OMSZKCompleteWithoutDocStatusId further
        /// up, which has no initializer and starts at 0.
        /// </summary>
        public bool SetZkAsCompletedWithoutDoc { get; set; } = false;
        public int OMSAdditionalFieldIdForCustomField { get; set; } = 0;
        public int OMSAdditionalFieldIdForCustomField2 { get; set; } = 0;
        public int OMSAdditionalFieldIdForCustomField3 { get; set; } = 0;
        public int OMSAdditionalFieldIdForCustomField4 { get; set; } = 0;
        public bool IdosellMapWarehouses { get; set; } = false;
        public bool MapPositionDescriptionByName { get; set; } = false;
        public bool ExternalOfferIdToPositionDescription { get; set; } = false;
        public bool SetCorrectiveInvoiceSalesDateToCurrentDate { get; set; } = false;
        public int DefaultWarehouseId { get; set; } = 0;
        public bool SetCorrectiveInvoiceExtensionNumberFromOriginalInvoice { get; set; } = false;
        public bool AlwaysSetVatFromorder { get; set; } = false;
        public bool CorrectionRefundByTransfer { get; set; } = false;
        public bool DeleteWzDocumentsOnKwzCorrection { get; set; } = false;

        /// <summary>
        /// The NexoInterCompany ids and the orchestrator switch have no initializer and start at 0
        /// or false. The strings start empty, and product lookup defaults to SKU.
        /// </summary>
        public int NexoInterCompanyWarehouseId { get; set; }
        public bool NexoInterCompanyOrchestratorEnabled { get; set; }
        public long NexoInterCompanySourceStatusId { get; set; }
        public long NexoInterCompanyTargetStatusId { get; set; }
        public long NexoInterCompanyFailedStatusId { get; set; }
        public string NexoInterCompanyApiKey { get; set; } = "";
        public string NexoInterCompanyClientSymbol { get; set; } = "";
        public ProductLookupEnum NexoInterCompanyProductLookupType { get; set; } = ProductLookupEnum.SKU;
        public string NexoInterCompanyRemoteUrl { get; set; } = "";
        public string NexoInterCompanyRemoteApiKey { get; set; } = "";
        /// <summary>
        /// A decimal percentage that defaults to 50m; nothing here bounds it to 0–100.
        /// </summary>
        public decimal NexoInterCompanyPricePercent { get; set; } = 50m;
        /// <summary>
        /// NexoInterCompanyIntervalMinutes defaults to 5 and, like the other intervals, has no
        /// lower bound.
        /// </summary>
        public int NexoInterCompanyIntervalMinutes { get; set; } = 5;
    }
}
