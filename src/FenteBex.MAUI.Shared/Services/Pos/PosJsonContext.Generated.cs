/*
 * Describes to System.Text.Json how to read and write a PosSettings object as JSON, using explicit
 * getter and setter lambdas for each member instead of discovering members at run time. The class
 * attributes set the shared options: compact output with no indentation, members holding null left
 * out when writing, and PosSettings, PosParkedCartData and PosCatalogSnapshot as root types.
 * PosSettingsPropInit turns one JsonPropertyInfoValues record per member into a JsonPropertyInfo,
 * and the serializer writes members in the order of the array it returns. The typed JsonTypeInfo
 * properties are the handles a caller passes to JsonSerializer for each type. Two nullability
 * warnings are turned off for the whole file and turned back on at its end.
 */
#pragma warning disable CS8765 // Nullability of type of parameter doesn't match overridden member (possibly because of nullability attributes).
#pragma warning disable CS8767 // Nullability of reference types in type of parameter doesn't match implicitly implemented member (possibly because of nullability attributes).
namespace FenteBex.MAUI.Shared.Services.Pos
{
    using global::System;
    using global::System.Buffers;
    using global::System.Collections;
    using global::System.Collections.Generic;
    using global::System.Runtime.CompilerServices;
    using global::System.Text.Json;
    using global::System.Text.Json.Serialization;
    using global::System.Text.Json.Serialization.Metadata;

    /// <summary>
    /// Provides metadata for the System.Text.Json contract model initialization for the specified types.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Text.Json.SourceGeneration", "10.0.14.42308")]
    [global::System.Text.Json.Serialization.JsonSourceGenerationOptionsAttribute(
        WriteIndented = false,
        DefaultIgnoreCondition = global::System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::FenteBex.MAUI.Shared.Services.Pos.PosSettings))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::FenteBex.MAUI.Shared.Services.Pos.PosParkedCartData))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::FenteBex.MAUI.Shared.Services.Pos.PosCatalogSnapshot))]
    public sealed partial class PosJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        /// <summary>
        /// Contract handle for PosCashMode, which is the type of the CashMode member. Because
        /// Converter is null in that member's record, the serializer asks the options for this
        /// type's converter when it reads or writes CashMode.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::FenteBex.MAUI.Shared.Services.Pos.PosCashMode> PosCashMode { get; }
        /// <summary>
        /// Contract handle for PosCatalogSource, which the CatalogSource member relies on in the
        /// same way: its record names no converter, so this type's contract from the options
        /// decides the JSON form.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::FenteBex.MAUI.Shared.Services.Pos.PosCatalogSource> PosCatalogSource { get; }
        /// <summary>
        /// Handle to pass to JsonSerializer, as in Serialize(settings, context.PosSettings) or
        /// Deserialize(json, context.PosSettings). It carries the nineteen member descriptions
        /// built by PosSettingsPropInit together with the options from the class attributes.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::FenteBex.MAUI.Shared.Services.Pos.PosSettings> PosSettings { get; }
        /// <summary>
        /// Contract handle for System.DateTime, the underlying type of the nullable
        /// OmsOrdersFromUtc member.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.DateTime> DateTime { get; }

        /// <summary>
        /// Builds the member list for PosSettings. Each member is described by a
        /// JsonPropertyInfoValues record and bound to the given options by
        /// JsonMetadataServices.CreatePropertyInfo. Array position sets the write order, so
        /// CashMode is written first and OmsOrderMarkerField is the last member that is actually
        /// written; MarkerFieldId sits at the end but never appears in JSON. A call with different
        /// options produces a separate set of descriptions tied to those options.
        /// </summary>
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] PosSettingsPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            // The length 19 matches the blocks below, which fill indices 0 through 18 once each. A
            // member added without growing the array would write to index 19 and throw
            // IndexOutOfRangeException.
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[19];

            // The same fields are used for every member. PropertyName is the CLR name.
            // JsonPropertyName is null, so the key comes from that name through the options'
            // naming policy, and the class attributes set no policy, so the key here is
            // "CashMode". IgnoreCondition is null, so the context-wide WhenWritingNull rule
            // applies. NumberHandling is null, so the options' number handling applies. Converter
            // is null, so the converter for the member's type is resolved from the options.
            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::FenteBex.MAUI.Shared.Services.Pos.PosCashMode>
            {
                // IsProperty, IsPublic and IsVirtual describe the member as a public, non-virtual
                // instance property, as opposed to a field.
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::FenteBex.MAUI.Shared.Services.Pos.PosSettings),
                Converter = null,
                Getter = static obj => ((global::FenteBex.MAUI.Shared.Services.Pos.PosSettings)obj).CashMode,
                Setter = static (obj, value) => ((global::FenteBex.MAUI.Shared.Services.Pos.PosSettings)obj).CashMode = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "CashMode",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::FenteBex.MAUI.Shared.Services.Pos.PosSettings).GetProperty("CashMode", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::FenteBex.MAUI.Shared.Services.Pos.PosCashMode), global::System.Type.EmptyTypes, modifiers: null),
            };
            // The getter casts the boxed object to PosSettings, so handing this description any
            // other object type throws InvalidCastException. The AttributeProviderFactory lambda
            // finds the real property by name, return type and empty index list only when
            // attributes on it are asked for.
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info0);

            // AutoReturnSeconds is an Int32. On reading, a number outside the Int32 range such as
            // 2147483648, or a fractional value such as 30.5, fails with a JsonException, because
            // no NumberHandling is set here or in the class attributes.
            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::FenteBex.MAUI.Shared.Services.Pos.PosSettings),
                Converter = null,
                Getter = static obj => ((global::FenteBex.MAUI.Shared.Services.Pos.PosSettings)obj).AutoReturnSeconds,
                Setter = static (obj, value) => ((global::FenteBex.MAUI.Shared.Services.Pos.PosSettings)obj).AutoReturnSeconds = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "AutoReturnSeconds",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::FenteBex.MAUI.Shared.Services.Pos.PosSettings).GetProperty("AutoReturnSeconds", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::System.Int32), global::System.Type.EmptyTypes, modifiers: null),
            };
            // The setter runs only when the key "AutoReturnSeconds" appears in the input. If the
            // key is absent, the value the object held after construction is kept.
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info1);

            // DiscountWithoutManagerPercent is a decimal, so a value such as 12.5 goes through as
            // the JSON number 12.5 with no binary floating-point rounding. A quoted "12.5" in the
            // input fails to read unless the options allow numbers in strings.
            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<decimal>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::FenteBex.MAUI.Shared.Services.Pos.PosSettings),
                Converter = null,
                Getter = static obj => ((global::FenteBex.MAUI.Shared.Services.Pos.PosSettings)obj).DiscountWithoutManagerPercent,
                Setter = static (obj, value) => ((global::FenteBex.MAUI.Shared.Services.Pos.PosSettings)obj).DiscountWithoutManagerPercent = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "DiscountWithoutManagerPercent",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::FenteBex.MAUI.Shared.Services.Pos.PosSettings).GetProperty("DiscountWithoutManagerPercent", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::System.Decimal), global::System.Type.EmptyTypes, modifiers: null),
            };
            // Integers have no null value, so the WhenWritingNull default never removes this
            // member. A discount of 0 is still written as 0.
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info2);

            // CashiersEnabled is a bool. Only the JSON literals true and false are accepted on
            // reading; 1 or "true" cause a JsonException.
            var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Boolean>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::FenteBex.MAUI.Shared.Services.Pos.PosSettings),
                Converter = null,
                Getter = static obj => ((global::FenteBex.MAUI.Shared.Services.Pos.PosSettings)obj).CashiersEnabled,
                Setter = static (obj, value) => ((global::FenteBex.MAUI.Shared.Services.Pos.PosSettings)obj).CashiersEnabled = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "CashiersEnabled",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::FenteBex.MAUI.Shared.Services.Pos.PosSettings).GetProperty("CashiersEnabled", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::System.Boolean), global::System.Type.EmptyTypes, modifiers: null),
            };
            // The ignore rule skips only null values, so a false bool is always written out and
            // read back as false.
            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info3);

            // PinOnlyLogin is another bool, mapped the same way: its key is "PinOnlyLogin" and its
            // getter and setter cast to PosSettings.
            var info4 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Boolean>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::FenteBex.MAUI.Shared.Services.Pos.PosSettings),
                Converter = null,
                Getter = static obj => ((global::FenteBex.MAUI.Shared.Services.Pos.PosSettings)obj).PinOnlyLogin,
                Setter = static (obj, value) => ((global::FenteBex.MAUI.Shared.Services.Pos.PosSettings)obj).PinOnlyLogin = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "PinOnlyLogin",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::FenteBex.MAUI.Shared.Services.Pos.PosSettings).GetProperty("PinOnlyLogin", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::System.Boolean), global::System.Type.EmptyTypes, modifiers: null),
            };
            // Position 4 puts PinOnlyLogin right after CashiersEnabled in the written object.
            properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info4);

            // IdleLockMinutes follows the same Int32 rules as AutoReturnSeconds: integers only,
            // within the Int32 range, with a negative value such as -1 accepted by the contract as
            // written.
            var info5 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::FenteBex.MAUI.Shared.Services.Pos.PosSettings),
                Converter = null,
                Getter = static obj => ((global::FenteBex.MAUI.Shared.Services.Pos.PosSettings)obj).IdleLockMinutes,
                Setter = static (obj, value) => ((global::FenteBex.MAUI.Shared.Services.Pos.PosSettings)obj).IdleLockMinutes = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "IdleLockMinutes",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::FenteBex.MAUI.Shared.Services.Pos.PosSettings).GetProperty("IdleLockMinutes", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::System.Int32), global::System.Type.EmptyTypes, modifiers: null),
            };
            // The contract places no range limit on IdleLockMinutes, so any value that fits an
            // Int32 is accepted when reading.
            properties[5] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info5);

            // CashierCanSetPriceAtSale is a bool and is written with its value whether true or
            // false.
            var info6 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Boolean>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::FenteBex.MAUI.Shared.Services.Pos.PosSettings),
                Converter = null,
                Getter = static obj => ((global::FenteBex.MAUI.Shared.Services.Pos.PosSettings)obj).CashierCanSetPriceAtSale,
                Setter = static (obj, value) => ((global::FenteBex.MAUI.Shared.Services.Pos.PosSettings)obj).CashierCanSetPriceAtSale = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "CashierCanSetPriceAtSale",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::FenteBex.MAUI.Shared.Services.Pos.PosSettings).GetProperty("CashierCanSetPriceAtSale", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::System.Boolean), global::System.Type.EmptyTypes, modifiers: null),
            };
            // Index 6 keeps this member between IdleLockMinutes and EReceiptKidEnabled in the
            // output order.
            properties[6] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info6);

            // EReceiptKidEnabled is a bool. Its JSON key matches the CLR name exactly, including
            // the capital letters, because no naming policy is set.
            var info7 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Boolean>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::FenteBex.MAUI.Shared.Services.Pos.PosSettings),
                Converter = null,
                Getter = static obj => ((global::FenteBex.MAUI.Shared.Services.Pos.PosSettings)obj).EReceiptKidEnabled,
                Setter = static (obj, value) => ((global::FenteBex.MAUI.Shared.Services.Pos.PosSettings)obj).EReceiptKidEnabled = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "EReceiptKidEnabled",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::FenteBex.MAUI.Shared.Services.Pos.PosSettings).GetProperty("EReceiptKidEnabled", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::System.Boolean), global::System.Type.EmptyTypes, modifiers: null),
            };
            // Position 7 places EReceiptKidEnabled just before CatalogSource in the written
            // object.
            properties[7] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info7);

            // CatalogSource uses the PosCatalogSource contract exposed above, so how its value
            // looks in JSON is decided by that type's converter, not by this record.
            var info8 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::FenteBex.MAUI.Shared.Services.Pos.PosCatalogSource>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::FenteBex.MAUI.Shared.Services.Pos.PosSettings),
                Converter = null,
                Getter = static obj => ((global::FenteBex.MAUI.Shared.Services.Pos.PosSettings)obj).CatalogSource,
                Setter = static (obj, value) => ((global::FenteBex.MAUI.Shared.Services.Pos.PosSettings)obj).CatalogSource = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "CatalogSource",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::FenteBex.MAUI.Shared.Services.Pos.PosSettings).GetProperty("CatalogSource", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::FenteBex.MAUI.Shared.Services.Pos.PosCatalogSource), global::System.Type.EmptyTypes, modifiers: null),
            };
            // The AttributeProviderFactory lambda searches with public, non-public and instance
            // binding flags and matches on return type PosCatalogSource. Renaming the property or
            // changing its type without updating this record would make that lookup return null.
            properties[8] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info8);

            // String members are where WhenWritingNull matters. A null BaseLinkerInventoryId is
            // left out of the output completely, while an empty string is still written as "".
            var info9 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.String>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::FenteBex.MAUI.Shared.Services.Pos.PosSettings),
                Converter = null,
                Getter = static obj => ((global::FenteBex.MAUI.Shared.Services.Pos.PosSettings)obj).BaseLinkerInventoryId,
                Setter = static (obj, value) => ((global::FenteBex.MAUI.Shared.Services.Pos.PosSettings)obj).BaseLinkerInventoryId = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "BaseLinkerInventoryId",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::FenteBex.MAUI.Shared.Services.Pos.PosSettings).GetProperty("BaseLinkerInventoryId", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::System.String), global::System.Type.EmptyTypes, modifiers: null),
            };
            // Because nulls are not written, a saved null comes back after reading as whatever
            // PosSettings assigns during construction. That means it stays null only if the
            // property starts out null.
            properties[9] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info9);

            // BaseLinkerWarehouseId is a string with the same rules: omitted when null and
            // assigned only when its key is present in the input.
            var info10 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.String>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::FenteBex.MAUI.Shared.Services.Pos.PosSettings),
                Converter = null,
                Getter = static obj => ((global::FenteBex.MAUI.Shared.Services.Pos.PosSettings)obj).BaseLinkerWarehouseId,
                Setter = static (obj, value) => ((global::FenteBex.MAUI.Shared.Services.Pos.PosSettings)obj).BaseLinkerWarehouseId = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "BaseLinkerWarehouseId",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::FenteBex.MAUI.Shared.Services.Pos.PosSettings).GetProperty("BaseLinkerWarehouseId", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::System.String), global::System.Type.EmptyTypes, modifiers: null),
            };
            // Position 10 keeps the warehouse id between the inventory id and the price-group id
            // in the output.
            properties[10] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info10);

            // BaseLinkerPriceGroupId is a string member. As with the others, a JSON null in the
            // input calls the setter with null, while a missing key leaves the current value
            // alone.
            var info11 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.String>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::FenteBex.MAUI.Shared.Services.Pos.PosSettings),
                Converter = null,
                Getter = static obj => ((global::FenteBex.MAUI.Shared.Services.Pos.PosSettings)obj).BaseLinkerPriceGroupId,
                Setter = static (obj, value) => ((global::FenteBex.MAUI.Shared.Services.Pos.PosSettings)obj).BaseLinkerPriceGroupId = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "BaseLinkerPriceGroupId",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::FenteBex.MAUI.Shared.Services.Pos.PosSettings).GetProperty("BaseLinkerPriceGroupId", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::System.String), global::System.Type.EmptyTypes, modifiers: null),
            };
            // Index 11 completes the group of three id strings held at positions 9 to 11.
            properties[11] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info11);

            // OmsOrdersEnabled is a bool and is written even when false, unlike the string members
            // around it.
            var info12 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Boolean>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::FenteBex.MAUI.Shared.Services.Pos.PosSettings),
                Converter = null,
                Getter = static obj => ((global::FenteBex.MAUI.Shared.Services.Pos.PosSettings)obj).OmsOrdersEnabled,
                Setter = static (obj, value) => ((global::FenteBex.MAUI.Shared.Services.Pos.PosSettings)obj).OmsOrdersEnabled = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "OmsOrdersEnabled",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::FenteBex.MAUI.Shared.Services.Pos.PosSettings).GetProperty("OmsOrdersEnabled", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::System.Boolean), global::System.Type.EmptyTypes, modifiers: null),
            };
            // Position 12 puts this flag just before the four OmsOrder* string members.
            properties[12] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info12);

            // OmsOrderStatusId is stored as a string, so a numeric JSON value such as 5 fails to
            // read. The input must give it in quotes, as "5".
            var info13 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.String>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::FenteBex.MAUI.Shared.Services.Pos.PosSettings),
                Converter = null,
                Getter = static obj => ((global::FenteBex.MAUI.Shared.Services.Pos.PosSettings)obj).OmsOrderStatusId,
                Setter = static (obj, value) => ((global::FenteBex.MAUI.Shared.Services.Pos.PosSettings)obj).OmsOrderStatusId = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "OmsOrderStatusId",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::FenteBex.MAUI.Shared.Services.Pos.PosSettings).GetProperty("OmsOrderStatusId", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::System.String), global::System.Type.EmptyTypes, modifiers: null),
            };
            // A null OmsOrderStatusId is left out when writing, following the context-wide ignore
            // rule.
            properties[13] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info13);

            // OmsOrderPaymentMethod is a string member mapped with the default string converter
            // from the options.
            var info14 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.String>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::FenteBex.MAUI.Shared.Services.Pos.PosSettings),
                Converter = null,
                Getter = static obj => ((global::FenteBex.MAUI.Shared.Services.Pos.PosSettings)obj).OmsOrderPaymentMethod,
                Setter = static (obj, value) => ((global::FenteBex.MAUI.Shared.Services.Pos.PosSettings)obj).OmsOrderPaymentMethod = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "OmsOrderPaymentMethod",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::FenteBex.MAUI.Shared.Services.Pos.PosSettings).GetProperty("OmsOrderPaymentMethod", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::System.String), global::System.Type.EmptyTypes, modifiers: null),
            };
            // Index 14 keeps the payment method after the status id in the written object.
            properties[14] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info14);

            // OmsOrderDeliveryMethod is a string with the same null omission and missing-key
            // behavior as the other OmsOrder* strings.
            var info15 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.String>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::FenteBex.MAUI.Shared.Services.Pos.PosSettings),
                Converter = null,
                Getter = static obj => ((global::FenteBex.MAUI.Shared.Services.Pos.PosSettings)obj).OmsOrderDeliveryMethod,
                Setter = static (obj, value) => ((global::FenteBex.MAUI.Shared.Services.Pos.PosSettings)obj).OmsOrderDeliveryMethod = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "OmsOrderDeliveryMethod",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::FenteBex.MAUI.Shared.Services.Pos.PosSettings).GetProperty("OmsOrderDeliveryMethod", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::System.String), global::System.Type.EmptyTypes, modifiers: null),
            };
            // Position 15 comes before OmsOrderMarkerField at 16, the last member that is written.
            properties[15] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info15);

            // OmsOrderMarkerField is a string member. It is separate from MarkerFieldId below,
            // which is an Int32 and is never read or written.
            var info16 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.String>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::FenteBex.MAUI.Shared.Services.Pos.PosSettings),
                Converter = null,
                Getter = static obj => ((global::FenteBex.MAUI.Shared.Services.Pos.PosSettings)obj).OmsOrderMarkerField,
                Setter = static (obj, value) => ((global::FenteBex.MAUI.Shared.Services.Pos.PosSettings)obj).OmsOrderMarkerField = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "OmsOrderMarkerField",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::FenteBex.MAUI.Shared.Services.Pos.PosSettings).GetProperty("OmsOrderMarkerField", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::System.String), global::System.Type.EmptyTypes, modifiers: null),
            };
            // Index 16 makes OmsOrderMarkerField the final key that can appear in the written
            // JSON.
            properties[16] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info16);

            // OmsOrdersFromUtc is a nullable DateTime. When it has no value, WhenWritingNull
            // leaves the key out. When it has a value, it is written as ISO 8601 text whose suffix
            // follows the DateTime Kind: Utc adds a trailing Z, Local adds an offset, and
            // Unspecified adds nothing.
            var info17 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Nullable<global::System.DateTime>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::FenteBex.MAUI.Shared.Services.Pos.PosSettings),
                Converter = null,
                Getter = static obj => ((global::FenteBex.MAUI.Shared.Services.Pos.PosSettings)obj).OmsOrdersFromUtc,
                Setter = static (obj, value) => ((global::FenteBex.MAUI.Shared.Services.Pos.PosSettings)obj).OmsOrdersFromUtc = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "OmsOrdersFromUtc",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::FenteBex.MAUI.Shared.Services.Pos.PosSettings).GetProperty("OmsOrdersFromUtc", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::System.Nullable<global::System.DateTime>), global::System.Type.EmptyTypes, modifiers: null),
            };
            // On reading, a JSON null sets OmsOrdersFromUtc to no value, and an absent key keeps
            // the value from construction.
            properties[17] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info17);

            // MarkerFieldId has no getter or setter and its IgnoreCondition is Always, so it is
            // never written, and no incoming value can be assigned to it. It is still listed so
            // that the contract records the member as deliberately excluded.
            var info18 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Int32>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::FenteBex.MAUI.Shared.Services.Pos.PosSettings),
                Converter = null,
                Getter = null,
                Setter = null,
                IgnoreCondition = global::System.Text.Json.Serialization.JsonIgnoreCondition.Always,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "MarkerFieldId",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::FenteBex.MAUI.Shared.Services.Pos.PosSettings).GetProperty("MarkerFieldId", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::System.Int32), global::System.Type.EmptyTypes, modifiers: null),
            };
            // The last slot, index 18, holds the ignored member. It sits in the array without
            // affecting the written output or the order of the other eighteen members.
            properties[18] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info18);

            // The filled array becomes the member list of the PosSettings contract, in this index
            // order.
            return properties;
        }
    }
}
#pragma warning restore CS8765 // Nullability of type of parameter doesn't match overridden member (possibly because of nullability attributes).
#pragma warning restore CS8767 // Nullability of reference types in type of parameter doesn't match implicitly implemented member (possibly because of nullability attributes).
