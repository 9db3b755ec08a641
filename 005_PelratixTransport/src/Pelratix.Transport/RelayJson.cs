/*
 * Supplies System.Text.Json with precomputed metadata for several protocol types, so they can be
 * read and written without reflecting over their members at run time. Each type has a public
 * property that caches the JsonTypeInfo returned by Options.GetTypeInfo, and each Create_ method
 * builds one type's metadata from three parts: constructor-parameter descriptions, property
 * descriptions, and a serialize handler that writes the properties directly. Deserialization
 * always goes through the type's parameterized constructor because every property setter throws.
 * The parameter positions, the property arrays and the order of writes in each handler all have to
 * agree with the protocol type's constructor and properties.
 */
#pragma warning disable CS8019

using Pelratix.Protocol;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Converters;
using System.Text.Json.Serialization.Metadata;

namespace Pelratix.Transport
{
    internal sealed partial class RelayJson : JsonSerializerContext, IJsonTypeInfoResolver
    {
        /// <summary>
        /// Describes the six constructor parameters of a key bundle type, in constructor order.
        /// Position is the index into the argument array the creator lambda reads, so reordering
        /// these entries without changing the constructor would put values in the wrong slots.
        /// Address, SigningKey and AgreementKey have no default and are non-nullable, so the
        /// serializer treats them as required. Prekey, Devices and DevicePrekeys have a default of
        /// null and may be absent from the JSON.
        /// </summary>
        private static JsonParameterInfoValues[] KeyBundleCtorParamInit() => new JsonParameterInfoValues[]
        {
            new JsonParameterInfoValues
            {
                // The serializer matches Name against the JSON property names to decide which
                // argument slot an incoming value fills.
                Name = "Address",
                ParameterType = typeof(string),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new JsonParameterInfoValues
            {
                Name = "SigningKey",
                ParameterType = typeof(string),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new JsonParameterInfoValues
            {
                Name = "AgreementKey",
                ParameterType = typeof(string),
                Position = 2,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new JsonParameterInfoValues
            {
                Name = "Prekey",
                ParameterType = typeof(global::Pelratix.Protocol.PrekeyBundle),
                Position = 3,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true,
            },
            new JsonParameterInfoValues
            {
                Name = "Devices",
                ParameterType = typeof(string),
                Position = 4,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true,
            },
            new JsonParameterInfoValues
            {
                Name = "DevicePrekeys",
                ParameterType = typeof(IReadOnlyDictionary<string, global::Pelratix.Protocol.PrekeyBundle>),
                Position = 5,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true,
            }
        };

        /// <summary>
        /// Fetches the metadata from Options once and keeps it in _LinkMessage, so later reads skip
        /// the lookup. The cast holds because GetTypeInfo for typeof(T) yields a
        /// JsonTypeInfo&lt;T&gt;.
        /// </summary>
        public JsonTypeInfo<global::Pelratix.Protocol.LinkMessage> LinkMessage => _LinkMessage ??= (JsonTypeInfo<global::Pelratix.Protocol.LinkMessage>)Options.GetTypeInfo(typeof(global::Pelratix.Protocol.LinkMessage));

        /// <summary>
        /// Builds LinkMessage metadata for the given options and marks this context as the resolver
        /// it came from.
        /// </summary>
        private JsonTypeInfo<global::Pelratix.Protocol.LinkMessage> Create_LinkMessage(JsonSerializerOptions options)
        {
            // If the options register a custom converter for LinkMessage, the helper returns
            // metadata built around that converter and the object description below is never
            // built.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Pelratix.Protocol.LinkMessage>(options, out JsonTypeInfo<global::Pelratix.Protocol.LinkMessage> jsonTypeInfo))
            {
                // ObjectCreator is null, so there is no parameterless construction path and the
                // serializer must collect constructor arguments first. For a string argument, both
                // branches of the ternary yield null when the slot is empty, so a missing Sealed
                // value reaches the constructor as null.
                JsonObjectInfoValues<global::Pelratix.Protocol.LinkMessage> objectInfo = new()
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = args => new global::Pelratix.Protocol.LinkMessage(args[0] is not null ? (string)args[0] : default!),
                    PropertyMetadataInitializer = _ => LinkMessagePropInit(options),
                    ConstructorParameterMetadataInitializer = LinkMessageCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::Pelratix.Protocol.LinkMessage).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, new global::System.Type[] { typeof(string) }, modifiers: null),
                    SerializeHandler = LinkMessageSerializeHandler
                };

                // NumberHandling set to null means this type adds no number-handling override and
                // the setting on the options applies.
                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::Pelratix.Protocol.LinkMessage>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            // Set on both the converter path and the object path, so every result is tagged with
            // this context as its origin.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        /// <summary>
        /// Describes the single Sealed property. The getter reads the value for writing, and the
        /// setter throws because the property is init-only, so values are only ever supplied
        /// through the constructor.
        /// </summary>
        private static JsonPropertyInfo[] LinkMessagePropInit(JsonSerializerOptions options)
        {
            var properties = new JsonPropertyInfo[1];

            JsonPropertyInfoValues<string> info0 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Pelratix.Protocol.LinkMessage),
                Converter = null,
                Getter = static obj => ((global::Pelratix.Protocol.LinkMessage)obj).Sealed,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Sealed",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Pelratix.Protocol.LinkMessage).GetProperty("Sealed", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(string), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            properties[0] = JsonMetadataServices.CreatePropertyInfo(options, info0);
            // Marking get and set as non-nullable lets the serializer reject a null Sealed when
            // the options enforce nullable annotations; otherwise the flags have no effect.
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;

            return properties;
        }
        /// <summary>
        /// Fast write path. Property names come from the precomputed PropName_sealed field rather
        /// than being converted from the property name on each call, and a null message is written
        /// as the JSON literal null.
        /// </summary>
        private void LinkMessageSerializeHandler(Utf8JsonWriter writer, global::Pelratix.Protocol.LinkMessage? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            writer.WriteString(PropName_sealed, value.Sealed);
            writer.WriteEndObject();
        }

        /// <summary>
        /// Single required, non-nullable argument at position 0, which matches the args[0] read in
        /// the creator lambda.
        /// </summary>
        private static JsonParameterInfoValues[] LinkMessageCtorParamInit() => new JsonParameterInfoValues[]
        {
            new JsonParameterInfoValues
            {
                Name = "Sealed",
                ParameterType = typeof(string),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            }
        };

        /// <summary>
        /// Same lazy caching as LinkMessage, with _PrekeyBundle as the backing field.
        /// </summary>
        public JsonTypeInfo<global::Pelratix.Protocol.PrekeyBundle> PrekeyBundle => _PrekeyBundle ??= (JsonTypeInfo<global::Pelratix.Protocol.PrekeyBundle>)Options.GetTypeInfo(typeof(global::Pelratix.Protocol.PrekeyBundle));

        /// <summary>
        /// Builds PrekeyBundle metadata the same way as Create_LinkMessage, with a three-argument
        /// constructor.
        /// </summary>
        private JsonTypeInfo<global::Pelratix.Protocol.PrekeyBundle> Create_PrekeyBundle(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Pelratix.Protocol.PrekeyBundle>(options, out JsonTypeInfo<global::Pelratix.Protocol.PrekeyBundle> jsonTypeInfo))
            {
                // Id is unboxed straight from args[0] without a null check because uint cannot be
                // null, while Key and Signature go through the same null-tolerant string pattern
                // used for LinkMessage.
                JsonObjectInfoValues<global::Pelratix.Protocol.PrekeyBundle> objectInfo = new()
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = args => new global::Pelratix.Protocol.PrekeyBundle((uint)args[0]!, args[1] is not null ? (string)args[1]! : default!, args[2] is not null ? (string)args[2]! : default!),
                    PropertyMetadataInitializer = _ => PrekeyBundlePropInit(options),
                    ConstructorParameterMetadataInitializer = PrekeyBundleCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::Pelratix.Protocol.PrekeyBundle).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, new global::System.Type[] { typeof(uint), typeof(string), typeof(string) }, modifiers: null),
                    SerializeHandler = PrekeyBundleSerializeHandler
                };

                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::Pelratix.Protocol.PrekeyBundle>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        private static JsonPropertyInfo[] PrekeyBundlePropInit(JsonSerializerOptions options)
        {
            // The array has three slots, Id, Key and Signature, in the same order in which the
            // serialize handler writes them.
            var properties = new JsonPropertyInfo[3];

            JsonPropertyInfoValues<uint> info0 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Pelratix.Protocol.PrekeyBundle),
                Converter = null,
                Getter = static obj => ((global::Pelratix.Protocol.PrekeyBundle)obj).Id,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Id",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Pelratix.Protocol.PrekeyBundle).GetProperty("Id", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(uint), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            // Id receives no nullability flags because a uint can never hold null.
            properties[0] = JsonMetadataServices.CreatePropertyInfo(options, info0);

            JsonPropertyInfoValues<string> info1 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Pelratix.Protocol.PrekeyBundle),
                Converter = null,
                Getter = static obj => ((global::Pelratix.Protocol.PrekeyBundle)obj).Key,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Key",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Pelratix.Protocol.PrekeyBundle).GetProperty("Key", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(string), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            properties[1] = JsonMetadataServices.CreatePropertyInfo(options, info1);
            // Key and Signature are both flagged non-nullable, like LinkMessage.Sealed.
            properties[1].IsGetNullable = false;
            properties[1].IsSetNullable = false;

            JsonPropertyInfoValues<string> info2 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Pelratix.Protocol.PrekeyBundle),
                Converter = null,
                Getter = static obj => ((global::Pelratix.Protocol.PrekeyBundle)obj).Signature,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Signature",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Pelratix.Protocol.PrekeyBundle).GetProperty("Signature", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(string), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            properties[2] = JsonMetadataServices.CreatePropertyInfo(options, info2);
            properties[2].IsGetNullable = false;
            properties[2].IsSetNullable = false;

            return properties;
        }
        /// <summary>
        /// Writes Id as a JSON number and the two strings as JSON strings. For example, an Id of 42
        /// is emitted as the bare number 42, not as the quoted text "42".
        /// </summary>
        private void PrekeyBundleSerializeHandler(Utf8JsonWriter writer, global::Pelratix.Protocol.PrekeyBundle? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            // The uint overload of WriteNumber keeps the full unsigned range. A value above
            // int.MaxValue, such as 3000000000, is written exactly as that number, with no sign
            // change.
            writer.WriteNumber(PropName_id, value.Id);
            writer.WriteString(PropName_key, value.Key);
            writer.WriteString(PropName_signature, value.Signature);
            writer.WriteEndObject();
        }

        /// <summary>
        /// The three entries are required and non-nullable at positions 0 to 2, matching args[0] to
        /// args[2] in the creator and the uint, string, string constructor lookup.
        /// </summary>
        private static JsonParameterInfoValues[] PrekeyBundleCtorParamInit() => new JsonParameterInfoValues[]
        {
            new JsonParameterInfoValues
            {
                Name = "Id",
                ParameterType = typeof(uint),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new JsonParameterInfoValues
            {
                Name = "Key",
                ParameterType = typeof(string),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new JsonParameterInfoValues
            {
                Name = "Signature",
                ParameterType = typeof(string),
                Position = 2,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            }
        };

        /// <summary>
        /// Lazily cached metadata for ProofSubmitted, stored in _ProofSubmitted after the first
        /// read.
        /// </summary>
        public JsonTypeInfo<global::Pelratix.Protocol.ProofSubmitted> ProofSubmitted => _ProofSubmitted ??= (JsonTypeInfo<global::Pelratix.Protocol.ProofSubmitted>)Options.GetTypeInfo(typeof(global::Pelratix.Protocol.ProofSubmitted));

        /// <summary>
        /// Builds ProofSubmitted metadata for the given options. The parts shown cover the creator
        /// and the constructor lookup, while the property array, parameter array and serialize
        /// handler are referenced here by name.
        /// </summary>
        private JsonTypeInfo<global::Pelratix.Protocol.ProofSubmitted> Create_ProofSubmitted(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Pelratix.Protocol.ProofSubmitted>(options, out JsonTypeInfo<global::Pelratix.Protocol.ProofSubmitted> jsonTypeInfo))
            {
                // All six constructor arguments are strings read by position from args[0] to
                // args[5], so swapping two of them in the parameter list would silently swap their
                // values in the constructed object. An absent argument reaches the constructor as
                // null.
                JsonObjectInfoValues<global::Pelratix.Protocol.ProofSubmitted> objectInfo = new()
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = args => new global::Pelratix.Protocol.ProofSubmitted(args[0] is not null ? (string)args[0]! : default!, args[1] is not null ? (string)args[1]! : default!, args[2] is not null ? (string)args[2]! : default!, args[3] is not null ? (string)args[3]! : default!, args[4] is not null ? (string)args[4]! : default!, args[5] is not null ? (string)args[5]! : default!),
                    PropertyMetadataInitializer = _ => ProofSubmittedPropInit(options),
                    ConstructorParameterMetadataInitializer = ProofSubmittedCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::Pelratix.Protocol.ProofSubmitted).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, new global::System.Type[] { typeof(string), typeof(string), typeof(string), typeof(string), typeof(string), typeof(string) }, modifiers: null),
                    SerializeHandler = ProofSubmittedSerializeHandler
                };

                // As for the other types, NumberHandling stays null here, so the options decide
                // how numbers are handled.
                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::Pelratix.Protocol.ProofSubmitted>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            // Tagged with this context as its origin on both the converter path and the object
            // path, as in the other Create_ methods.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
