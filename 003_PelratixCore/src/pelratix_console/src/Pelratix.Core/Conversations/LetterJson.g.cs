#nullable enable
#pragma warning disable CS0162 // Unreachable code

namespace Pelratix.Core.Conversations
{
    internal sealed partial class LetterJson : global::System.Text.Json.Serialization.JsonSerializerContext
#if NET
        , global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
#endif
    {
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] StickerPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[9];
            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Pelratix.Core.Conversations.Sticker),
                Converter = null,
                Getter = static obj => ((global::Pelratix.Core.Conversations.Sticker)obj).Emoji,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "Emoji",
                JsonPropertyName = null
                ,AttributeProviderFactory = () => typeof(global::Pelratix.Core.Conversations.Sticker).GetProperty("Emoji", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(string), global::System.Type.EmptyTypes, modifiers: null)
            };
            var property0 = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info0);
            property0.IsGetNullable = false;
            property0.IsSetNullable = false;
            properties[0] = property0;
            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Pelratix.Core.Conversations.Sticker),
                Converter = null,
                Getter = static obj => ((global::Pelratix.Core.Conversations.Sticker)obj).MediaType,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "MediaType",
                JsonPropertyName = null
                ,AttributeProviderFactory = () => typeof(global::Pelratix.Core.Conversations.Sticker).GetProperty("MediaType", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(string), global::System.Type.EmptyTypes, modifiers: null)
            };
            var property1 = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info1);
            property1.IsGetNullable = false;
            property1.IsSetNullable = false;
            properties[1] = property1;
            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<byte[]>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Pelratix.Core.Conversations.Sticker),
                Converter = null,
                Getter = static obj => ((global::Pelratix.Core.Conversations.Sticker)obj).Content,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "Content",
                JsonPropertyName = null
                ,AttributeProviderFactory = () => typeof(global::Pelratix.Core.Conversations.Sticker).GetProperty("Content", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(byte[]), global::System.Type.EmptyTypes, modifiers: null)
            };
            var property2 = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<byte[]>(options, info2);
            property2.IsGetNullable = false;
            property2.IsSetNullable = false;
            properties[2] = property2;
            var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Guid>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Pelratix.Core.Conversations.Letter),
                Converter = null,
                Getter = static obj => ((global::Pelratix.Core.Conversations.Letter)obj).Id,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "Id",
                JsonPropertyName = null
                ,AttributeProviderFactory = () => typeof(global::Pelratix.Core.Conversations.Letter).GetProperty("Id", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::System.Guid), global::System.Type.EmptyTypes, modifiers: null)
            };
            var property3 = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Guid>(options, info3);
            properties[3] = property3;
            var info4 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.DateTimeOffset>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Pelratix.Core.Conversations.Letter),
                Converter = null,
                Getter = static obj => ((global::Pelratix.Core.Conversations.Letter)obj).WrittenAt,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "WrittenAt",
                JsonPropertyName = null
                ,AttributeProviderFactory = () => typeof(global::Pelratix.Core.Conversations.Letter).GetProperty("WrittenAt", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::System.DateTimeOffset), global::System.Type.EmptyTypes, modifiers: null)
            };
            var property4 = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.DateTimeOffset>(options, info4);
            property4.IsRequired = true;
            properties[4] = property4;
            var info5 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Guid?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Pelratix.Core.Conversations.Letter),
                Converter = null,
                Getter = static obj => ((global::Pelratix.Core.Conversations.Letter)obj).Group,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = global::System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "Group",
                JsonPropertyName = null
                ,AttributeProviderFactory = () => typeof(global::Pelratix.Core.Conversations.Letter).GetProperty("Group", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::System.Guid?), global::System.Type.EmptyTypes, modifiers: null)
            };
            var property5 = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Guid?>(options, info5);
            properties[5] = property5;
            var info6 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = true,
                DeclaringType = typeof(global::Pelratix.Core.Conversations.Letter),
                Converter = null,
                Getter = null,
                Setter = null,
                IgnoreCondition = global::System.Text.Json.Serialization.JsonIgnoreCondition.Always,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "IsKept",
                JsonPropertyName = null
                ,AttributeProviderFactory = () => typeof(global::Pelratix.Core.Conversations.Letter).GetProperty("IsKept", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(bool), global::System.Type.EmptyTypes, modifiers: null)
            };
            var property6 = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<bool>(options, info6);
            properties[6] = property6;
            var info7 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = true,
                DeclaringType = typeof(global::Pelratix.Core.Conversations.Letter),
                Converter = null,
                Getter = null,
                Setter = null,
                IgnoreCondition = global::System.Text.Json.Serialization.JsonIgnoreCondition.Always,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "IsRinging",
                JsonPropertyName = null
                ,AttributeProviderFactory = () => typeof(global::Pelratix.Core.Conversations.Letter).GetProperty("IsRinging", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(bool), global::System.Type.EmptyTypes, modifiers: null)
            };
            var property7 = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<bool>(options, info7);
            properties[7] = property7;
            var info8 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = true,
                DeclaringType = typeof(global::Pelratix.Core.Conversations.Letter),
                Converter = null,
                Getter = null,
                Setter = null,
                IgnoreCondition = global::System.Text.Json.Serialization.JsonIgnoreCondition.Always,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "IsQuiet",
                JsonPropertyName = null
                ,AttributeProviderFactory = () => typeof(global::Pelratix.Core.Conversations.Letter).GetProperty("IsQuiet", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(bool), global::System.Type.EmptyTypes, modifiers: null)
            };
            var property8 = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<bool>(options, info8);
            properties[8] = property8;
            return properties;
        }

        private void StickerSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::Pelratix.Core.Conversations.Sticker? value)
        {
            void ThrowPropertyNullException(string propertyName) =>
                throw new global::System.Text.Json.JsonException(global::System.String.Format(global::System.Globalization.CultureInfo.CurrentCulture, "The property or field '{0}' on type '{1}' doesn't allow getting null values. Consider updating its nullability annotation.", propertyName, "Sticker"));
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            string valueEmoji = value.Emoji;
            if (valueEmoji == null)
            {
                ThrowPropertyNullException("emoji");
            }
            writer.WriteString(PropName_emoji, valueEmoji);
            string valueMediaType = value.MediaType;
            if (valueMediaType == null)
            {
                ThrowPropertyNullException("mediaType");
            }
            writer.WriteString(PropName_mediaType, valueMediaType);
            byte[] valueContent = value.Content;
            if (valueContent == null)
            {
                ThrowPropertyNullException("content");
            }
            writer.WriteBase64String(PropName_content, valueContent);
            writer.WriteString(PropName_id, value.Id);
            writer.WriteString(PropName_writtenAt, value.WrittenAt);
            global::System.Guid? valueGroup = value.Group;
            if (valueGroup != null)
            {
                writer.WritePropertyName(PropName_group);
                global::System.Text.Json.JsonSerializer.Serialize(writer, valueGroup, NullableGuid);
            }

            writer.WriteEndObject();
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] StickerCtorParamInit() =>
        [
            new()
            {
                Name = "Emoji",
                ParameterType = typeof(string),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false
            },
            new()
            {
                Name = "MediaType",
                ParameterType = typeof(string),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false
            },
            new()
            {
                Name = "Content",
                ParameterType = typeof(byte[]),
                Position = 2,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false
            },
            new()
            {
                Name = "Id",
                ParameterType = typeof(global::System.Guid),
                Position = 3,
                IsNullable = false,
                IsMemberInitializer = true
            },
            new()
            {
                Name = "WrittenAt",
                ParameterType = typeof(global::System.DateTimeOffset),
                Position = 4,
                IsNullable = false,
                IsMemberInitializer = true
            },
            new()
            {
                Name = "Group",
                ParameterType = typeof(global::System.Guid?),
                Position = 5,
                IsNullable = true,
                IsMemberInitializer = true
            }
        ];

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
#nullable disable annotations // Marking the property type as nullable-oblivious.
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Pelratix.Core.Conversations.Typing> Typing => _Typing ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Pelratix.Core.Conversations.Typing>)Options.GetTypeInfo(typeof(global::Pelratix.Core.Conversations.Typing));
#nullable enable annotations

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Pelratix.Core.Conversations.Typing> Create_Typing(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Pelratix.Core.Conversations.Typing>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Pelratix.Core.Conversations.Typing> jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Pelratix.Core.Conversations.Typing>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::Pelratix.Core.Conversations.Typing() { Id = (global::System.Guid)args[0], WrittenAt = (global::System.DateTimeOffset)args[1], Group = (global::System.Guid?)args[2] },
                    PropertyMetadataInitializer = _ => TypingPropInit(options),
                    ConstructorParameterMetadataInitializer = TypingCtorParamInit,
                    ConstructorAttributeProviderFactory = () => typeof(global::Pelratix.Core.Conversations.Typing).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, global::System.Type.EmptyTypes, null),
                    SerializeHandler = TypingSerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::Pelratix.Core.Conversations.Typing>(options, objectInfo);
                jsonTypeInfo.NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
#nullable disable annotations // Marking the property type as nullable-oblivious.
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Pelratix.Core.Conversations.VideoNote> VideoNote => _VideoNote ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Pelratix.Core.Conversations.VideoNote>)Options.GetTypeInfo(typeof(global::Pelratix.Core.Conversations.VideoNote));
#nullable enable annotations

        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] TypingPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[6];
            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = true,
                DeclaringType = typeof(global::Pelratix.Core.Conversations.Typing),
                Converter = null,
                Getter = null,
                Setter = null,
                IgnoreCondition = global::System.Text.Json.Serialization.JsonIgnoreCondition.Always,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "IsQuiet",
                JsonPropertyName = null
                ,AttributeProviderFactory = () => typeof(global::Pelratix.Core.Conversations.Typing).GetProperty("IsQuiet", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(bool), global::System.Type.EmptyTypes, modifiers: null)
            };
            var property0 = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<bool>(options, info0);
            properties[0] = property0;
            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = true,
                DeclaringType = typeof(global::Pelratix.Core.Conversations.Typing),
                Converter = null,
                Getter = null,
                Setter = null,
                IgnoreCondition = global::System.Text.Json.Serialization.JsonIgnoreCondition.Always,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "IsKept",
                JsonPropertyName = null
                ,AttributeProviderFactory = () => typeof(global::Pelratix.Core.Conversations.Typing).GetProperty("IsKept", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(bool), global::System.Type.EmptyTypes, modifiers: null)
            };
            var property1 = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<bool>(options, info1);
            properties[1] = property1;
            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Guid>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Pelratix.Core.Conversations.Letter),
                Converter = null,
                Getter = static obj => ((global::Pelratix.Core.Conversations.Letter)obj).Id,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "Id",
                JsonPropertyName = null
                ,AttributeProviderFactory = () => typeof(global::Pelratix.Core.Conversations.Letter).GetProperty("Id", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::System.Guid), global::System.Type.EmptyTypes, modifiers: null)
            };
            var property2 = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Guid>(options, info2);
            properties[2] = property2;
            var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.DateTimeOffset>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Pelratix.Core.Conversations.Letter),
                Converter = null,
                Getter = static obj => ((global::Pelratix.Core.Conversations.Letter)obj).WrittenAt,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "WrittenAt",
                JsonPropertyName = null
                ,AttributeProviderFactory = () => typeof(global::Pelratix.Core.Conversations.Letter).GetProperty("WrittenAt", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::System.DateTimeOffset), global::System.Type.EmptyTypes, modifiers: null)
            };
            var property3 = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.DateTimeOffset>(options, info3);
            property3.IsRequired = true;
            properties[3] = property3;
            var info4 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Guid?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Pelratix.Core.Conversations.Letter),
                Converter = null,
                Getter = static obj => ((global::Pelratix.Core.Conversations.Letter)obj).Group,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = global::System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "Group",
                JsonPropertyName = null
                ,AttributeProviderFactory = () => typeof(global::Pelratix.Core.Conversations.Letter).GetProperty("Group", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::System.Guid?), global::System.Type.EmptyTypes, modifiers: null)
            };
            var property4 = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Guid?>(options, info4);
            properties[4] = property4;
            var info5 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = true,
                DeclaringType = typeof(global::Pelratix.Core.Conversations.Letter),
                Converter = null,
                Getter = null,
                Setter = null,
                IgnoreCondition = global::System.Text.Json.Serialization.JsonIgnoreCondition.Always,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "IsRinging",
                JsonPropertyName = null
                ,AttributeProviderFactory = () => typeof(global::Pelratix.Core.Conversations.Letter).GetProperty("IsRinging", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(bool), global::System.Type.EmptyTypes, modifiers: null)
            };
            var property5 = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<bool>(options, info5);
            properties[5] = property5;
            return properties;
        }
        private void TypingSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::Pelratix.Core.Conversations.Typing? value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            writer.WriteString(PropName_id, value.Id);
            writer.WriteString(PropName_writtenAt, value.WrittenAt);
            global::System.Guid? valueGroup = value.Group;
            if (valueGroup != null)
            {
                writer.WritePropertyName(PropName_group);
                global::System.Text.Json.JsonSerializer.Serialize(writer, valueGroup, NullableGuid);
            }

            writer.WriteEndObject();
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] TypingCtorParamInit() =>
        [
            new()
            {
                Name = "Id",
                ParameterType = typeof(global::System.Guid),
                Position = 0,
                IsNullable = false,
                IsMemberInitializer = true
            },
            new()
            {
                Name = "WrittenAt",
                ParameterType = typeof(global::System.DateTimeOffset),
                Position = 1,
                IsNullable = false,
                IsMemberInitializer = true
            },
            new()
            {
                Name = "Group",
                ParameterType = typeof(global::System.Guid?),
                Position = 2,
                IsNullable = true,
                IsMemberInitializer = true
            }
        ];
    }
}
#pragma warning restore CS0162
