#pragma warning disable

namespace FenteBex.MAUI.Shared.Services.Pos
{
    public sealed partial class PosJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        /// <summary>
        /// Gets the <see cref="global::System.Text.Json.Serialization.Metadata.JsonTypeInfo{T}"/> for the FenteBex.MAUI.Shared.Services.Pos.PosDiscountMode type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::FenteBex.MAUI.Shared.Services.Pos.PosDiscountMode> PosDiscountMode
        {
            get => _PosDiscountMode ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::FenteBex.MAUI.Shared.Services.Pos.PosDiscountMode>)Options.GetTypeInfo(typeof(global::FenteBex.MAUI.Shared.Services.Pos.PosDiscountMode));
        }

        /// <summary>
        /// Gets the <see cref="global::System.Text.Json.Serialization.Metadata.JsonTypeInfo{T}"/> for the FenteBex.MAUI.Shared.Services.Pos.PosParkedCartData type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::FenteBex.MAUI.Shared.Services.Pos.PosParkedCartData> PosParkedCartData
        {
            get => _PosParkedCartData ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::FenteBex.MAUI.Shared.Services.Pos.PosParkedCartData>)Options.GetTypeInfo(typeof(global::FenteBex.MAUI.Shared.Services.Pos.PosParkedCartData));
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] PosDiscountPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[6];

            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::FenteBex.MAUI.Shared.Services.Pos.PosDiscountMode>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::FenteBex.MAUI.Shared.Services.Pos.PosDiscount),
                Converter = null,
                Getter = static obj => ((global::FenteBex.MAUI.Shared.Services.Pos.PosDiscount)obj).Mode,
                Setter = static (obj, value) => ((global::FenteBex.MAUI.Shared.Services.Pos.PosDiscount)obj).Mode = value,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Mode",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::FenteBex.MAUI.Shared.Services.Pos.PosDiscount).GetProperty("Mode", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::FenteBex.MAUI.Shared.Services.Pos.PosDiscountMode), global::System.Array.Empty<global::System.Type>(), null)!,
            };

            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info0);

            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<decimal>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::FenteBex.MAUI.Shared.Services.Pos.PosDiscount),
                Converter = null,
                Getter = static obj => ((global::FenteBex.MAUI.Shared.Services.Pos.PosDiscount)obj).Value,
                Setter = static (obj, value) => ((global::FenteBex.MAUI.Shared.Services.Pos.PosDiscount)obj).Value = value,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Value",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::FenteBex.MAUI.Shared.Services.Pos.PosDiscount).GetProperty("Value", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(decimal), global::System.Array.Empty<global::System.Type>(), null)!,
            };

            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info1);

            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::FenteBex.MAUI.Shared.Services.Pos.PosDiscount),
                Converter = null,
                Getter = static obj => ((global::FenteBex.MAUI.Shared.Services.Pos.PosDiscount)obj).Reason,
                Setter = static (obj, value) => ((global::FenteBex.MAUI.Shared.Services.Pos.PosDiscount)obj).Reason = value,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Reason",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::FenteBex.MAUI.Shared.Services.Pos.PosDiscount).GetProperty("Reason", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null)!,
            };

            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info2);

            var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::FenteBex.MAUI.Shared.Services.Pos.PosDiscount),
                Converter = null,
                Getter = static obj => ((global::FenteBex.MAUI.Shared.Services.Pos.PosDiscount)obj).PresetId,
                Setter = static (obj, value) => ((global::FenteBex.MAUI.Shared.Services.Pos.PosDiscount)obj).PresetId = value,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "PresetId",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::FenteBex.MAUI.Shared.Services.Pos.PosDiscount).GetProperty("PresetId", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(int?), global::System.Array.Empty<global::System.Type>(), null)!,
            };

            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info3);

            var info4 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::FenteBex.MAUI.Shared.Services.Pos.PosDiscount),
                Converter = null,
                Getter = static obj => ((global::FenteBex.MAUI.Shared.Services.Pos.PosDiscount)obj).ApprovedByUserId,
                Setter = static (obj, value) => ((global::FenteBex.MAUI.Shared.Services.Pos.PosDiscount)obj).ApprovedByUserId = value,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "ApprovedByUserId",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::FenteBex.MAUI.Shared.Services.Pos.PosDiscount).GetProperty("ApprovedByUserId", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(int?), global::System.Array.Empty<global::System.Type>(), null)!,
            };

            properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info4);

            var info5 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::FenteBex.MAUI.Shared.Services.Pos.PosDiscount),
                Converter = null,
                Getter = static obj => ((global::FenteBex.MAUI.Shared.Services.Pos.PosDiscount)obj).ApprovedByName,
                Setter = static (obj, value) => ((global::FenteBex.MAUI.Shared.Services.Pos.PosDiscount)obj).ApprovedByName = value,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "ApprovedByName",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::FenteBex.MAUI.Shared.Services.Pos.PosDiscount).GetProperty("ApprovedByName", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null)!,
            };

            properties[5] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info5);

            return properties;
        }

        private void PosDiscountSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::FenteBex.MAUI.Shared.Services.Pos.PosDiscount value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            writer.WritePropertyName(PropName_Mode);

            global::System.Text.Json.JsonSerializer.Serialize(writer, value.Mode, PosDiscountMode);

            writer.WriteNumber(PropName_Value, value.Value);

            if (value.Reason is not null)
            {
                writer.WriteString(PropName_Reason, value.Reason);
            }

            if (value.PresetId is { } __value_PresetId)
            {
                writer.WritePropertyName(PropName_PresetId);
                global::System.Text.Json.JsonSerializer.Serialize(writer, __value_PresetId, NullableInt32);
            }

            if (value.ApprovedByUserId is { } __value_ApprovedByUserId)
            {
                writer.WritePropertyName(PropName_ApprovedByUserId);
                global::System.Text.Json.JsonSerializer.Serialize(writer, __value_ApprovedByUserId, NullableInt32);
            }

            if (value.ApprovedByName is not null)
            {
                writer.WriteString(PropName_ApprovedByName, value.ApprovedByName);
            }

            writer.WriteEndObject();
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::FenteBex.MAUI.Shared.Services.Pos.PosDiscountMode> Create_PosDiscountMode(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::FenteBex.MAUI.Shared.Services.Pos.PosDiscountMode>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::FenteBex.MAUI.Shared.Services.Pos.PosDiscountMode> jsonTypeInfo))
            {
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<global::FenteBex.MAUI.Shared.Services.Pos.PosDiscountMode>(options, global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.GetEnumConverter<global::FenteBex.MAUI.Shared.Services.Pos.PosDiscountMode>(options));
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::FenteBex.MAUI.Shared.Services.Pos.PosParkedCartData> Create_PosParkedCartData(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::FenteBex.MAUI.Shared.Services.Pos.PosParkedCartData>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::FenteBex.MAUI.Shared.Services.Pos.PosParkedCartData> jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::FenteBex.MAUI.Shared.Services.Pos.PosParkedCartData>
                {
                    ObjectCreator = static () => new global::FenteBex.MAUI.Shared.Services.Pos.PosParkedCartData(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => PosParkedCartDataPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = static () => typeof(global::FenteBex.MAUI.Shared.Services.Pos.PosParkedCartData).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, global::System.Array.Empty<global::System.Type>(), null),
                    SerializeHandler = PosParkedCartDataSerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::FenteBex.MAUI.Shared.Services.Pos.PosParkedCartData>(options, objectInfo);
                jsonTypeInfo.NumberHandling = default;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
#pragma warning restore
