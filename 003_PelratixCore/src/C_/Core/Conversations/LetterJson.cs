/*
 * Supplies System.Text.Json metadata and direct writers for the conversation types DevicesChanged,
 * Edit, GroupChange and GroupLeave as part of the LetterJson serializer context. Each Create_
 * method receives the active options. It first defers to any converter those options supply for
 * the type at run time. Otherwise it assembles object metadata from a property initializer, a
 * constructor-parameter initializer, a creator delegate and a serialize handler. When reading,
 * constructor arguments and init-only members arrive in one args array whose slot order is fixed
 * by the matching CtorParamInit table, so the creator casts and those tables must change together.
 * The public type-info properties cache what Options.GetTypeInfo returns, and that lookup routes
 * back through this context.
 */
using System;
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using Pelratix.Core;
using Pelratix.Core.Conversations;

namespace Pelratix.Core.Conversations
{
    internal sealed partial class LetterJson : JsonSerializerContext, IJsonTypeInfoResolver
    {
        /// <summary>
        /// Writes a DevicesChanged as one JSON object in a fixed order: list, isKept, id,
        /// writtenAt, then group only when it has a value. A null instance becomes a bare JSON null
        /// rather than an empty object.
        /// </summary>
        private void DevicesChangedSerializeHandler(Utf8JsonWriter writer, global::Pelratix.Core.Conversations.DevicesChanged? value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();

            // List is declared non-nullable, so a null value aborts the write with a JsonException
            // instead of emitting a null string.
            string valueList = value.List ?? throw new JsonException("The property or field 'list' on type 'DevicesChanged' doesn't allow getting null values. Consider updating its nullability annotation.");
            writer.WriteString(PropName_list, valueList);
            // IsKept is written here but has no entry in DevicesChangedCtorParamInit, so it never
            // passes through the constructor args array.
            writer.WriteBoolean(PropName_isKept, value.IsKept);
            writer.WriteString(PropName_id, value.Id);
            writer.WriteString(PropName_writtenAt, value.WrittenAt);
            // Group is a nullable Guid, and skipping the property when it is null matches the
            // WhenWritingNull condition that EditPropInit sets on Group. An instance with no group
            // therefore produces no group key at all, rather than a key holding null.
            global::System.Nullable<global::System.Guid> valueGroup = value.Group;
            if (valueGroup is not null)
            {
                writer.WritePropertyName(PropName_group);
                // The non-null value is written through the NullableGuid type info rather than a
                // direct WriteString, so its formatting comes from the converter that type info
                // holds.
                JsonSerializer.Serialize(writer, valueGroup, NullableGuid);
            }

            writer.WriteEndObject();
        }

        /// <summary>
        /// Describes the constructor arguments for DevicesChanged. Slot 0 is the real constructor
        /// parameter List. Slots 1 to 3 are init-only members (IsMemberInitializer) that are
        /// assigned after construction. Position is the index into the args array that the creator
        /// reads, so an entry cannot move without its cast moving too.
        /// </summary>
        private static JsonParameterInfoValues[] DevicesChangedCtorParamInit() => new JsonParameterInfoValues[]
        {
            new()
            {
                // List records no default value, so this metadata gives the constructor parameter
                // no fallback.
                Name = "List",
                ParameterType = typeof(global::System.String),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = default,
                IsNullable = false
            },
            new()
            {
                Name = "Id",
                ParameterType = typeof(global::System.Guid),
                Position = 1,
                IsNullable = false,
                IsMemberInitializer = true
            },
            new()
            {
                Name = "WrittenAt",
                ParameterType = typeof(global::System.DateTimeOffset),
                Position = 2,
                IsNullable = false,
                IsMemberInitializer = true
            },
            new()
            {
                Name = "Group",
                ParameterType = typeof(global::System.Nullable<global::System.Guid>),
                Position = 3,
                IsNullable = true,
                IsMemberInitializer = true
            },
        };

        /// <summary>
        /// Gets the serialization-related metadata for the <see cref="global::Pelratix.Core.Conversations.Edit"/> type.
        /// </summary>
        public JsonTypeInfo<global::Pelratix.Core.Conversations.Edit> Edit { get => _Edit ?? (_Edit = (JsonTypeInfo<global::Pelratix.Core.Conversations.Edit>)Options.GetTypeInfo(typeof(global::Pelratix.Core.Conversations.Edit))); }

        /// <summary>
        /// Builds the metadata for Edit when the Edit property first asks Options for it. If the
        /// options carry a run-time converter for Edit, that result is used as it is. Otherwise an
        /// object description is assembled from the pieces below.
        /// </summary>
        private JsonTypeInfo<global::Pelratix.Core.Conversations.Edit> Create_Edit(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Pelratix.Core.Conversations.Edit>(options, out JsonTypeInfo<global::Pelratix.Core.Conversations.Edit> jsonTypeInfo))
            {
                // ObjectCreator is null, so Edit can only be created through the parameterized
                // creator. The constructor itself is located by reflection only when its
                // attributes are requested, using the (Guid, String) signature that slots 0 and 1
                // fill.
                JsonObjectInfoValues<global::Pelratix.Core.Conversations.Edit> objectInfo = new()
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::Pelratix.Core.Conversations.Edit((global::System.Guid)args[0]!, (global::System.String)args[1]!)
                    {
                        // Slots 2 to 4 are set as init members after the constructor runs. For
                        // example, args = [m, "hi", i, t, null] yields new Edit(m, "hi") { Id = i,
                        // WrittenAt = t, Group = null }. The Group cast has no null-forgiving
                        // operator because an absent group legitimately becomes a null Guid?.
                        Id = (global::System.Guid)args[2]!,
                        WrittenAt = (global::System.DateTimeOffset)args[3]!,
                        Group = (global::System.Nullable<global::System.Guid>)args[4],
                    },
                    PropertyMetadataInitializer = _ => EditPropInit(options),
                    ConstructorParameterMetadataInitializer = EditCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::Pelratix.Core.Conversations.Edit).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, new global::System.Type[]{typeof(global::System.Guid), typeof(global::System.String)}, modifiers: null),
                    SerializeHandler = EditSerializeHandler
                };

                // CreateObjectInfo combines the pieces. EditPropInit and EditCtorParamInit are
                // passed as delegates and are not called at this point.
                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::Pelratix.Core.Conversations.Edit>(options, objectInfo);
                // Null leaves number handling to whatever the options specify.
                jsonTypeInfo.NumberHandling = null;
            }

            // This is set on both paths, including a run-time converter result, so the returned
            // type info names this context as its resolver.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Lists the nine members the serializer knows on Edit and on Letter, in this order. The
        /// three entries that are ignored in all cases and have no getter (IsQuiet, the
        /// Letter-level IsKept, and IsRinging) are never read or written. That leaves Message,
        /// Body, Edit's IsKept, Id, WrittenAt and Group taking part in JSON.
        /// </summary>
        private static JsonPropertyInfo[] EditPropInit(JsonSerializerOptions options)
        {
            // The array length must equal the number of entries filled below, or an unfilled slot
            // stays null.
            JsonPropertyInfo[] properties = new JsonPropertyInfo[9];

            // The Message setter throws because the member is init-only. Its value reaches a new
            // Edit only through constructor slot 0, which EditCtorParamInit pairs with this
            // property by name.
            var info0 = new JsonPropertyInfoValues<global::System.Guid>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Pelratix.Core.Conversations.Edit),
                Converter = null,
                Getter = static obj => ((global::Pelratix.Core.Conversations.Edit)obj).Message,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Message",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Pelratix.Core.Conversations.Edit).GetProperty("Message", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::System.Guid), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[0] = JsonMetadataServices.CreatePropertyInfo<global::System.Guid>(options, info0);

            var info1 = new JsonPropertyInfoValues<global::System.String>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Pelratix.Core.Conversations.Edit),
                Converter = null,
                Getter = static obj => ((global::Pelratix.Core.Conversations.Edit)obj).Body,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Body",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Pelratix.Core.Conversations.Edit).GetProperty("Body", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::System.String), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[1] = JsonMetadataServices.CreatePropertyInfo<global::System.String>(options, info1);
            // Marks Body as non-nullable for both getting and setting, in line with the explicit
            // null check in EditSerializeHandler.
            properties[1].IsGetNullable = false;
            properties[1].IsSetNullable = false;

            // IsQuiet has neither getter nor setter and is ignored in every case, so it does not
            // appear in Edit's JSON even though the property exists on the type.
            var info2 = new JsonPropertyInfoValues<System.Boolean>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = true,
                DeclaringType = typeof(global::Pelratix.Core.Conversations.Edit),
                Converter = null,
                Getter = null,
                Setter = null,
                IgnoreCondition = JsonIgnoreCondition.Always,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "IsQuiet",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Pelratix.Core.Conversations.Edit).GetProperty("IsQuiet", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::System.Boolean), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[2] = JsonMetadataServices.CreatePropertyInfo<global::System.Boolean>(options, info2);

            // This IsKept, declared on Edit, has a getter but a null setter, so it is written out
            // but cannot be filled from JSON. It also has no constructor slot.
            var info3 = new JsonPropertyInfoValues<System.Boolean>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = true,
                DeclaringType = typeof(global::Pelratix.Core.Conversations.Edit),
                Converter = null,
                Getter = static obj => ((global::Pelratix.Core.Conversations.Edit)obj).IsKept,
                Setter = null,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "IsKept",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Pelratix.Core.Conversations.Edit).GetProperty("IsKept", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::System.Boolean), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[3] = JsonMetadataServices.CreatePropertyInfo<global::System.Boolean>(options, info3);

            // Id, WrittenAt and Group are declared on Letter, so their getters cast the object to
            // Letter before reading. Like Message, their setters throw, and their values enter
            // through constructor slots 2 to 4.
            var info4 = new JsonPropertyInfoValues<global::System.Guid>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Pelratix.Core.Conversations.Letter),
                Converter = null,
                Getter = static obj => ((global::Pelratix.Core.Conversations.Letter)obj).Id,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Id",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Pelratix.Core.Conversations.Letter).GetProperty("Id", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::System.Guid), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[4] = JsonMetadataServices.CreatePropertyInfo<global::System.Guid>(options, info4);

            var info5 = new JsonPropertyInfoValues<global::System.DateTimeOffset>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Pelratix.Core.Conversations.Letter),
                Converter = null,
                Getter = static obj => ((global::Pelratix.Core.Conversations.Letter)obj).WrittenAt,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "WrittenAt",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Pelratix.Core.Conversations.Letter).GetProperty("WrittenAt", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::System.DateTimeOffset), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[5] = JsonMetadataServices.CreatePropertyInfo<global::System.DateTimeOffset>(options, info5);
            // WrittenAt is required, so deserializing an Edit whose JSON lacks this property fails
            // with a JsonException rather than leaving slot 3 at its default.
            properties[5].IsRequired = true;

            // WhenWritingNull drops Group from the output when it has no value.
            // EditSerializeHandler applies the same rule by hand.
            var info6 = new JsonPropertyInfoValues<global::System.Nullable<global::System.Guid>>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Pelratix.Core.Conversations.Letter),
                Converter = null,
                Getter = static obj => ((global::Pelratix.Core.Conversations.Letter)obj).Group,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Group",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Pelratix.Core.Conversations.Letter).GetProperty("Group", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::System.Nullable<global::System.Guid>), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[6] = JsonMetadataServices.CreatePropertyInfo<global::System.Nullable<global::System.Guid>>(options, info6);

            // A second IsKept entry, declared on Letter, is ignored in all cases, while the
            // Edit-level IsKept entry above keeps its getter and stays in the output.
            var info7 = new JsonPropertyInfoValues<System.Boolean>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = true,
                DeclaringType = typeof(global::Pelratix.Core.Conversations.Letter),
                Converter = null,
                Getter = null,
                Setter = null,
                IgnoreCondition = JsonIgnoreCondition.Always,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "IsKept",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Pelratix.Core.Conversations.Letter).GetProperty("IsKept", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::System.Boolean), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[7] = JsonMetadataServices.CreatePropertyInfo<global::System.Boolean>(options, info7);

            // IsRinging, also declared on Letter, has the same ignore-in-all-cases rule with no
            // accessors, so it never reaches the JSON.
            var info8 = new JsonPropertyInfoValues<System.Boolean>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = true,
                DeclaringType = typeof(global::Pelratix.Core.Conversations.Letter),
                Converter = null,
                Getter = null,
                Setter = null,
                IgnoreCondition = JsonIgnoreCondition.Always,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "IsRinging",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Pelratix.Core.Conversations.Letter).GetProperty("IsRinging", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::System.Boolean), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[8] = JsonMetadataServices.CreatePropertyInfo<global::System.Boolean>(options, info8);

            return properties;
        }

        /// <summary>
        /// Writes an Edit directly in the fixed order message, body, isKept, id, writtenAt, then
        /// group, without touching IsQuiet or IsRinging. This agrees with what EditPropInit marks
        /// as ignored. A null Edit becomes a JSON null.
        /// </summary>
        private void EditSerializeHandler(Utf8JsonWriter writer, global::Pelratix.Core.Conversations.Edit? value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();

            // Message is a Guid value, so it needs no null check before WriteString emits its text
            // form.
            writer.WriteString(PropName_message, value.Message);
            // Body is the only reference-typed member written here. A null value throws a
            // JsonException rather than producing a body property holding null.
            string valueBody = value.Body ?? throw new JsonException("The property or field 'body' on type 'Edit' doesn't allow getting null values. Consider updating its nullability annotation.");
            writer.WriteString(PropName_body, valueBody);
            writer.WriteBoolean(PropName_isKept, value.IsKept);
            writer.WriteString(PropName_id, value.Id);
            writer.WriteString(PropName_writtenAt, value.WrittenAt);
            // As in DevicesChangedSerializeHandler, group is emitted only when it is set, so a
            // null Group leaves no key behind.
            global::System.Nullable<global::System.Guid> valueGroup = value.Group;
            if (valueGroup is not null)
            {
                writer.WritePropertyName(PropName_group);
                JsonSerializer.Serialize(writer, valueGroup, NullableGuid);
            }

            writer.WriteEndObject();
        }

        /// <summary>
        /// Positions 0 and 1 are the (Guid, String) constructor parameters of Edit, and positions 2
        /// to 4 are init-only members. These five positions are exactly the args indices that
        /// Create_Edit casts, so the order here and the casts there must agree.
        /// </summary>
        private static JsonParameterInfoValues[] EditCtorParamInit() => new JsonParameterInfoValues[]
        {
            new()
            {
                // Neither Message nor Body has a default value recorded here, unlike the
                // member-initializer entries that follow, which only carry IsMemberInitializer.
                Name = "Message",
                ParameterType = typeof(global::System.Guid),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = default,
                IsNullable = false
            },
            new()
            {
                Name = "Body",
                ParameterType = typeof(global::System.String),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = default,
                IsNullable = false
            },
            new()
            {
                Name = "Id",
                ParameterType = typeof(global::System.Guid),
                Position = 2,
                IsNullable = false,
                IsMemberInitializer = true
            },
            new()
            {
                Name = "WrittenAt",
                ParameterType = typeof(global::System.DateTimeOffset),
                Position = 3,
                IsNullable = false,
                IsMemberInitializer = true
            },
            new()
            {
                Name = "Group",
                ParameterType = typeof(global::System.Nullable<global::System.Guid>),
                Position = 4,
                IsNullable = true,
                IsMemberInitializer = true
            },
        };

        /// <summary>
        /// Gets the serialization-related metadata for the <see cref="global::Pelratix.Core.Conversations.GroupChange"/> type.
        /// </summary>
        public JsonTypeInfo<global::Pelratix.Core.Conversations.GroupChange> GroupChange { get => _GroupChange ?? (_GroupChange = (JsonTypeInfo<global::Pelratix.Core.Conversations.GroupChange>)Options.GetTypeInfo(typeof(global::Pelratix.Core.Conversations.GroupChange))); }

        /// <summary>
        /// Builds value metadata for GroupChange, which is read and written as a string because it
        /// is handled by JsonStringEnumConverter&lt;T&gt;. That converter accepts only enum types.
        /// </summary>
        private JsonTypeInfo<global::Pelratix.Core.Conversations.GroupChange> Create_GroupChange(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Pelratix.Core.Conversations.GroupChange>(options, out JsonTypeInfo<global::Pelratix.Core.Conversations.GroupChange> jsonTypeInfo))
            {
                // The string-enum converter is a factory. ExpandConverter turns it into the
                // concrete converter for GroupChange, which is then wrapped as value metadata, so
                // GroupChange has no property list or constructor table.
                JsonConverter converter = ExpandConverter(typeof(global::Pelratix.Core.Conversations.GroupChange), new JsonStringEnumConverter<global::Pelratix.Core.Conversations.GroupChange>(), options, true);
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<global::Pelratix.Core.Conversations.GroupChange>(options, converter);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Gets the serialization-related metadata for the <see cref="global::Pelratix.Core.Conversations.GroupLeave"/> type.
        /// </summary>
        public JsonTypeInfo<global::Pelratix.Core.Conversations.GroupLeave> GroupLeave { get => _GroupLeave ?? (_GroupLeave = (JsonTypeInfo<global::Pelratix.Core.Conversations.GroupLeave>)Options.GetTypeInfo(typeof(global::Pelratix.Core.Conversations.GroupLeave))); }

        /// <summary>
        /// Builds the metadata for GroupLeave, which is created through its parameterless
        /// constructor followed by an object initializer. The only inputs to the creator are
        /// therefore the three Letter members.
        /// </summary>
        private JsonTypeInfo<global::Pelratix.Core.Conversations.GroupLeave> Create_GroupLeave(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Pelratix.Core.Conversations.GroupLeave>(options, out JsonTypeInfo<global::Pelratix.Core.Conversations.GroupLeave> jsonTypeInfo))
            {
                // ObjectCreator stays null even though a parameterless constructor is used. This
                // is because Id, WrittenAt and Group are assigned in the initializer from the args
                // array rather than through setters.
                JsonObjectInfoValues<global::Pelratix.Core.Conversations.GroupLeave> objectInfo = new()
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::Pelratix.Core.Conversations.GroupLeave()
                    {
                        // args[0] to args[2] follow the positions in GroupLeaveCtorParamInit. When
                        // the JSON has no group, slot 2 arrives as null and the unchecked nullable
                        // cast yields Group = null.
                        Id = (global::System.Guid)args[0]!,
                        WrittenAt = (global::System.DateTimeOffset)args[1]!,
                        Group = (global::System.Nullable<global::System.Guid>)args[2],
                    },
                    PropertyMetadataInitializer = _ => GroupLeavePropInit(options),
                    ConstructorParameterMetadataInitializer = GroupLeaveCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::Pelratix.Core.Conversations.GroupLeave).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, global::System.Array.Empty<global::System.Type>(), modifiers: null),
                    SerializeHandler = GroupLeaveSerializeHandler
                };

                // As with Edit, the property and constructor initializers are handed over as
                // delegates, and GroupLeaveSerializeHandler becomes the direct writer.
                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::Pelratix.Core.Conversations.GroupLeave>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            // This is set whether or not a run-time converter supplied the type info, so
            // GroupLeave metadata names this context as its resolver on both paths.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
