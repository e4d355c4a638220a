#pragma warning disable CS0219, CS0162

namespace FenteBex.MAUI.Shared.Services.Pos
{
    using System;
    using System.Collections.Generic;
    using System.Text.Json;
    using System.Text.Json.Serialization;
    using System.Text.Json.Serialization.Converters;
    using System.Text.Json.Serialization.Metadata;

    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Text.Json.SourceGeneration", "10.0.14.42308")]
    [JsonSourceGenerationOptions(WriteIndented = false, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]
    [JsonSerializable(typeof(FenteBex.MAUI.Shared.Services.Pos.PosSettings))]
    [JsonSerializable(typeof(FenteBex.MAUI.Shared.Services.Pos.PosParkedCartData))]
    [JsonSerializable(typeof(FenteBex.MAUI.Shared.Services.Pos.PosCatalogSnapshot))]
    public sealed partial class PosJsonContext : JsonSerializerContext, IJsonTypeInfoResolver
    {
        /// <summary>
        /// Cache for the bool metadata. It stays null until the Boolean property is first read.
        /// </summary>
        private JsonTypeInfo<bool>? _Boolean;
        /// <summary>
        /// The first read resolves through Options.GetTypeInfo, so whatever resolver chain the
        /// options hold decides the result, and the cast expects bool-typed info back. Later reads
        /// return the cached instance without another lookup.
        /// </summary>
        public JsonTypeInfo<bool> Boolean => _Boolean ??= (JsonTypeInfo<bool>)Options.GetTypeInfo(typeof(bool));

        /// <summary>
        /// Builds bool metadata for the given options. Type info supplied by
        /// TryGetTypeInfoForRuntimeCustomConverter takes precedence; otherwise the library's
        /// built-in Boolean converter backs a plain value-type info.
        /// </summary>
        private JsonTypeInfo<bool> Create_Boolean(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<bool>(options, out JsonTypeInfo<bool> jsonTypeInfo))
            {
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<bool>(options, JsonMetadataServices.BooleanConverter);
            }
            // Marks this context as the resolver that produced the info, whichever branch built
            // it.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Cache for the decimal metadata, filled on first read of the Decimal property.
        /// </summary>
        private JsonTypeInfo<decimal>? _Decimal;
        public JsonTypeInfo<decimal> Decimal => _Decimal ??= (JsonTypeInfo<decimal>)Options.GetTypeInfo(typeof(decimal));

        /// <summary>
        /// Same pattern as Create_Boolean, falling back to the built-in decimal converter.
        /// </summary>
        private JsonTypeInfo<decimal> Create_Decimal(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<decimal>(options, out JsonTypeInfo<decimal> jsonTypeInfo))
            {
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<decimal>(options, JsonMetadataServices.DecimalConverter);
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Cache for the nullable decimal metadata, filled on first read of NullableDecimal.
        /// </summary>
        private JsonTypeInfo<decimal?>? _NullableDecimal;
        public JsonTypeInfo<decimal?> NullableDecimal => _NullableDecimal ??= (JsonTypeInfo<decimal?>)Options.GetTypeInfo(typeof(decimal?));

        /// <summary>
        /// Nullable decimal needs a wrapping converter, because no single built-in converter covers
        /// decimal?.
        /// </summary>
        private JsonTypeInfo<decimal?> Create_NullableDecimal(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<decimal?>(options, out JsonTypeInfo<decimal?> jsonTypeInfo))
            {
                // The nullable converter wraps the decimal converter taken from the options. A
                // JSON null therefore maps to null, while a number such as 12.50 goes through the
                // decimal path and becomes 12.50m.
                JsonConverter converter = JsonMetadataServices.GetNullableConverter<decimal>(options);
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<decimal?>(options, converter);
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Cache for PosCategory metadata, filled on first read of the PosCategory property.
        /// </summary>
        private JsonTypeInfo<global::FenteBex.MAUI.Shared.Data.PosCategory>? _PosCategory;
        public JsonTypeInfo<global::FenteBex.MAUI.Shared.Data.PosCategory> PosCategory => _PosCategory ??= (JsonTypeInfo<global::FenteBex.MAUI.Shared.Data.PosCategory>)Options.GetTypeInfo(typeof(global::FenteBex.MAUI.Shared.Data.PosCategory));

        /// <summary>
        /// Builds object metadata for PosCategory. It combines a creator, a lazy member list and a
        /// direct write handler, unless TryGetTypeInfoForRuntimeCustomConverter already supplies
        /// the type info.
        /// </summary>
        private JsonTypeInfo<global::FenteBex.MAUI.Shared.Data.PosCategory> Create_PosCategory(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::FenteBex.MAUI.Shared.Data.PosCategory>(options, out JsonTypeInfo<global::FenteBex.MAUI.Shared.Data.PosCategory> jsonTypeInfo))
            {
                var objectInfo = new JsonObjectInfoValues<global::FenteBex.MAUI.Shared.Data.PosCategory>
                {
                    // Reading creates the object with its parameterless constructor and then
                    // assigns each member through the setters in PosCategoryPropInit. No
                    // constructor-parameter binding is used, since both parameterized entries are
                    // null.
                    ObjectCreator = static () => new global::FenteBex.MAUI.Shared.Data.PosCategory(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => PosCategoryPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = static () => typeof(global::FenteBex.MAUI.Shared.Data.PosCategory).GetConstructor(InstanceMemberBindingFlags, null, System.Array.Empty<global::System.Type>(), null),
                    SerializeHandler = PosCategorySerializeHandler
                };

                // CreateObjectInfo turns the collected values into the type info. The member list
                // is only built when the initializer lambda runs, and that lambda uses the
                // captured options rather than its argument.
                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::FenteBex.MAUI.Shared.Data.PosCategory>(options, objectInfo);
                // Leaving type-level number handling unset lets the options-wide setting apply to
                // this type.
                jsonTypeInfo.NumberHandling = null;
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Describes the six PosCategory members in this order: Id, Name, Color, Icon, SortOrder,
        /// IsArchived. Each entry gives static getter and setter lambdas that cast the boxed
        /// object. Because JsonPropertyName is null, the CLR name serves as the JSON name. A
        /// reflection lookup for the member's attributes runs only when that lookup is needed.
        /// </summary>
        private static JsonPropertyInfo[] PosCategoryPropInit(JsonSerializerOptions options)
        {
            // The array size must equal the number of entries filled below: six members fill
            // indices 0 through 5.
            var properties = new JsonPropertyInfo[6];
            // A null Converter means the int converter is taken from the options when the property
            // info is created.
            var info0 = new JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::FenteBex.MAUI.Shared.Data.PosCategory),
                Converter = null,
                Getter = static obj => ((global::FenteBex.MAUI.Shared.Data.PosCategory)obj).Id,
                Setter = static (obj, value) => ((global::FenteBex.MAUI.Shared.Data.PosCategory)obj).Id = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Id",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::FenteBex.MAUI.Shared.Data.PosCategory).GetProperty("Id", InstanceMemberBindingFlags, null, typeof(int), System.Array.Empty<global::System.Type>(), null),
            };
            // Each CreatePropertyInfo call binds the description to the same options the type info
            // uses.
            properties[0] = JsonMetadataServices.CreatePropertyInfo(options, info0);

            var info1 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::FenteBex.MAUI.Shared.Data.PosCategory),
                Converter = null,
                Getter = static obj => ((global::FenteBex.MAUI.Shared.Data.PosCategory)obj).Name,
                Setter = static (obj, value) => ((global::FenteBex.MAUI.Shared.Data.PosCategory)obj).Name = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Name",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::FenteBex.MAUI.Shared.Data.PosCategory).GetProperty("Name", InstanceMemberBindingFlags, null, typeof(string), System.Array.Empty<global::System.Type>(), null),
            };
            // Name is flagged non-nullable for both getting and setting. These flags only take
            // effect when the options enable RespectNullableAnnotations, in which case a null Name
            // is rejected. Color and Icon keep the default and accept null.
            properties[1] = JsonMetadataServices.CreatePropertyInfo(options, info1);
            properties[1].IsGetNullable = false;
            properties[1].IsSetNullable = false;

            // Color gets no nullability flags, so a JSON null is accepted and stored as null.
            var info2 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::FenteBex.MAUI.Shared.Data.PosCategory),
                Converter = null,
                Getter = static obj => ((global::FenteBex.MAUI.Shared.Data.PosCategory)obj).Color,
                Setter = static (obj, value) => ((global::FenteBex.MAUI.Shared.Data.PosCategory)obj).Color = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Color",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::FenteBex.MAUI.Shared.Data.PosCategory).GetProperty("Color", InstanceMemberBindingFlags, null, typeof(string), System.Array.Empty<global::System.Type>(), null),
            };
            properties[2] = JsonMetadataServices.CreatePropertyInfo(options, info2);

            // Icon is handled like Color: a null value is allowed on read and omitted on write.
            var info3 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::FenteBex.MAUI.Shared.Data.PosCategory),
                Converter = null,
                Getter = static obj => ((global::FenteBex.MAUI.Shared.Data.PosCategory)obj).Icon,
                Setter = static (obj, value) => ((global::FenteBex.MAUI.Shared.Data.PosCategory)obj).Icon = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Icon",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::FenteBex.MAUI.Shared.Data.PosCategory).GetProperty("Icon", InstanceMemberBindingFlags, null, typeof(string), System.Array.Empty<global::System.Type>(), null),
            };
            properties[3] = JsonMetadataServices.CreatePropertyInfo(options, info3);

            // SortOrder is an int, so a missing JSON value leaves it at whatever the constructor
            // set.
            var info4 = new JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::FenteBex.MAUI.Shared.Data.PosCategory),
                Converter = null,
                Getter = static obj => ((global::FenteBex.MAUI.Shared.Data.PosCategory)obj).SortOrder,
                Setter = static (obj, value) => ((global::FenteBex.MAUI.Shared.Data.PosCategory)obj).SortOrder = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "SortOrder",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::FenteBex.MAUI.Shared.Data.PosCategory).GetProperty("SortOrder", InstanceMemberBindingFlags, null, typeof(int), System.Array.Empty<global::System.Type>(), null),
            };
            properties[4] = JsonMetadataServices.CreatePropertyInfo(options, info4);

            // IsArchived uses the bool converter resolved from the options, since Converter is
            // null.
            var info5 = new JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::FenteBex.MAUI.Shared.Data.PosCategory),
                Converter = null,
                Getter = static obj => ((global::FenteBex.MAUI.Shared.Data.PosCategory)obj).IsArchived,
                Setter = static (obj, value) => ((global::FenteBex.MAUI.Shared.Data.PosCategory)obj).IsArchived = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "IsArchived",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::FenteBex.MAUI.Shared.Data.PosCategory).GetProperty("IsArchived", InstanceMemberBindingFlags, null, typeof(bool), System.Array.Empty<global::System.Type>(), null),
            };
            properties[5] = JsonMetadataServices.CreatePropertyInfo(options, info5);

            // The array order here matches the order in which PosCategorySerializeHandler writes
            // the members.
            return properties;
        }

        /// <summary>
        /// Writes a PosCategory directly with the writer, instead of walking the per-member
        /// metadata.
        /// </summary>
        private void PosCategorySerializeHandler(Utf8JsonWriter writer, global::FenteBex.MAUI.Shared.Data.PosCategory? value)
        {
            // A null category is written as the JSON null literal and not as an empty object.
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            // Id, SortOrder and IsArchived are value types, so they are always written, even when
            // they are 0 or false.
            writer.WriteNumber(PropName_Id, value.Id);
            // Each string is read once into a local, so the null test and the write see the same
            // value. Null strings are skipped to match WhenWritingNull. For example, Id 3, Name
            // "Drinks", Color null, Icon null, SortOrder 0 and IsArchived false writes Id, Name,
            // SortOrder and IsArchived, with Color and Icon absent.
            string? __value_Name = value.Name;
            if (__value_Name != null)
            {
                writer.WriteString(PropName_Name, __value_Name);
            }
            // Color follows the same read-once, skip-if-null rule as Name.
            string? __value_Color = value.Color;
            if (__value_Color != null)
            {
                writer.WriteString(PropName_Color, __value_Color);
            }
            // Icon follows the same read-once, skip-if-null rule as Name.
            string? __value_Icon = value.Icon;
            if (__value_Icon != null)
            {
                writer.WriteString(PropName_Icon, __value_Icon);
            }
            writer.WriteNumber(PropName_SortOrder, value.SortOrder);
            writer.WriteBoolean(PropName_IsArchived, value.IsArchived);
            // Closes the object opened above; every path that reaches here has written the three
            // value-type members.
            writer.WriteEndObject();
        }

        /// <summary>
        /// Cache for PosModifierGroup metadata, filled on first read of the PosModifierGroup
        /// property.
        /// </summary>
        private JsonTypeInfo<global::FenteBex.MAUI.Shared.Data.PosModifierGroup>? _PosModifierGroup;
        public JsonTypeInfo<global::FenteBex.MAUI.Shared.Data.PosModifierGroup> PosModifierGroup => _PosModifierGroup ??= (JsonTypeInfo<global::FenteBex.MAUI.Shared.Data.PosModifierGroup>)Options.GetTypeInfo(typeof(global::FenteBex.MAUI.Shared.Data.PosModifierGroup));

        /// <summary>
        /// Combining Instance with both Public and NonPublic lets the constructor and property
        /// lookups find members whatever their access level.
        /// </summary>
        private const global::System.Reflection.BindingFlags InstanceMemberBindingFlags = global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic;

        /// <summary>
        /// Cache slots, null until filled, for the metadata of the remaining types this context
        /// handles, including their list and nullable forms.
        /// </summary>
        private JsonTypeInfo<global::FenteBex.MAUI.Shared.Data.PosProduct>? _PosProduct;

        private JsonTypeInfo<global::FenteBex.MAUI.Shared.Data.PosProductCode>? _PosProductCode;

        private JsonTypeInfo<global::FenteBex.MAUI.Shared.Data.PosProductModifierGroup>? _PosProductModifierGroup;

        private JsonTypeInfo<global::FenteBex.MAUI.Shared.Data.PosProductOrigin>? _PosProductOrigin;

        private JsonTypeInfo<global::FenteBex.MAUI.Shared.Data.PosModifierOption>? _PosModifierOption;

        private JsonTypeInfo<global::FenteBex.MAUI.Shared.Services.Pos.PosCartModifier>? _PosCartModifier;

        private JsonTypeInfo<global::FenteBex.MAUI.Shared.Services.Pos.PosCashMode>? _PosCashMode;

        private JsonTypeInfo<global::FenteBex.MAUI.Shared.Services.Pos.PosCatalogSnapshot>? _PosCatalogSnapshot;

        private JsonTypeInfo<global::FenteBex.MAUI.Shared.Services.Pos.PosCatalogSource>? _PosCatalogSource;

        private JsonTypeInfo<global::FenteBex.MAUI.Shared.Services.Pos.PosDiscount>? _PosDiscount;

        private JsonTypeInfo<global::FenteBex.MAUI.Shared.Services.Pos.PosDiscountMode>? _PosDiscountMode;

        private JsonTypeInfo<global::FenteBex.MAUI.Shared.Services.Pos.PosParkedCartData>? _PosParkedCartData;

        private JsonTypeInfo<global::FenteBex.MAUI.Shared.Services.Pos.PosParkedLine>? _PosParkedLine;

        private JsonTypeInfo<global::FenteBex.MAUI.Shared.Services.Pos.PosPayment>? _PosPayment;

        private JsonTypeInfo<global::FenteBex.MAUI.Shared.Services.Pos.PosSettings>? _PosSettings;

        /// <summary>
        /// The list caches hold metadata for whole List&lt;T&gt; values, separate from the metadata
        /// of their element types.
        /// </summary>
        private JsonTypeInfo<global::System.Collections.Generic.List<global::FenteBex.MAUI.Shared.Data.PosCategory>>? _ListPosCategory;

        private JsonTypeInfo<global::System.Collections.Generic.List<global::FenteBex.MAUI.Shared.Data.PosModifierGroup>>? _ListPosModifierGroup;

        private JsonTypeInfo<global::System.Collections.Generic.List<global::FenteBex.MAUI.Shared.Data.PosModifierOption>>? _ListPosModifierOption;

        private JsonTypeInfo<global::System.Collections.Generic.List<global::FenteBex.MAUI.Shared.Data.PosProduct>>? _ListPosProduct;

        private JsonTypeInfo<global::System.Collections.Generic.List<global::FenteBex.MAUI.Shared.Data.PosProductCode>>? _ListPosProductCode;

        private JsonTypeInfo<global::System.Collections.Generic.List<global::FenteBex.MAUI.Shared.Data.PosProductModifierGroup>>? _ListPosProductModifierGroup;

        private JsonTypeInfo<global::System.Collections.Generic.List<global::FenteBex.MAUI.Shared.Services.Pos.PosCartModifier>>? _ListPosCartModifier;

        private JsonTypeInfo<global::System.Collections.Generic.List<global::FenteBex.MAUI.Shared.Services.Pos.PosParkedLine>>? _ListPosParkedLine;

        /// <summary>
        /// The primitive caches cover the DateTime, int and string values, and their nullable
        /// forms, that the object types carry.
        /// </summary>
        private JsonTypeInfo<global::System.DateTime>? _DateTime;

        private JsonTypeInfo<global::System.DateTime?>? _NullableDateTime;

        private JsonTypeInfo<int>? _Int32;

        private JsonTypeInfo<int?>? _NullableInt32;

        private JsonTypeInfo<string>? _String;

        /// <summary>
        /// Builds PosModifierGroup metadata the same way Create_PosCategory builds PosCategory
        /// metadata. Here PosModifierGroupPropInit supplies the members and
        /// PosModifierGroupSerializeHandler supplies the direct write path.
        /// </summary>
        private JsonTypeInfo<global::FenteBex.MAUI.Shared.Data.PosModifierGroup> Create_PosModifierGroup(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::FenteBex.MAUI.Shared.Data.PosModifierGroup>(options, out JsonTypeInfo<global::FenteBex.MAUI.Shared.Data.PosModifierGroup> jsonTypeInfo))
            {
                var objectInfo = new JsonObjectInfoValues<global::FenteBex.MAUI.Shared.Data.PosModifierGroup>
                {
                    // Reading creates the group with its parameterless constructor and then fills
                    // members through the setters.
                    ObjectCreator = static () => new global::FenteBex.MAUI.Shared.Data.PosModifierGroup(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => PosModifierGroupPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = static () => typeof(global::FenteBex.MAUI.Shared.Data.PosModifierGroup).GetConstructor(InstanceMemberBindingFlags, null, System.Array.Empty<global::System.Type>(), null),
                    SerializeHandler = PosModifierGroupSerializeHandler
                };

                // The member list is deferred until the initializer runs, and it uses the captured
                // options.
                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::FenteBex.MAUI.Shared.Data.PosModifierGroup>(options, objectInfo);
                // Leaving number handling unset here defers to the options-wide setting, as for
                // PosCategory.
                jsonTypeInfo.NumberHandling = null;
            }
            // Marks this context as the producer even when a runtime converter supplied the info.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
