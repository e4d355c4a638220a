#pragma warning disable CS8669

namespace FenteBex.MAUI.Shared.Services.Pos
{
    using System;
    using System.Collections.Generic;
    using System.Text.Json;
    using System.Text.Json.Serialization;
    using System.Text.Json.Serialization.Metadata;

    /// <summary>
    /// Source generated JSON type metadata for assembly FenteBex.MAUI.Shared.
    /// </summary>
    public sealed partial class PosJsonContext : JsonSerializerContext, IJsonTypeInfoResolver
    {
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] PosParkedCartDataPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[11];
            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.List<global::FenteBex.MAUI.Shared.Services.Pos.PosParkedLine>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::FenteBex.MAUI.Shared.Services.Pos.PosParkedCartData),
                Converter = null,
                Getter = static obj => ((global::FenteBex.MAUI.Shared.Services.Pos.PosParkedCartData)obj).Lines,
                Setter = static (obj, value) => ((global::FenteBex.MAUI.Shared.Services.Pos.PosParkedCartData)obj).Lines = value,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Lines",
                JsonPropertyName = null,
#if !ROSLYN4_4_OR_GREATER
                AttributeProviderFactory = static () => typeof(global::FenteBex.MAUI.Shared.Services.Pos.PosParkedCartData).GetProperty("Lines", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::System.Collections.Generic.List<global::FenteBex.MAUI.Shared.Services.Pos.PosParkedLine>), global::System.Array.Empty<global::System.Type>(), null),
#endif
            };
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info0);
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;
            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::FenteBex.MAUI.Shared.Services.Pos.PosDiscountMode>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::FenteBex.MAUI.Shared.Services.Pos.PosParkedCartData),
                Converter = null,
                Getter = static obj => ((global::FenteBex.MAUI.Shared.Services.Pos.PosParkedCartData)obj).DiscountMode,
                Setter = static (obj, value) => ((global::FenteBex.MAUI.Shared.Services.Pos.PosParkedCartData)obj).DiscountMode = value,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "DiscountMode",
                JsonPropertyName = null,
#if !ROSLYN4_4_OR_GREATER
                AttributeProviderFactory = static () => typeof(global::FenteBex.MAUI.Shared.Services.Pos.PosParkedCartData).GetProperty("DiscountMode", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::FenteBex.MAUI.Shared.Services.Pos.PosDiscountMode), global::System.Array.Empty<global::System.Type>(), null),
#endif
            };
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info1);
            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<decimal?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::FenteBex.MAUI.Shared.Services.Pos.PosParkedCartData),
                Converter = null,
                Getter = static obj => ((global::FenteBex.MAUI.Shared.Services.Pos.PosParkedCartData)obj).DiscountInput,
                Setter = static (obj, value) => ((global::FenteBex.MAUI.Shared.Services.Pos.PosParkedCartData)obj).DiscountInput = value,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "DiscountInput",
                JsonPropertyName = null,
#if !ROSLYN4_4_OR_GREATER
                AttributeProviderFactory = static () => typeof(global::FenteBex.MAUI.Shared.Services.Pos.PosParkedCartData).GetProperty("DiscountInput", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(decimal?), global::System.Array.Empty<global::System.Type>(), null),
#endif
            };
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info2);
            var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::FenteBex.MAUI.Shared.Services.Pos.PosParkedCartData),
                Converter = null,
                Getter = static obj => ((global::FenteBex.MAUI.Shared.Services.Pos.PosParkedCartData)obj).DiscountReason,
                Setter = static (obj, value) => ((global::FenteBex.MAUI.Shared.Services.Pos.PosParkedCartData)obj).DiscountReason = value,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "DiscountReason",
                JsonPropertyName = null,
#if !ROSLYN4_4_OR_GREATER
                AttributeProviderFactory = static () => typeof(global::FenteBex.MAUI.Shared.Services.Pos.PosParkedCartData).GetProperty("DiscountReason", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
#endif
            };
            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info3);
            var info4 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::FenteBex.MAUI.Shared.Services.Pos.PosParkedCartData),
                Converter = null,
                Getter = static obj => ((global::FenteBex.MAUI.Shared.Services.Pos.PosParkedCartData)obj).DiscountPresetId,
                Setter = static (obj, value) => ((global::FenteBex.MAUI.Shared.Services.Pos.PosParkedCartData)obj).DiscountPresetId = value,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "DiscountPresetId",
                JsonPropertyName = null,
#if !ROSLYN4_4_OR_GREATER
                AttributeProviderFactory = static () => typeof(global::FenteBex.MAUI.Shared.Services.Pos.PosParkedCartData).GetProperty("DiscountPresetId", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(int?), global::System.Array.Empty<global::System.Type>(), null),
#endif
            };
            properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info4);
            var info5 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::FenteBex.MAUI.Shared.Services.Pos.PosParkedCartData),
                Converter = null,
                Getter = static obj => ((global::FenteBex.MAUI.Shared.Services.Pos.PosParkedCartData)obj).DiscountApprovedByUserId,
                Setter = static (obj, value) => ((global::FenteBex.MAUI.Shared.Services.Pos.PosParkedCartData)obj).DiscountApprovedByUserId = value,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "DiscountApprovedByUserId",
                JsonPropertyName = null,
#if !ROSLYN4_4_OR_GREATER
                AttributeProviderFactory = static () => typeof(global::FenteBex.MAUI.Shared.Services.Pos.PosParkedCartData).GetProperty("DiscountApprovedByUserId", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(int?), global::System.Array.Empty<global::System.Type>(), null),
#endif
            };
            properties[5] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info5);
            var info6 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::FenteBex.MAUI.Shared.Services.Pos.PosParkedCartData),
                Converter = null,
                Getter = static obj => ((global::FenteBex.MAUI.Shared.Services.Pos.PosParkedCartData)obj).DiscountApprovedByName,
                Setter = static (obj, value) => ((global::FenteBex.MAUI.Shared.Services.Pos.PosParkedCartData)obj).DiscountApprovedByName = value,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "DiscountApprovedByName",
                JsonPropertyName = null,
#if !ROSLYN4_4_OR_GREATER
                AttributeProviderFactory = static () => typeof(global::FenteBex.MAUI.Shared.Services.Pos.PosParkedCartData).GetProperty("DiscountApprovedByName", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
#endif
            };
            properties[6] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info6);
            var info7 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::FenteBex.MAUI.Shared.Services.Pos.PosPayment>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::FenteBex.MAUI.Shared.Services.Pos.PosParkedCartData),
                Converter = null,
                Getter = static obj => ((global::FenteBex.MAUI.Shared.Services.Pos.PosParkedCartData)obj).Payment,
                Setter = static (obj, value) => ((global::FenteBex.MAUI.Shared.Services.Pos.PosParkedCartData)obj).Payment = value,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Payment",
                JsonPropertyName = null,
#if !ROSLYN4_4_OR_GREATER
                AttributeProviderFactory = static () => typeof(global::FenteBex.MAUI.Shared.Services.Pos.PosParkedCartData).GetProperty("Payment", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::FenteBex.MAUI.Shared.Services.Pos.PosPayment), global::System.Array.Empty<global::System.Type>(), null),
#endif
            };
            properties[7] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info7);
            var info8 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::FenteBex.MAUI.Shared.Services.Pos.PosParkedCartData),
                Converter = null,
                Getter = static obj => ((global::FenteBex.MAUI.Shared.Services.Pos.PosParkedCartData)obj).Nip,
                Setter = static (obj, value) => ((global::FenteBex.MAUI.Shared.Services.Pos.PosParkedCartData)obj).Nip = value,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Nip",
                JsonPropertyName = null,
#if !ROSLYN4_4_OR_GREATER
                AttributeProviderFactory = static () => typeof(global::FenteBex.MAUI.Shared.Services.Pos.PosParkedCartData).GetProperty("Nip", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
#endif
            };
            properties[8] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info8);
            var info9 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::FenteBex.MAUI.Shared.Services.Pos.PosParkedCartData),
                Converter = null,
                Getter = static obj => ((global::FenteBex.MAUI.Shared.Services.Pos.PosParkedCartData)obj).Email,
                Setter = static (obj, value) => ((global::FenteBex.MAUI.Shared.Services.Pos.PosParkedCartData)obj).Email = value,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Email",
                JsonPropertyName = null,
#if !ROSLYN4_4_OR_GREATER
                AttributeProviderFactory = static () => typeof(global::FenteBex.MAUI.Shared.Services.Pos.PosParkedCartData).GetProperty("Email", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
#endif
            };
            properties[9] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info9);
            var info10 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::FenteBex.MAUI.Shared.Services.Pos.PosParkedCartData),
                Converter = null,
                Getter = static obj => ((global::FenteBex.MAUI.Shared.Services.Pos.PosParkedCartData)obj).Paper,
                Setter = static (obj, value) => ((global::FenteBex.MAUI.Shared.Services.Pos.PosParkedCartData)obj).Paper = value,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Paper",
                JsonPropertyName = null,
#if !ROSLYN4_4_OR_GREATER
                AttributeProviderFactory = static () => typeof(global::FenteBex.MAUI.Shared.Services.Pos.PosParkedCartData).GetProperty("Paper", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(bool), global::System.Array.Empty<global::System.Type>(), null),
#endif
            };
            properties[10] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info10);
            return properties;
        }

        private void PosParkedCartDataSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::FenteBex.MAUI.Shared.Services.Pos.PosParkedCartData? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            global::System.Collections.Generic.List<global::FenteBex.MAUI.Shared.Services.Pos.PosParkedLine>? __value_Lines = value.Lines;
            if (__value_Lines != null)
            {
                writer.WritePropertyName(PropName_Lines);
                ListPosParkedLineSerializeHandler(writer, __value_Lines);
            }

            writer.WritePropertyName(PropName_DiscountMode);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.DiscountMode, this.PosDiscountMode);
            global::System.Nullable<decimal> __value_DiscountInput = value.DiscountInput;
            if (__value_DiscountInput.HasValue)
            {
                writer.WritePropertyName(PropName_DiscountInput);
                global::System.Text.Json.JsonSerializer.Serialize(writer, __value_DiscountInput, NullableDecimal);
            }

            string? __value_DiscountReason = value.DiscountReason;
            if (__value_DiscountReason != null)
            {
                writer.WriteString(PropName_DiscountReason, __value_DiscountReason);
            }

            global::System.Nullable<int> __value_DiscountPresetId = value.DiscountPresetId;
            if (__value_DiscountPresetId.HasValue)
            {
                writer.WritePropertyName(PropName_DiscountPresetId);
                global::System.Text.Json.JsonSerializer.Serialize(writer, __value_DiscountPresetId, NullableInt32);
            }

            global::System.Nullable<int> __value_DiscountApprovedByUserId = value.DiscountApprovedByUserId;
            if (__value_DiscountApprovedByUserId.HasValue)
            {
                writer.WritePropertyName(PropName_DiscountApprovedByUserId);
                global::System.Text.Json.JsonSerializer.Serialize(writer, __value_DiscountApprovedByUserId, NullableInt32);
            }

            string? __value_DiscountApprovedByName = value.DiscountApprovedByName;
            if (__value_DiscountApprovedByName != null)
            {
                writer.WriteString(PropName_DiscountApprovedByName, __value_DiscountApprovedByName);
            }

            writer.WritePropertyName(PropName_Payment);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.Payment, this.PosPayment);
            string? __value_Nip = value.Nip;
            if (__value_Nip != null)
            {
                writer.WriteString(PropName_Nip, __value_Nip);
            }

            string? __value_Email = value.Email;
            if (__value_Email != null)
            {
                writer.WriteString(PropName_Email, __value_Email);
            }

            writer.WriteBoolean(PropName_Paper, value.Paper);
            writer.WriteEndObject();
        }

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for
        /// a given type.
        /// </summary>
#pragma warning disable SYSLIB1102
        public JsonTypeInfo<global::FenteBex.MAUI.Shared.Services.Pos.PosParkedLine> PosParkedLine
        {
            get => _PosParkedLine ??= (JsonTypeInfo<global::FenteBex.MAUI.Shared.Services.Pos.PosParkedLine>)Options.GetTypeInfo(typeof(global::FenteBex.MAUI.Shared.Services.Pos.PosParkedLine));
        }
#pragma warning restore SYSLIB1102

        private JsonTypeInfo<global::FenteBex.MAUI.Shared.Services.Pos.PosParkedLine> Create_PosParkedLine(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::FenteBex.MAUI.Shared.Services.Pos.PosParkedLine>(options, out JsonTypeInfo<global::FenteBex.MAUI.Shared.Services.Pos.PosParkedLine> jsonTypeInfo))
            {
                var objectInfo = new JsonObjectInfoValues<global::FenteBex.MAUI.Shared.Services.Pos.PosParkedLine>
                {
                    ObjectCreator = static () => new global::FenteBex.MAUI.Shared.Services.Pos.PosParkedLine(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => PosParkedLinePropInit(options),
                    ConstructorParameterMetadataInitializer = null,
#if !ROSLYN4_4_OR_GREATER
                    ConstructorAttributeProviderFactory = static () => typeof(global::FenteBex.MAUI.Shared.Services.Pos.PosParkedLine).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, global::System.Array.Empty<global::System.Type>(), null),
#endif
                    SerializeHandler = PosParkedLineSerializeHandler
                };
                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::FenteBex.MAUI.Shared.Services.Pos.PosParkedLine>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
