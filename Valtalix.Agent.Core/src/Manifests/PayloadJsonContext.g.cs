#nullable enable annotations

using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace Valtalix.Agent.Core.Manifests
{
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Text.Json.SourceGeneration", "8.0.15.2217")]
    [global::System.Text.Json.Serialization.JsonSourceGenerationOptionsAttribute(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Valtalix.Agent.Core.Manifests.PayloadManifest))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Valtalix.Agent.Core.Manifests.AltiumRegistrationDetails))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Valtalix.Agent.Core.Manifests.PayloadFile[]))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Valtalix.Agent.Core.Manifests.PayloadExpectedFile[]))]
    public partial class PayloadJsonContext : JsonSerializerContext, IJsonTypeInfoResolver
    {
        /// <summary>
        /// The default <see cref="JsonSerializerOptions"/> and rules that were used to generate code for type metadata.
        /// </summary>
        protected override JsonSerializerOptions GeneratedSerializerOptions { get; } = s_defaultOptions;
        private static readonly JsonSerializerOptions s_defaultOptions = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase
        };

        /// <summary>
        /// The source-generated options provider singleton, which contains the code-generated metadata and configures the same settings.
        /// </summary>
        public static PayloadJsonContext Default { get; } = new PayloadJsonContext(new JsonSerializerOptions(s_defaultOptions));

        private static readonly global::System.Text.Json.JsonEncodedText PropName_hrid = global::System.Text.Json.JsonEncodedText.Encode("hrid");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_guid = global::System.Text.Json.JsonEncodedText.Encode("guid");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_versionGuid = global::System.Text.Json.JsonEncodedText.Encode("versionGuid");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_createdBy = global::System.Text.Json.JsonEncodedText.Encode("createdBy");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_categoryGuid = global::System.Text.Json.JsonEncodedText.Encode("categoryGuid");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_title = global::System.Text.Json.JsonEncodedText.Encode("title");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_shortDescription = global::System.Text.Json.JsonEncodedText.Encode("shortDescription");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_longDescription = global::System.Text.Json.JsonEncodedText.Encode("longDescription");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_path = global::System.Text.Json.JsonEncodedText.Encode("path");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_required = global::System.Text.Json.JsonEncodedText.Encode("required");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_sha256 = global::System.Text.Json.JsonEncodedText.Encode("sha256");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_size = global::System.Text.Json.JsonEncodedText.Encode("size");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_schema = global::System.Text.Json.JsonEncodedText.Encode("schema");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_id = global::System.Text.Json.JsonEncodedText.Encode("id");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_product = global::System.Text.Json.JsonEncodedText.Encode("product");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_version = global::System.Text.Json.JsonEncodedText.Encode("version");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_stub = global::System.Text.Json.JsonEncodedText.Encode("stub");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_targetVersions = global::System.Text.Json.JsonEncodedText.Encode("targetVersions");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_brokerProtocols = global::System.Text.Json.JsonEncodedText.Encode("brokerProtocols");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_registration = global::System.Text.Json.JsonEncodedText.Encode("registration");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_files = global::System.Text.Json.JsonEncodedText.Encode("files");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_expectedFiles = global::System.Text.Json.JsonEncodedText.Encode("expectedFiles");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_runtime = global::System.Text.Json.JsonEncodedText.Encode("runtime");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_strategy = global::System.Text.Json.JsonEncodedText.Encode("strategy");

        private JsonTypeInfo<bool>? _Boolean;
        private JsonTypeInfo<bool> Create_Boolean(JsonSerializerOptions options)
        {
            JsonTypeInfo<bool>? jsonTypeInfo;
            if (!TryGetTypeInfoForRuntimeCustomConverter<bool>(options, out jsonTypeInfo))
            {
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<bool>(options, JsonMetadataServices.BooleanConverter);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private JsonTypeInfo<global::Valtalix.Agent.Core.Manifests.AltiumRegistrationDetails>? _AltiumRegistrationDetails;
        private JsonTypeInfo<global::Valtalix.Agent.Core.Manifests.AltiumRegistrationDetails> Create_AltiumRegistrationDetails(JsonSerializerOptions options)
        {
            JsonTypeInfo<global::Valtalix.Agent.Core.Manifests.AltiumRegistrationDetails>? jsonTypeInfo;
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Valtalix.Agent.Core.Manifests.AltiumRegistrationDetails>(options, out jsonTypeInfo))
            {
                var objectInfo = new JsonObjectInfoValues<global::Valtalix.Agent.Core.Manifests.AltiumRegistrationDetails>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::Valtalix.Agent.Core.Manifests.AltiumRegistrationDetails((string)args[0], (string?)args[1], (string?)args[2], (string?)args[3], (string?)args[4], (string?)args[5], (string?)args[6], (string?)args[7]),
                    PropertyMetadataInitializer = _ => AltiumRegistrationDetailsPropInit(options),
                    ConstructorParameterMetadataInitializer = AltiumRegistrationDetailsCtorParamInit,
                    SerializeHandler = AltiumRegistrationDetailsSerializeHandler
                };

                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::Valtalix.Agent.Core.Manifests.AltiumRegistrationDetails>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private static JsonPropertyInfo[] AltiumRegistrationDetailsPropInit(JsonSerializerOptions options)
        {
            var properties = new JsonPropertyInfo[8];

            var info0 = new JsonPropertyInfoValues<string?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Valtalix.Agent.Core.Manifests.AltiumRegistrationDetails),
                Converter = null,
                Getter = static obj => ((global::Valtalix.Agent.Core.Manifests.AltiumRegistrationDetails)obj).Hrid,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Hrid",
                JsonPropertyName = null
            };
            properties[0] = JsonMetadataServices.CreatePropertyInfo(options, info0);

            var info1 = new JsonPropertyInfoValues<string?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Valtalix.Agent.Core.Manifests.AltiumRegistrationDetails),
                Converter = null,
                Getter = static obj => ((global::Valtalix.Agent.Core.Manifests.AltiumRegistrationDetails)obj).Guid,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Guid",
                JsonPropertyName = null
            };
            properties[1] = JsonMetadataServices.CreatePropertyInfo(options, info1);

            var info2 = new JsonPropertyInfoValues<string?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Valtalix.Agent.Core.Manifests.AltiumRegistrationDetails),
                Converter = null,
                Getter = static obj => ((global::Valtalix.Agent.Core.Manifests.AltiumRegistrationDetails)obj).VersionGuid,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "VersionGuid",
                JsonPropertyName = null
            };
            properties[2] = JsonMetadataServices.CreatePropertyInfo(options, info2);

            var info3 = new JsonPropertyInfoValues<string?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Valtalix.Agent.Core.Manifests.AltiumRegistrationDetails),
                Converter = null,
                Getter = static obj => ((global::Valtalix.Agent.Core.Manifests.AltiumRegistrationDetails)obj).CreatedBy,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "CreatedBy",
                JsonPropertyName = null
            };
            properties[3] = JsonMetadataServices.CreatePropertyInfo(options, info3);

            var info4 = new JsonPropertyInfoValues<string?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Valtalix.Agent.Core.Manifests.AltiumRegistrationDetails),
                Converter = null,
                Getter = static obj => ((global::Valtalix.Agent.Core.Manifests.AltiumRegistrationDetails)obj).CategoryGuid,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "CategoryGuid",
                JsonPropertyName = null
            };
            properties[4] = JsonMetadataServices.CreatePropertyInfo(options, info4);

            var info5 = new JsonPropertyInfoValues<string?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Valtalix.Agent.Core.Manifests.AltiumRegistrationDetails),
                Converter = null,
                Getter = static obj => ((global::Valtalix.Agent.Core.Manifests.AltiumRegistrationDetails)obj).Title,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Title",
                JsonPropertyName = null
            };
            properties[5] = JsonMetadataServices.CreatePropertyInfo(options, info5);

            var info6 = new JsonPropertyInfoValues<string?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Valtalix.Agent.Core.Manifests.AltiumRegistrationDetails),
                Converter = null,
                Getter = static obj => ((global::Valtalix.Agent.Core.Manifests.AltiumRegistrationDetails)obj).ShortDescription,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "ShortDescription",
                JsonPropertyName = null
            };
            properties[6] = JsonMetadataServices.CreatePropertyInfo(options, info6);

            var info7 = new JsonPropertyInfoValues<string?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Valtalix.Agent.Core.Manifests.AltiumRegistrationDetails),
                Converter = null,
                Getter = static obj => ((global::Valtalix.Agent.Core.Manifests.AltiumRegistrationDetails)obj).LongDescription,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "LongDescription",
                JsonPropertyName = null
            };
            properties[7] = JsonMetadataServices.CreatePropertyInfo(options, info7);

            return properties;
        }

        private void AltiumRegistrationDetailsSerializeHandler(Utf8JsonWriter writer, global::Valtalix.Agent.Core.Manifests.AltiumRegistrationDetails? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            writer.WriteString(PropName_hrid, value.Hrid);
            writer.WriteString(PropName_guid, value.Guid);
            writer.WriteString(PropName_versionGuid, value.VersionGuid);
            writer.WriteString(PropName_createdBy, value.CreatedBy);
            writer.WriteString(PropName_categoryGuid, value.CategoryGuid);
            writer.WriteString(PropName_title, value.Title);
            writer.WriteString(PropName_shortDescription, value.ShortDescription);
            writer.WriteString(PropName_longDescription, value.LongDescription);
            writer.WriteEndObject();
        }

        private static JsonParameterInfoValues[] AltiumRegistrationDetailsCtorParamInit() => new JsonParameterInfoValues[]
        {
            new()
            {
                Name = "Hrid",
                ParameterType = typeof(string),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null
            },
            new()
            {
                Name = "Guid",
                ParameterType = typeof(string),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = null
            },
            new()
            {
                Name = "VersionGuid",
                ParameterType = typeof(string),
                Position = 2,
                HasDefaultValue = false,
                DefaultValue = null
            },
            new()
            {
                Name = "CreatedBy",
                ParameterType = typeof(string),
                Position = 3,
                HasDefaultValue = false,
                DefaultValue = null
            },
            new()
            {
                Name = "CategoryGuid",
                ParameterType = typeof(string),
                Position = 4,
                HasDefaultValue = false,
                DefaultValue = null
            },
            new()
            {
                Name = "Title",
                ParameterType = typeof(string),
                Position = 5,
                HasDefaultValue = false,
                DefaultValue = null
            },
            new()
            {
                Name = "ShortDescription",
                ParameterType = typeof(string),
                Position = 6,
                HasDefaultValue = false,
                DefaultValue = null
            },
            new()
            {
                Name = "LongDescription",
                ParameterType = typeof(string),
                Position = 7,
                HasDefaultValue = false,
                DefaultValue = null
            },
        };

        private JsonTypeInfo<global::Valtalix.Agent.Core.Manifests.PayloadExpectedFile>? _PayloadExpectedFile;
        private JsonTypeInfo<global::Valtalix.Agent.Core.Manifests.PayloadExpectedFile> Create_PayloadExpectedFile(JsonSerializerOptions options)
        {
            JsonTypeInfo<global::Valtalix.Agent.Core.Manifests.PayloadExpectedFile>? jsonTypeInfo;
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Valtalix.Agent.Core.Manifests.PayloadExpectedFile>(options, out jsonTypeInfo))
            {
                var objectInfo = new JsonObjectInfoValues<global::Valtalix.Agent.Core.Manifests.PayloadExpectedFile>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::Valtalix.Agent.Core.Manifests.PayloadExpectedFile((string)args[0], (bool)args[1]),
                    PropertyMetadataInitializer = _ => PayloadExpectedFilePropInit(options),
                    ConstructorParameterMetadataInitializer = PayloadExpectedFileCtorParamInit,
                    SerializeHandler = PayloadExpectedFileSerializeHandler
                };

                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::Valtalix.Agent.Core.Manifests.PayloadExpectedFile>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private static JsonPropertyInfo[] PayloadExpectedFilePropInit(JsonSerializerOptions options)
        {
            var properties = new JsonPropertyInfo[2];

            var info0 = new JsonPropertyInfoValues<string?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Valtalix.Agent.Core.Manifests.PayloadExpectedFile),
                Converter = null,
                Getter = static obj => ((global::Valtalix.Agent.Core.Manifests.PayloadExpectedFile)obj).Path,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Path",
                JsonPropertyName = null
            };
            properties[0] = JsonMetadataServices.CreatePropertyInfo(options, info0);

            var info1 = new JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Valtalix.Agent.Core.Manifests.PayloadExpectedFile),
                Converter = null,
                Getter = static obj => ((global::Valtalix.Agent.Core.Manifests.PayloadExpectedFile)obj).Required,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Required",
                JsonPropertyName = null
            };
            properties[1] = JsonMetadataServices.CreatePropertyInfo(options, info1);

            return properties;
        }

        private void PayloadExpectedFileSerializeHandler(Utf8JsonWriter writer, global::Valtalix.Agent.Core.Manifests.PayloadExpectedFile? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            writer.WriteString(PropName_path, value.Path);
            writer.WriteBoolean(PropName_required, value.Required);
            writer.WriteEndObject();
        }

        private static JsonParameterInfoValues[] PayloadExpectedFileCtorParamInit() => new JsonParameterInfoValues[]
        {
            new()
            {
                Name = "Path",
                ParameterType = typeof(string),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null
            },
            new()
            {
                Name = "Required",
                ParameterType = typeof(bool),
                Position = 1,
                HasDefaultValue = true,
                DefaultValue = true
            },
        };

        private JsonTypeInfo<global::Valtalix.Agent.Core.Manifests.PayloadExpectedFile[]>? _PayloadExpectedFileArray;
        private JsonTypeInfo<global::Valtalix.Agent.Core.Manifests.PayloadExpectedFile[]> Create_PayloadExpectedFileArray(JsonSerializerOptions options)
        {
            JsonTypeInfo<global::Valtalix.Agent.Core.Manifests.PayloadExpectedFile[]>? jsonTypeInfo;
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Valtalix.Agent.Core.Manifests.PayloadExpectedFile[]>(options, out jsonTypeInfo))
            {
                var arrayInfo = new JsonCollectionInfoValues<global::Valtalix.Agent.Core.Manifests.PayloadExpectedFile[]>
                {
                    ObjectCreator = null,
                    SerializeHandler = PayloadExpectedFileArraySerializeHandler
                };

                jsonTypeInfo = JsonMetadataServices.CreateArrayInfo<global::Valtalix.Agent.Core.Manifests.PayloadExpectedFile>(options, arrayInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private void PayloadExpectedFileArraySerializeHandler(Utf8JsonWriter writer, global::Valtalix.Agent.Core.Manifests.PayloadExpectedFile[]? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartArray();

            for (int i = 0; i < value.Length; i++)
            {
                PayloadExpectedFileSerializeHandler(writer, value[i]);
            }

            writer.WriteEndArray();
        }

        private JsonTypeInfo<global::Valtalix.Agent.Core.Manifests.PayloadFile>? _PayloadFile;
        private JsonTypeInfo<global::Valtalix.Agent.Core.Manifests.PayloadFile> Create_PayloadFile(JsonSerializerOptions options)
        {
            JsonTypeInfo<global::Valtalix.Agent.Core.Manifests.PayloadFile>? jsonTypeInfo;
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Valtalix.Agent.Core.Manifests.PayloadFile>(options, out jsonTypeInfo))
            {
                var objectInfo = new JsonObjectInfoValues<global::Valtalix.Agent.Core.Manifests.PayloadFile>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::Valtalix.Agent.Core.Manifests.PayloadFile((string)args[0], (string)args[1], (long?)args[2]),
                    PropertyMetadataInitializer = _ => PayloadFilePropInit(options),
                    ConstructorParameterMetadataInitializer = PayloadFileCtorParamInit,
                    SerializeHandler = PayloadFileSerializeHandler
                };

                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::Valtalix.Agent.Core.Manifests.PayloadFile>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private static JsonPropertyInfo[] PayloadFilePropInit(JsonSerializerOptions options)
        {
            var properties = new JsonPropertyInfo[3];

            var info0 = new JsonPropertyInfoValues<string?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Valtalix.Agent.Core.Manifests.PayloadFile),
                Converter = null,
                Getter = static obj => ((global::Valtalix.Agent.Core.Manifests.PayloadFile)obj).Path,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Path",
                JsonPropertyName = null
            };
            properties[0] = JsonMetadataServices.CreatePropertyInfo(options, info0);

            var info1 = new JsonPropertyInfoValues<string?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Valtalix.Agent.Core.Manifests.PayloadFile),
                Converter = null,
                Getter = static obj => ((global::Valtalix.Agent.Core.Manifests.PayloadFile)obj).Sha256,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Sha256",
                JsonPropertyName = null
            };
            properties[1] = JsonMetadataServices.CreatePropertyInfo(options, info1);

            var info2 = new JsonPropertyInfoValues<long?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Valtalix.Agent.Core.Manifests.PayloadFile),
                Converter = null,
                Getter = static obj => ((global::Valtalix.Agent.Core.Manifests.PayloadFile)obj).Size,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Size",
                JsonPropertyName = null
            };
            properties[2] = JsonMetadataServices.CreatePropertyInfo(options, info2);

            return properties;
        }

        private void PayloadFileSerializeHandler(Utf8JsonWriter writer, global::Valtalix.Agent.Core.Manifests.PayloadFile? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            writer.WriteString(PropName_path, value.Path);
            writer.WriteString(PropName_sha256, value.Sha256);
            writer.WritePropertyName(PropName_size);
            JsonSerializer.Serialize(writer, value.Size, NullableInt64);
            writer.WriteEndObject();
        }

        private static JsonParameterInfoValues[] PayloadFileCtorParamInit() => new JsonParameterInfoValues[]
        {
            new()
            {
                Name = "Path",
                ParameterType = typeof(string),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null
            },
            new()
            {
                Name = "Sha256",
                ParameterType = typeof(string),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = null
            },
            new()
            {
                Name = "Size",
                ParameterType = typeof(long?),
                Position = 2,
                HasDefaultValue = true,
                DefaultValue = null
            },
        };

        private JsonTypeInfo<global::Valtalix.Agent.Core.Manifests.PayloadFile[]>? _PayloadFileArray;
        private JsonTypeInfo<global::Valtalix.Agent.Core.Manifests.PayloadFile[]> Create_PayloadFileArray(JsonSerializerOptions options)
        {
            JsonTypeInfo<global::Valtalix.Agent.Core.Manifests.PayloadFile[]>? jsonTypeInfo;
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Valtalix.Agent.Core.Manifests.PayloadFile[]>(options, out jsonTypeInfo))
            {
                var arrayInfo = new JsonCollectionInfoValues<global::Valtalix.Agent.Core.Manifests.PayloadFile[]>
                {
                    ObjectCreator = null,
                    SerializeHandler = PayloadFileArraySerializeHandler
                };

                jsonTypeInfo = JsonMetadataServices.CreateArrayInfo<global::Valtalix.Agent.Core.Manifests.PayloadFile>(options, arrayInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private void PayloadFileArraySerializeHandler(Utf8JsonWriter writer, global::Valtalix.Agent.Core.Manifests.PayloadFile[]? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartArray();

            for (int i = 0; i < value.Length; i++)
            {
                PayloadFileSerializeHandler(writer, value[i]);
            }

            writer.WriteEndArray();
        }

        private JsonTypeInfo<global::Valtalix.Agent.Core.Manifests.PayloadManifest>? _PayloadManifest;
        private JsonTypeInfo<global::Valtalix.Agent.Core.Manifests.PayloadManifest> Create_PayloadManifest(JsonSerializerOptions options)
        {
            JsonTypeInfo<global::Valtalix.Agent.Core.Manifests.PayloadManifest>? jsonTypeInfo;
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Valtalix.Agent.Core.Manifests.PayloadManifest>(options, out jsonTypeInfo))
            {
                var objectInfo = new JsonObjectInfoValues<global::Valtalix.Agent.Core.Manifests.PayloadManifest>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::Valtalix.Agent.Core.Manifests.PayloadManifest((int)args[0], (string?)args[1], (string?)args[2], (string?)args[3], (bool)args[4], (string?)args[5], (int[]?)args[6], (global::Valtalix.Agent.Core.Manifests.PayloadRegistration)args[7], (global::Valtalix.Agent.Core.Manifests.PayloadFile[]?)args[8], (global::Valtalix.Agent.Core.Manifests.PayloadExpectedFile[]?)args[9], (global::Valtalix.Agent.Core.Manifests.PayloadRuntime?)args[10]),
                    PropertyMetadataInitializer = _ => PayloadManifestPropInit(options),
                    ConstructorParameterMetadataInitializer = PayloadManifestCtorParamInit,
                    SerializeHandler = PayloadManifestSerializeHandler
                };

                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::Valtalix.Agent.Core.Manifests.PayloadManifest>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private static JsonPropertyInfo[] PayloadManifestPropInit(JsonSerializerOptions options)
        {
            var properties = new JsonPropertyInfo[11];

            var info0 = new JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Valtalix.Agent.Core.Manifests.PayloadManifest),
                Converter = null,
                Getter = static obj => ((global::Valtalix.Agent.Core.Manifests.PayloadManifest)obj).Schema,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Schema",
                JsonPropertyName = null
            };
            properties[0] = JsonMetadataServices.CreatePropertyInfo(options, info0);

            var info1 = new JsonPropertyInfoValues<string?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Valtalix.Agent.Core.Manifests.PayloadManifest),
                Converter = null,
                Getter = static obj => ((global::Valtalix.Agent.Core.Manifests.PayloadManifest)obj).Id,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Id",
                JsonPropertyName = null
            };
            properties[1] = JsonMetadataServices.CreatePropertyInfo(options, info1);

            var info2 = new JsonPropertyInfoValues<string?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Valtalix.Agent.Core.Manifests.PayloadManifest),
                Converter = null,
                Getter = static obj => ((global::Valtalix.Agent.Core.Manifests.PayloadManifest)obj).Product,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Product",
                JsonPropertyName = null
            };
            properties[2] = JsonMetadataServices.CreatePropertyInfo(options, info2);

            var info3 = new JsonPropertyInfoValues<string?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Valtalix.Agent.Core.Manifests.PayloadManifest),
                Converter = null,
                Getter = static obj => ((global::Valtalix.Agent.Core.Manifests.PayloadManifest)obj).Version,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Version",
                JsonPropertyName = null
            };
            properties[3] = JsonMetadataServices.CreatePropertyInfo(options, info3);

            var info4 = new JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Valtalix.Agent.Core.Manifests.PayloadManifest),
                Converter = null,
                Getter = static obj => ((global::Valtalix.Agent.Core.Manifests.PayloadManifest)obj).Stub,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Stub",
                JsonPropertyName = null
            };
            properties[4] = JsonMetadataServices.CreatePropertyInfo(options, info4);

            var info5 = new JsonPropertyInfoValues<string?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Valtalix.Agent.Core.Manifests.PayloadManifest),
                Converter = null,
                Getter = static obj => ((global::Valtalix.Agent.Core.Manifests.PayloadManifest)obj).TargetVersions,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "TargetVersions",
                JsonPropertyName = null
            };
            properties[5] = JsonMetadataServices.CreatePropertyInfo(options, info5);

            var info6 = new JsonPropertyInfoValues<int[]?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Valtalix.Agent.Core.Manifests.PayloadManifest),
                Converter = null,
                Getter = static obj => ((global::Valtalix.Agent.Core.Manifests.PayloadManifest)obj).BrokerProtocols,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "BrokerProtocols",
                JsonPropertyName = null
            };
            properties[6] = JsonMetadataServices.CreatePropertyInfo(options, info6);

            var info7 = new JsonPropertyInfoValues<global::Valtalix.Agent.Core.Manifests.PayloadRegistration?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Valtalix.Agent.Core.Manifests.PayloadManifest),
                Converter = null,
                Getter = static obj => ((global::Valtalix.Agent.Core.Manifests.PayloadManifest)obj).Registration,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Registration",
                JsonPropertyName = null
            };
            properties[7] = JsonMetadataServices.CreatePropertyInfo(options, info7);

            var info8 = new JsonPropertyInfoValues<global::Valtalix.Agent.Core.Manifests.PayloadFile[]?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Valtalix.Agent.Core.Manifests.PayloadManifest),
                Converter = null,
                Getter = static obj => ((global::Valtalix.Agent.Core.Manifests.PayloadManifest)obj).Files,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Files",
                JsonPropertyName = null
            };
            properties[8] = JsonMetadataServices.CreatePropertyInfo(options, info8);

            var info9 = new JsonPropertyInfoValues<global::Valtalix.Agent.Core.Manifests.PayloadExpectedFile[]?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Valtalix.Agent.Core.Manifests.PayloadManifest),
                Converter = null,
                Getter = static obj => ((global::Valtalix.Agent.Core.Manifests.PayloadManifest)obj).ExpectedFiles,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "ExpectedFiles",
                JsonPropertyName = null
            };
            properties[9] = JsonMetadataServices.CreatePropertyInfo(options, info9);

            var info10 = new JsonPropertyInfoValues<global::Valtalix.Agent.Core.Manifests.PayloadRuntime?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Valtalix.Agent.Core.Manifests.PayloadManifest),
                Converter = null,
                Getter = static obj => ((global::Valtalix.Agent.Core.Manifests.PayloadManifest)obj).Runtime,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Runtime",
                JsonPropertyName = null
            };
            properties[10] = JsonMetadataServices.CreatePropertyInfo(options, info10);

            return properties;
        }

        private void PayloadManifestSerializeHandler(Utf8JsonWriter writer, global::Valtalix.Agent.Core.Manifests.PayloadManifest? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            writer.WriteNumber(PropName_schema, value.Schema);
            writer.WriteString(PropName_id, value.Id);
            writer.WriteString(PropName_product, value.Product);
            writer.WriteString(PropName_version, value.Version);
            writer.WriteBoolean(PropName_stub, value.Stub);
            writer.WriteString(PropName_targetVersions, value.TargetVersions);
            writer.WritePropertyName(PropName_brokerProtocols);
            Int32ArraySerializeHandler(writer, value.BrokerProtocols);
            writer.WritePropertyName(PropName_registration);
            PayloadRegistrationSerializeHandler(writer, value.Registration);
            writer.WritePropertyName(PropName_files);
            PayloadFileArraySerializeHandler(writer, value.Files);
            writer.WritePropertyName(PropName_expectedFiles);
            PayloadExpectedFileArraySerializeHandler(writer, value.ExpectedFiles);
            writer.WritePropertyName(PropName_runtime);
            JsonSerializer.Serialize(writer, value.Runtime, PayloadRuntime);
            writer.WriteEndObject();
        }

        private static JsonParameterInfoValues[] PayloadManifestCtorParamInit() => new JsonParameterInfoValues[]
        {
            new()
            {
                Name = "Schema",
                ParameterType = typeof(int),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = 0
            },
            new()
            {
                Name = "Id",
                ParameterType = typeof(string),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = null
            },
            new()
            {
                Name = "Product",
                ParameterType = typeof(string),
                Position = 2,
                HasDefaultValue = false,
                DefaultValue = null
            },
            new()
            {
                Name = "Version",
                ParameterType = typeof(string),
                Position = 3,
                HasDefaultValue = false,
                DefaultValue = null
            },
            new()
            {
                Name = "Stub",
                ParameterType = typeof(bool),
                Position = 4,
                HasDefaultValue = false,
                DefaultValue = false
            },
            new()
            {
                Name = "TargetVersions",
                ParameterType = typeof(string),
                Position = 5,
                HasDefaultValue = false,
                DefaultValue = null
            },
            new()
            {
                Name = "BrokerProtocols",
                ParameterType = typeof(int[]),
                Position = 6,
                HasDefaultValue = false,
                DefaultValue = null
            },
            new()
            {
                Name = "Registration",
                ParameterType = typeof(global::Valtalix.Agent.Core.Manifests.PayloadRegistration),
                Position = 7,
                HasDefaultValue = false,
                DefaultValue = null
            },
            new()
            {
                Name = "Files",
                ParameterType = typeof(global::Valtalix.Agent.Core.Manifests.PayloadFile[]),
                Position = 8,
                HasDefaultValue = false,
                DefaultValue = null
            },
            new()
            {
                Name = "ExpectedFiles",
                ParameterType = typeof(global::Valtalix.Agent.Core.Manifests.PayloadExpectedFile[]),
                Position = 9,
                HasDefaultValue = true,
                DefaultValue = null
            },
            new()
            {
                Name = "Runtime",
                ParameterType = typeof(global::Valtalix.Agent.Core.Manifests.PayloadRuntime),
                Position = 10,
                HasDefaultValue = true,
                DefaultValue = null
            },
        };

        private JsonTypeInfo<global::Valtalix.Agent.Core.Manifests.PayloadRegistration>? _PayloadRegistration;
        private JsonTypeInfo<global::Valtalix.Agent.Core.Manifests.PayloadRegistration> Create_PayloadRegistration(JsonSerializerOptions options)
        {
            JsonTypeInfo<global::Valtalix.Agent.Core.Manifests.PayloadRegistration>? jsonTypeInfo;
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Valtalix.Agent.Core.Manifests.PayloadRegistration>(options, out jsonTypeInfo))
            {
                var objectInfo = new JsonObjectInfoValues<global::Valtalix.Agent.Core.Manifests.PayloadRegistration>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::Valtalix.Agent.Core.Manifests.PayloadRegistration((string)args[0], (string?)args[1], (string?)args[2], (string?)args[3], (string?)args[4], (string?)args[5], (string?)args[6], (string?)args[7], (string?)args[8]),
                    PropertyMetadataInitializer = _ => PayloadRegistrationPropInit(options),
                    ConstructorParameterMetadataInitializer = PayloadRegistrationCtorParamInit,
                    SerializeHandler = PayloadRegistrationSerializeHandler
                };

                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::Valtalix.Agent.Core.Manifests.PayloadRegistration>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private static JsonPropertyInfo[] PayloadRegistrationPropInit(JsonSerializerOptions options)
        {
            var properties = new JsonPropertyInfo[9];

            var info0 = new JsonPropertyInfoValues<string?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Valtalix.Agent.Core.Manifests.PayloadRegistration),
                Converter = null,
                Getter = static obj => ((global::Valtalix.Agent.Core.Manifests.PayloadRegistration)obj).Strategy,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Strategy",
                JsonPropertyName = null
            };
            properties[0] = JsonMetadataServices.CreatePropertyInfo(options, info0);

            var info1 = new JsonPropertyInfoValues<string?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Valtalix.Agent.Core.Manifests.PayloadRegistration),
                Converter = null,
                Getter = static obj => ((global::Valtalix.Agent.Core.Manifests.PayloadRegistration)obj).Hrid,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Hrid",
                JsonPropertyName = null
            };
            properties[1] = JsonMetadataServices.CreatePropertyInfo(options, info1);

            var info2 = new JsonPropertyInfoValues<string?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Valtalix.Agent.Core.Manifests.PayloadRegistration),
                Converter = null,
                Getter = static obj => ((global::Valtalix.Agent.Core.Manifests.PayloadRegistration)obj).Guid,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Guid",
                JsonPropertyName = null
            };
            properties[2] = JsonMetadataServices.CreatePropertyInfo(options, info2);

            var info3 = new JsonPropertyInfoValues<string?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Valtalix.Agent.Core.Manifests.PayloadRegistration),
                Converter = null,
                Getter = static obj => ((global::Valtalix.Agent.Core.Manifests.PayloadRegistration)obj).VersionGuid,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "VersionGuid",
                JsonPropertyName = null
            };
            properties[3] = JsonMetadataServices.CreatePropertyInfo(options, info3);

            var info4 = new JsonPropertyInfoValues<string?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Valtalix.Agent.Core.Manifests.PayloadRegistration),
                Converter = null,
                Getter = static obj => ((global::Valtalix.Agent.Core.Manifests.PayloadRegistration)obj).CreatedBy,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "CreatedBy",
                JsonPropertyName = null
            };
            properties[4] = JsonMetadataServices.CreatePropertyInfo(options, info4);

            var info5 = new JsonPropertyInfoValues<string?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Valtalix.Agent.Core.Manifests.PayloadRegistration),
                Converter = null,
                Getter = static obj => ((global::Valtalix.Agent.Core.Manifests.PayloadRegistration)obj).CategoryGuid,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "CategoryGuid",
                JsonPropertyName = null
            };
            properties[5] = JsonMetadataServices.CreatePropertyInfo(options, info5);

            var info6 = new JsonPropertyInfoValues<string?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Valtalix.Agent.Core.Manifests.PayloadRegistration),
                Converter = null,
                Getter = static obj => ((global::Valtalix.Agent.Core.Manifests.PayloadRegistration)obj).Title,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Title",
                JsonPropertyName = null
            };
            properties[6] = JsonMetadataServices.CreatePropertyInfo(options, info6);

            var info7 = new JsonPropertyInfoValues<string?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Valtalix.Agent.Core.Manifests.PayloadRegistration),
                Converter = null,
                Getter = static obj => ((global::Valtalix.Agent.Core.Manifests.PayloadRegistration)obj).ShortDescription,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "ShortDescription",
                JsonPropertyName = null
            };
            properties[7] = JsonMetadataServices.CreatePropertyInfo(options, info7);

            var info8 = new JsonPropertyInfoValues<string?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Valtalix.Agent.Core.Manifests.PayloadRegistration),
                Converter = null,
                Getter = static obj => ((global::Valtalix.Agent.Core.Manifests.PayloadRegistration)obj).LongDescription,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "LongDescription",
                JsonPropertyName = null
            };
            properties[8] = JsonMetadataServices.CreatePropertyInfo(options, info8);

            return properties;
        }

        private void PayloadRegistrationSerializeHandler(Utf8JsonWriter writer, global::Valtalix.Agent.Core.Manifests.PayloadRegistration? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            writer.WriteString(PropName_strategy, value.Strategy);
            writer.WriteString(PropName_hrid, value.Hrid);
            writer.WriteString(PropName_guid, value.Guid);
            writer.WriteString(PropName_versionGuid, value.VersionGuid);
            writer.WriteString(PropName_createdBy, value.CreatedBy);
            writer.WriteString(PropName_categoryGuid, value.CategoryGuid);
            writer.WriteString(PropName_title, value.Title);
            writer.WriteString(PropName_shortDescription, value.ShortDescription);
            writer.WriteString(PropName_longDescription, value.LongDescription);
            writer.WriteEndObject();
        }

        private static JsonParameterInfoValues[] PayloadRegistrationCtorParamInit() => new JsonParameterInfoValues[]
        {
            new()
            {
                Name = "Strategy",
                ParameterType = typeof(string),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null
            },
            new()
            {
                Name = "Hrid",
                ParameterType = typeof(string),
                Position = 1,
                HasDefaultValue = true,
                DefaultValue = null
            },
            new()
            {
                Name = "Guid",
                ParameterType = typeof(string),
                Position = 2,
                HasDefaultValue = true,
                DefaultValue = null
            },
            new()
            {
                Name = "VersionGuid",
                ParameterType = typeof(string),
                Position = 3,
                HasDefaultValue = true,
                DefaultValue = null
            },
            new()
            {
                Name = "CreatedBy",
                ParameterType = typeof(string),
                Position = 4,
                HasDefaultValue = true,
                DefaultValue = null
            },
            new()
            {
                Name = "CategoryGuid",
                ParameterType = typeof(string),
                Position = 5,
                HasDefaultValue = true,
                DefaultValue = null
            },
            new()
            {
                Name = "Title",
                ParameterType = typeof(string),
                Position = 6,
                HasDefaultValue = true,
                DefaultValue = null
            },
            new()
            {
                Name = "ShortDescription",
                ParameterType = typeof(string),
                Position = 7,
                HasDefaultValue = true,
                DefaultValue = null
            },
            new()
            {
                Name = "LongDescription",
                ParameterType = typeof(string),
                Position = 8,
                HasDefaultValue = true,
                DefaultValue = null
            },
        };

        private JsonTypeInfo<global::Valtalix.Agent.Core.Manifests.PayloadRuntime>? _PayloadRuntime;
        private JsonTypeInfo<global::Valtalix.Agent.Core.Manifests.PayloadRuntime> Create_PayloadRuntime(JsonSerializerOptions options)
        {
            JsonTypeInfo<global::Valtalix.Agent.Core.Manifests.PayloadRuntime>? jsonTypeInfo;
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Valtalix.Agent.Core.Manifests.PayloadRuntime>(options, out jsonTypeInfo))
            {
                var objectInfo = new JsonObjectInfoValues<global::Valtalix.Agent.Core.Manifests.PayloadRuntime>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::Valtalix.Agent.Core.Manifests.PayloadRuntime((string)args[0], (global::System.Collections.Generic.IReadOnlyList<string>)args[1], (string?)args[2], (string?)args[3], (string)args[4]),
                    PropertyMetadataInitializer = _ => PayloadRuntimePropInit(options),
                    ConstructorParameterMetadataInitializer = PayloadRuntimeCtorParamInit,
                    SerializeHandler = null
                };

                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::Valtalix.Agent.Core.Manifests.PayloadRuntime>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private static JsonPropertyInfo[] PayloadRuntimePropInit(JsonSerializerOptions options)
        {
            var properties = new JsonPropertyInfo[5];

            var info0 = new JsonPropertyInfoValues<string?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Valtalix.Agent.Core.Manifests.PayloadRuntime),
                Converter = null,
                Getter = static obj => ((global::Valtalix.Agent.Core.Manifests.PayloadRuntime)obj).Kind,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Kind",
                JsonPropertyName = null
            };
            properties[0] = JsonMetadataServices.CreatePropertyInfo(options, info0);

            var info1 = new JsonPropertyInfoValues<global::System.Collections.Generic.IReadOnlyList<string>?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Valtalix.Agent.Core.Manifests.PayloadRuntime),
                Converter = (JsonConverter<global::System.Collections.Generic.IReadOnlyList<string>?>)ExpandConverter(typeof(global::System.Collections.Generic.IReadOnlyList<string>), new StringOrStringArrayConverter(), options, true),
                Getter = static obj => ((global::Valtalix.Agent.Core.Manifests.PayloadRuntime)obj).Framework,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Framework",
                JsonPropertyName = null
            };
            properties[1] = JsonMetadataServices.CreatePropertyInfo(options, info1);

            var info2 = new JsonPropertyInfoValues<string?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Valtalix.Agent.Core.Manifests.PayloadRuntime),
                Converter = null,
                Getter = static obj => ((global::Valtalix.Agent.Core.Manifests.PayloadRuntime)obj).Version,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Version",
                JsonPropertyName = null
            };
            properties[2] = JsonMetadataServices.CreatePropertyInfo(options, info2);

            var info3 = new JsonPropertyInfoValues<string?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Valtalix.Agent.Core.Manifests.PayloadRuntime),
                Converter = null,
                Getter = static obj => ((global::Valtalix.Agent.Core.Manifests.PayloadRuntime)obj).Arch,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Arch",
                JsonPropertyName = null
            };
            properties[3] = JsonMetadataServices.CreatePropertyInfo(options, info3);

            var info4 = new JsonPropertyInfoValues<string?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Valtalix.Agent.Core.Manifests.PayloadRuntime),
                Converter = null,
                Getter = static obj => ((global::Valtalix.Agent.Core.Manifests.PayloadRuntime)obj).Path,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Path",
                JsonPropertyName = null
            };
            properties[4] = JsonMetadataServices.CreatePropertyInfo(options, info4);

            return properties;
        }

        private static JsonParameterInfoValues[] PayloadRuntimeCtorParamInit() => new JsonParameterInfoValues[]
        {
            new()
            {
                Name = "Kind",
                ParameterType = typeof(string),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null
            },
            new()
            {
                Name = "Framework",
                ParameterType = typeof(global::System.Collections.Generic.IReadOnlyList<string>),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = null
            },
            new()
            {
                Name = "Version",
                ParameterType = typeof(string),
                Position = 2,
                HasDefaultValue = false,
                DefaultValue = null
            },
            new()
            {
                Name = "Arch",
                ParameterType = typeof(string),
                Position = 3,
                HasDefaultValue = false,
                DefaultValue = null
            },
            new()
            {
                Name = "Path",
                ParameterType = typeof(string),
                Position = 4,
                HasDefaultValue = false,
                DefaultValue = null
            },
        };

        private JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<string>>? _IReadOnlyListString;
        private JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<string>> Create_IReadOnlyListString(JsonSerializerOptions options)
        {
            JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<string>>? jsonTypeInfo;
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Generic.IReadOnlyList<string>>(options, out jsonTypeInfo))
            {
                var collectionInfo = new JsonCollectionInfoValues<global::System.Collections.Generic.IReadOnlyList<string>>
                {
                    ObjectCreator = null,
                    SerializeHandler = IReadOnlyListStringSerializeHandler
                };

                jsonTypeInfo = JsonMetadataServices.CreateIEnumerableInfo<global::System.Collections.Generic.IReadOnlyList<string>, string>(options, collectionInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private void IReadOnlyListStringSerializeHandler(Utf8JsonWriter writer, global::System.Collections.Generic.IReadOnlyList<string>? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartArray();

            foreach (string element in value)
            {
                writer.WriteStringValue(element);
            }

            writer.WriteEndArray();
        }

        private JsonTypeInfo<int>? _Int32;
        private JsonTypeInfo<int> Create_Int32(JsonSerializerOptions options)
        {
            JsonTypeInfo<int>? jsonTypeInfo;
            if (!TryGetTypeInfoForRuntimeCustomConverter<int>(options, out jsonTypeInfo))
            {
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<int>(options, JsonMetadataServices.Int32Converter);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private JsonTypeInfo<int[]>? _Int32Array;
        private JsonTypeInfo<int[]> Create_Int32Array(JsonSerializerOptions options)
        {
            JsonTypeInfo<int[]>? jsonTypeInfo;
            if (!TryGetTypeInfoForRuntimeCustomConverter<int[]>(options, out jsonTypeInfo))
            {
                var arrayInfo = new JsonCollectionInfoValues<int[]>
                {
                    ObjectCreator = null,
                    SerializeHandler = Int32ArraySerializeHandler
                };

                jsonTypeInfo = JsonMetadataServices.CreateArrayInfo<int>(options, arrayInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private void Int32ArraySerializeHandler(Utf8JsonWriter writer, int[]? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartArray();

            for (int i = 0; i < value.Length; i++)
            {
                writer.WriteNumberValue(value[i]);
            }

            writer.WriteEndArray();
        }

        private JsonTypeInfo<long>? _Int64;
        private JsonTypeInfo<long> Create_Int64(JsonSerializerOptions options)
        {
            JsonTypeInfo<long>? jsonTypeInfo;
            if (!TryGetTypeInfoForRuntimeCustomConverter<long>(options, out jsonTypeInfo))
            {
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<long>(options, JsonMetadataServices.Int64Converter);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private JsonTypeInfo<long?>? _NullableInt64;
        private JsonTypeInfo<long?> Create_NullableInt64(JsonSerializerOptions options)
        {
            JsonTypeInfo<long?>? jsonTypeInfo;
            if (!TryGetTypeInfoForRuntimeCustomConverter<long?>(options, out jsonTypeInfo))
            {
                JsonConverter<long?> converter = JsonMetadataServices.GetNullableConverter<long>(options);
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<long?>(options, converter);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private JsonTypeInfo<string>? _String;
        private JsonTypeInfo<string> Create_String(JsonSerializerOptions options)
        {
            JsonTypeInfo<string>? jsonTypeInfo;
            if (!TryGetTypeInfoForRuntimeCustomConverter<string>(options, out jsonTypeInfo))
            {
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<string>(options, JsonMetadataServices.StringConverter);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Creates a new instance of <see cref="PayloadJsonContext"/>.
        /// </summary>
        public PayloadJsonContext() : base(null)
        {
        }

        /// <summary>
        /// Creates a new instance of <see cref="PayloadJsonContext"/>
        /// using the options instance provided by <paramref name="options"/>.
        /// </summary>
        public PayloadJsonContext(JsonSerializerOptions options) : base(options)
        {
        }

        public JsonTypeInfo<bool> Boolean => _Boolean ??= (JsonTypeInfo<bool>)Options.GetTypeInfo(typeof(bool));
        public JsonTypeInfo<global::Valtalix.Agent.Core.Manifests.AltiumRegistrationDetails> AltiumRegistrationDetails => _AltiumRegistrationDetails ??= (JsonTypeInfo<global::Valtalix.Agent.Core.Manifests.AltiumRegistrationDetails>)Options.GetTypeInfo(typeof(global::Valtalix.Agent.Core.Manifests.AltiumRegistrationDetails));
        public JsonTypeInfo<global::Valtalix.Agent.Core.Manifests.PayloadExpectedFile> PayloadExpectedFile => _PayloadExpectedFile ??= (JsonTypeInfo<global::Valtalix.Agent.Core.Manifests.PayloadExpectedFile>)Options.GetTypeInfo(typeof(global::Valtalix.Agent.Core.Manifests.PayloadExpectedFile));
        public JsonTypeInfo<global::Valtalix.Agent.Core.Manifests.PayloadExpectedFile[]> PayloadExpectedFileArray => _PayloadExpectedFileArray ??= (JsonTypeInfo<global::Valtalix.Agent.Core.Manifests.PayloadExpectedFile[]>)Options.GetTypeInfo(typeof(global::Valtalix.Agent.Core.Manifests.PayloadExpectedFile[]));
        public JsonTypeInfo<global::Valtalix.Agent.Core.Manifests.PayloadFile> PayloadFile => _PayloadFile ??= (JsonTypeInfo<global::Valtalix.Agent.Core.Manifests.PayloadFile>)Options.GetTypeInfo(typeof(global::Valtalix.Agent.Core.Manifests.PayloadFile));
        public JsonTypeInfo<global::Valtalix.Agent.Core.Manifests.PayloadFile[]> PayloadFileArray => _PayloadFileArray ??= (JsonTypeInfo<global::Valtalix.Agent.Core.Manifests.PayloadFile[]>)Options.GetTypeInfo(typeof(global::Valtalix.Agent.Core.Manifests.PayloadFile[]));
        public JsonTypeInfo<global::Valtalix.Agent.Core.Manifests.PayloadManifest> PayloadManifest => _PayloadManifest ??= (JsonTypeInfo<global::Valtalix.Agent.Core.Manifests.PayloadManifest>)Options.GetTypeInfo(typeof(global::Valtalix.Agent.Core.Manifests.PayloadManifest));
        public JsonTypeInfo<global::Valtalix.Agent.Core.Manifests.PayloadRegistration> PayloadRegistration => _PayloadRegistration ??= (JsonTypeInfo<global::Valtalix.Agent.Core.Manifests.PayloadRegistration>)Options.GetTypeInfo(typeof(global::Valtalix.Agent.Core.Manifests.PayloadRegistration));
        public JsonTypeInfo<global::Valtalix.Agent.Core.Manifests.PayloadRuntime> PayloadRuntime => _PayloadRuntime ??= (JsonTypeInfo<global::Valtalix.Agent.Core.Manifests.PayloadRuntime>)Options.GetTypeInfo(typeof(global::Valtalix.Agent.Core.Manifests.PayloadRuntime));
        public JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<string>> IReadOnlyListString => _IReadOnlyListString ??= (JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<string>>)Options.GetTypeInfo(typeof(global::System.Collections.Generic.IReadOnlyList<string>));
        public JsonTypeInfo<int> Int32 => _Int32 ??= (JsonTypeInfo<int>)Options.GetTypeInfo(typeof(int));
        public JsonTypeInfo<int[]> Int32Array => _Int32Array ??= (JsonTypeInfo<int[]>)Options.GetTypeInfo(typeof(int[]));
        public JsonTypeInfo<long> Int64 => _Int64 ??= (JsonTypeInfo<long>)Options.GetTypeInfo(typeof(long));
        public JsonTypeInfo<long?> NullableInt64 => _NullableInt64 ??= (JsonTypeInfo<long?>)Options.GetTypeInfo(typeof(long?));
        public JsonTypeInfo<string> String => _String ??= (JsonTypeInfo<string>)Options.GetTypeInfo(typeof(string));

        /// <inheritdoc/>
        public override JsonTypeInfo? GetTypeInfo(Type type)
        {
            _ = Options.TryGetTypeInfo(type, out JsonTypeInfo? typeInfo);
            return typeInfo;
        }

        JsonTypeInfo? IJsonTypeInfoResolver.GetTypeInfo(Type type, JsonSerializerOptions options)
        {
            if (type == typeof(bool))
            {
                return Create_Boolean(options);
            }
            if (type == typeof(global::Valtalix.Agent.Core.Manifests.AltiumRegistrationDetails))
            {
                return Create_AltiumRegistrationDetails(options);
            }
            if (type == typeof(global::Valtalix.Agent.Core.Manifests.PayloadExpectedFile))
            {
                return Create_PayloadExpectedFile(options);
            }
            if (type == typeof(global::Valtalix.Agent.Core.Manifests.PayloadExpectedFile[]))
            {
                return Create_PayloadExpectedFileArray(options);
            }
            if (type == typeof(global::Valtalix.Agent.Core.Manifests.PayloadFile))
            {
                return Create_PayloadFile(options);
            }
            if (type == typeof(global::Valtalix.Agent.Core.Manifests.PayloadFile[]))
            {
                return Create_PayloadFileArray(options);
            }
            if (type == typeof(global::Valtalix.Agent.Core.Manifests.PayloadManifest))
            {
                return Create_PayloadManifest(options);
            }
            if (type == typeof(global::Valtalix.Agent.Core.Manifests.PayloadRegistration))
            {
                return Create_PayloadRegistration(options);
            }
            if (type == typeof(global::Valtalix.Agent.Core.Manifests.PayloadRuntime))
            {
                return Create_PayloadRuntime(options);
            }
            if (type == typeof(global::System.Collections.Generic.IReadOnlyList<string>))
            {
                return Create_IReadOnlyListString(options);
            }
            if (type == typeof(int))
            {
                return Create_Int32(options);
            }
            if (type == typeof(int[]))
            {
                return Create_Int32Array(options);
            }
            if (type == typeof(long))
            {
                return Create_Int64(options);
            }
            if (type == typeof(long?))
            {
                return Create_NullableInt64(options);
            }
            if (type == typeof(string))
            {
                return Create_String(options);
            }
            return null;
        }

        /// <summary>
        /// Creates type metadata from a converter registered in the options, if one handles <typeparamref name="TJsonMetadataType"/>.
        /// </summary>
        private static bool TryGetTypeInfoForRuntimeCustomConverter<TJsonMetadataType>(JsonSerializerOptions options, out JsonTypeInfo<TJsonMetadataType>? jsonTypeInfo)
        {
            JsonConverter? converter = GetRuntimeConverterForType(typeof(TJsonMetadataType), options);
            if (converter != null)
            {
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<TJsonMetadataType>(options, converter);
                return true;
            }

            jsonTypeInfo = null;
            return false;
        }

        /// <summary>
        /// Resolves a converter registered in the options that is compatible with the given type.
        /// </summary>
        private static JsonConverter? GetRuntimeConverterForType(Type type, JsonSerializerOptions options)
        {
            for (int i = 0; i < options.Converters.Count; i++)
            {
                JsonConverter? converter = options.Converters[i];
                if (converter?.CanConvert(type) == true)
                {
                    return ExpandConverter(type, converter, options, validateCanConvert: false);
                }
            }

            return null;
        }

        private static JsonConverter ExpandConverter(Type type, JsonConverter converter, JsonSerializerOptions options, bool validateCanConvert = true)
        {
            if (validateCanConvert && !converter.CanConvert(type))
            {
                throw new InvalidOperationException($"The converter '{converter.GetType()}' is not compatible with the type '{type}'.");
            }

            if (converter is JsonConverterFactory factory)
            {
                converter = factory.CreateConverter(type, options)!;

                if (converter == null || converter is JsonConverterFactory)
                {
                    throw new InvalidOperationException($"The converter '{factory.GetType()}' cannot return null or a JsonConverterFactory instance.");
                }
            }

            return converter;
        }
    }
}
