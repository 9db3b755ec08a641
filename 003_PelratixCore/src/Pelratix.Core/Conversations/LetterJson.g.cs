namespace Pelratix.Core.Conversations
{
    using global::System;
    using global::System.Collections.Generic;
    using global::System.Reflection;
    using global::System.Text.Json;
    using global::System.Text.Json.Serialization;
    using global::System.Text.Json.Serialization.Converters;
    using global::System.Text.Json.Serialization.Metadata;

    internal sealed partial class LetterJson : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] NotePropInit(JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[9];

            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Pelratix.Core.Conversations.Note),
                Converter = null,
                Getter = static obj => ((global::Pelratix.Core.Conversations.Note)obj).Body,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Body",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Pelratix.Core.Conversations.Note).GetProperty("Body", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(string), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            var property0 = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info0);
            property0.IsGetNullable = false;
            property0.IsSetNullable = false;
            properties[0] = property0;

            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Guid?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Pelratix.Core.Conversations.Note),
                Converter = null,
                Getter = static obj => ((global::Pelratix.Core.Conversations.Note)obj).ReplyTo,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "ReplyTo",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Pelratix.Core.Conversations.Note).GetProperty("ReplyTo", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::System.Guid?), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Guid?>(options, info1);

            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.DateTimeOffset?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Pelratix.Core.Conversations.Note),
                Converter = null,
                Getter = static obj => ((global::Pelratix.Core.Conversations.Note)obj).EditedAt,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = global::System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "EditedAt",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Pelratix.Core.Conversations.Note).GetProperty("EditedAt", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::System.DateTimeOffset?), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.DateTimeOffset?>(options, info2);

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
                NumberHandling = null,
                PropertyName = "Id",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Pelratix.Core.Conversations.Letter).GetProperty("Id", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::System.Guid), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Guid>(options, info3);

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
                NumberHandling = null,
                PropertyName = "WrittenAt",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Pelratix.Core.Conversations.Letter).GetProperty("WrittenAt", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::System.DateTimeOffset), global::System.Array.Empty<global::System.Type>(), modifiers: null),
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
                NumberHandling = null,
                PropertyName = "Group",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Pelratix.Core.Conversations.Letter).GetProperty("Group", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::System.Guid?), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[5] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Guid?>(options, info5);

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
                NumberHandling = null,
                PropertyName = "IsKept",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Pelratix.Core.Conversations.Letter).GetProperty("IsKept", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(bool), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[6] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<bool>(options, info6);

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
                NumberHandling = null,
                PropertyName = "IsRinging",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Pelratix.Core.Conversations.Letter).GetProperty("IsRinging", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(bool), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[7] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<bool>(options, info7);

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
                NumberHandling = null,
                PropertyName = "IsQuiet",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Pelratix.Core.Conversations.Letter).GetProperty("IsQuiet", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(bool), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[8] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<bool>(options, info8);

            return properties;
        }

        private void NoteSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::Pelratix.Core.Conversations.Note? value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();

            {
                string? valueBody = value.Body;
                if (valueBody is null)
                {
                    ThrowPropertyNullException("body");
                }
                writer.WriteString(PropName_body, valueBody);
            }
            writer.WritePropertyName(PropName_replyTo);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.ReplyTo, NullableGuid);
            global::System.DateTimeOffset? valueEditedAt = value.EditedAt;
            if (valueEditedAt != null)
            {
                writer.WritePropertyName(PropName_editedAt);
                global::System.Text.Json.JsonSerializer.Serialize(writer, valueEditedAt, NullableDateTimeOffset);
            }
            writer.WriteString(PropName_id, value.Id);
            writer.WriteString(PropName_writtenAt, value.WrittenAt);
            global::System.Guid? valueGroup = value.Group;
            if (valueGroup != null)
            {
                writer.WritePropertyName(PropName_group);
                global::System.Text.Json.JsonSerializer.Serialize(writer, valueGroup, NullableGuid);
            }

            writer.WriteEndObject();

            static void ThrowPropertyNullException(string propertyName) => throw new global::System.Text.Json.JsonException($"The property or field '{propertyName}' on type 'Note' doesn't allow getting null values. Consider updating its nullability annotation.");
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] NoteCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
        {
            new()
            {
                Name = "Body",
                ParameterType = typeof(string),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "ReplyTo",
                ParameterType = typeof(global::System.Guid?),
                Position = 1,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true,
            },
            new()
            {
                Name = "EditedAt",
                ParameterType = typeof(global::System.DateTimeOffset?),
                Position = 2,
                IsNullable = true,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "Id",
                ParameterType = typeof(global::System.Guid),
                Position = 3,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "WrittenAt",
                ParameterType = typeof(global::System.DateTimeOffset),
                Position = 4,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "Group",
                ParameterType = typeof(global::System.Guid?),
                Position = 5,
                IsNullable = true,
                IsMemberInitializer = true,
            }
        };

        /// <summary>
        /// The associated <see cref="global::System.Text.Json.Serialization.Metadata.JsonTypeInfo{T}"/> for type <see cref="global::Pelratix.Core.Conversations.Reached"/>.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Pelratix.Core.Conversations.Reached?> Reached => _Reached ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Pelratix.Core.Conversations.Reached?>)Options.GetTypeInfo(typeof(global::Pelratix.Core.Conversations.Reached));

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Pelratix.Core.Conversations.Reached?> Create_Reached(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Pelratix.Core.Conversations.Reached>(options, out JsonTypeInfo<global::Pelratix.Core.Conversations.Reached> jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Pelratix.Core.Conversations.Reached>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::Pelratix.Core.Conversations.Reached((global::System.Guid)args[0])
                    {
                        Id = (global::System.Guid)args[1],
                        WrittenAt = (global::System.DateTimeOffset)args[2],
                        Group = (global::System.Guid?)args[3],
                    },
                    PropertyMetadataInitializer = _ => ReachedPropInit(options),
                    ConstructorParameterMetadataInitializer = ReachedCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::Pelratix.Core.Conversations.Reached).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, new global::System.Type[] { typeof(global::System.Guid) }, modifiers: null),
                    SerializeHandler = ReachedSerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::Pelratix.Core.Conversations.Reached>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
