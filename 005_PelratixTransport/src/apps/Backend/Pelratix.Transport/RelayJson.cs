/*
 * Supplies System.Text.Json metadata for the relay's protocol types: read-only dictionaries and
 * lists of protocol records, several scalar types, and the WebPushKey record. Each public property
 * resolves a type's metadata through Options on first use and caches it in a field. Each Create_
 * method builds that metadata: it first checks whether a converter registered in the options
 * claims the type, and otherwise wires up a handler that writes JSON straight to a Utf8JsonWriter.
 * Collection handlers pass each element to the element type's handler, so nested values are
 * written without a converter lookup per item. GetTypeInfo sends every lookup by Type back through
 * Options.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
namespace Pelratix.Transport;

internal sealed partial class RelayJson : JsonSerializerContext, IJsonTypeInfoResolver
{
    /// <summary>
    /// The ??= resolves through Options only while the cached field is null. After the first
    /// successful call, later reads return the same JsonTypeInfo instance.
    /// </summary>
    public JsonTypeInfo<IReadOnlyDictionary<string, global::Pelratix.Protocol.AppRelease>> IReadOnlyDictionaryStringAppRelease
        => _IReadOnlyDictionaryStringAppRelease ??= (JsonTypeInfo<IReadOnlyDictionary<string, global::Pelratix.Protocol.AppRelease>>)Options.GetTypeInfo(typeof(IReadOnlyDictionary<string, global::Pelratix.Protocol.AppRelease>));

    private JsonTypeInfo<IReadOnlyDictionary<string, global::Pelratix.Protocol.AppRelease>> Create_IReadOnlyDictionaryStringAppRelease(JsonSerializerOptions options)
    {
        JsonTypeInfo<IReadOnlyDictionary<string, global::Pelratix.Protocol.AppRelease>>? jsonTypeInfo = null;
        // If a converter in options.Converters can handle the whole dictionary type, that
        // converter's metadata is used as is. The handler and object creator below are then never
        // attached.
        if (!TryGetTypeInfoForRuntimeCustomConverter<IReadOnlyDictionary<string, global::Pelratix.Protocol.AppRelease>>(options, out jsonTypeInfo))
        {
            JsonCollectionInfoValues<IReadOnlyDictionary<string, global::Pelratix.Protocol.AppRelease>> jsonCollectionInfo = default(JsonCollectionInfoValues<IReadOnlyDictionary<string, global::Pelratix.Protocol.AppRelease>>);
            // The declared type is an interface and cannot be constructed. Deserialization
            // therefore fills a concrete Dictionary, which callers see only through
            // IReadOnlyDictionary.
            jsonCollectionInfo.ObjectCreator = () => new Dictionary<string, global::Pelratix.Protocol.AppRelease>();
            jsonCollectionInfo.SerializeHandler = IReadOnlyDictionaryStringAppReleaseSerializeHandler;
            jsonTypeInfo = JsonMetadataServices.CreateIReadOnlyDictionaryInfo<IReadOnlyDictionary<string, global::Pelratix.Protocol.AppRelease>, string, global::Pelratix.Protocol.AppRelease>(options, jsonCollectionInfo);
            // A null NumberHandling leaves number handling to whatever the JsonSerializerOptions
            // specify, rather than overriding it for this type.
            jsonTypeInfo.NumberHandling = null;
        }

        // This runs on both branches, so metadata built from a runtime converter is also recorded
        // as coming from this context.
        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }

    /// <summary>
    /// Writes null as a JSON null. Otherwise it writes one object with a property per key, in the
    /// dictionary's enumeration order. For example, a dictionary with keys "a" and "b" becomes
    /// {"a":{...},"b":{...}}, and each value is written by AppReleaseSerializeHandler. An empty
    /// dictionary becomes {}.
    /// </summary>
    private void IReadOnlyDictionaryStringAppReleaseSerializeHandler(Utf8JsonWriter writer, IReadOnlyDictionary<string, global::Pelratix.Protocol.AppRelease>? value)
    {
        if (value == null)
        {
            writer.WriteNullValue();
            return;
        }

        writer.WriteStartObject();
        foreach (KeyValuePair<string, global::Pelratix.Protocol.AppRelease> item in value)
        {
            writer.WritePropertyName(item.Key);
            AppReleaseSerializeHandler(writer, item.Value);
        }

        writer.WriteEndObject();
    }

    /// <summary>
    /// Follows the same lazy, cached lookup as the AppRelease dictionary, here for PrekeyBundle
    /// values.
    /// </summary>
    public JsonTypeInfo<IReadOnlyDictionary<string, global::Pelratix.Protocol.PrekeyBundle>> IReadOnlyDictionaryStringPrekeyBundle
        => _IReadOnlyDictionaryStringPrekeyBundle ??= (JsonTypeInfo<IReadOnlyDictionary<string, global::Pelratix.Protocol.PrekeyBundle>>)Options.GetTypeInfo(typeof(IReadOnlyDictionary<string, global::Pelratix.Protocol.PrekeyBundle>));

    private JsonTypeInfo<IReadOnlyDictionary<string, global::Pelratix.Protocol.PrekeyBundle>> Create_IReadOnlyDictionaryStringPrekeyBundle(JsonSerializerOptions options)
    {
        JsonTypeInfo<IReadOnlyDictionary<string, global::Pelratix.Protocol.PrekeyBundle>>? jsonTypeInfo = null;
        // A matching runtime converter takes precedence here as well. Otherwise a Dictionary
        // creator and the PrekeyBundle handler are attached.
        if (!TryGetTypeInfoForRuntimeCustomConverter<IReadOnlyDictionary<string, global::Pelratix.Protocol.PrekeyBundle>>(options, out jsonTypeInfo))
        {
            JsonCollectionInfoValues<IReadOnlyDictionary<string, global::Pelratix.Protocol.PrekeyBundle>> jsonCollectionInfo = default(JsonCollectionInfoValues<IReadOnlyDictionary<string, global::Pelratix.Protocol.PrekeyBundle>>);
            jsonCollectionInfo.ObjectCreator = () => new Dictionary<string, global::Pelratix.Protocol.PrekeyBundle>();
            jsonCollectionInfo.SerializeHandler = IReadOnlyDictionaryStringPrekeyBundleSerializeHandler;
            jsonTypeInfo = JsonMetadataServices.CreateIReadOnlyDictionaryInfo<IReadOnlyDictionary<string, global::Pelratix.Protocol.PrekeyBundle>, string, global::Pelratix.Protocol.PrekeyBundle>(options, jsonCollectionInfo);
            jsonTypeInfo.NumberHandling = null;
        }

        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }

    /// <summary>
    /// Builds the JSON object key by key. Each value is written through
    /// PrekeyBundleSerializeHandler, and a null dictionary produces JSON null.
    /// </summary>
    private void IReadOnlyDictionaryStringPrekeyBundleSerializeHandler(Utf8JsonWriter writer, IReadOnlyDictionary<string, global::Pelratix.Protocol.PrekeyBundle>? value)
    {
        if (value == null)
        {
            writer.WriteNullValue();
            return;
        }

        writer.WriteStartObject();
        foreach (KeyValuePair<string, global::Pelratix.Protocol.PrekeyBundle> item in value)
        {
            writer.WritePropertyName(item.Key);
            PrekeyBundleSerializeHandler(writer, item.Value);
        }

        writer.WriteEndObject();
    }

    public JsonTypeInfo<IReadOnlyList<global::Pelratix.Protocol.IceServer>> IReadOnlyListIceServer
        => _IReadOnlyListIceServer ??= (JsonTypeInfo<IReadOnlyList<global::Pelratix.Protocol.IceServer>>)Options.GetTypeInfo(typeof(IReadOnlyList<global::Pelratix.Protocol.IceServer>));

    private JsonTypeInfo<IReadOnlyList<global::Pelratix.Protocol.IceServer>> Create_IReadOnlyListIceServer(JsonSerializerOptions options)
    {
        JsonTypeInfo<IReadOnlyList<global::Pelratix.Protocol.IceServer>>? jsonTypeInfo = null;
        if (!TryGetTypeInfoForRuntimeCustomConverter<IReadOnlyList<global::Pelratix.Protocol.IceServer>>(options, out jsonTypeInfo))
        {
            JsonCollectionInfoValues<IReadOnlyList<global::Pelratix.Protocol.IceServer>> jsonCollectionInfo = default(JsonCollectionInfoValues<IReadOnlyList<global::Pelratix.Protocol.IceServer>>);
            // No creator is set here, unlike the dictionary types, which supply a Dictionary. The
            // list metadata comes from CreateIEnumerableInfo instead.
            jsonCollectionInfo.ObjectCreator = null;
            jsonCollectionInfo.SerializeHandler = IReadOnlyListIceServerSerializeHandler;
            jsonTypeInfo = JsonMetadataServices.CreateIEnumerableInfo<IReadOnlyList<global::Pelratix.Protocol.IceServer>, global::Pelratix.Protocol.IceServer>(options, jsonCollectionInfo);
            jsonTypeInfo.NumberHandling = null;
        }

        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }

    /// <summary>
    /// Writes null as JSON null; otherwise writes a JSON array with one entry per server, in list
    /// order. Each entry is written by IceServerSerializeHandler, and an empty list becomes [].
    /// </summary>
    private void IReadOnlyListIceServerSerializeHandler(Utf8JsonWriter writer, IReadOnlyList<global::Pelratix.Protocol.IceServer>? value)
    {
        if (value == null)
        {
            writer.WriteNullValue();
            return;
        }

        writer.WriteStartArray();
        foreach (global::Pelratix.Protocol.IceServer item in value)
        {
            IceServerSerializeHandler(writer, item);
        }

        writer.WriteEndArray();
    }

    public JsonTypeInfo<IReadOnlyList<global::Pelratix.Protocol.ReportedLetter>> IReadOnlyListReportedLetter
        => _IReadOnlyListReportedLetter ??= (JsonTypeInfo<IReadOnlyList<global::Pelratix.Protocol.ReportedLetter>>)Options.GetTypeInfo(typeof(IReadOnlyList<global::Pelratix.Protocol.ReportedLetter>));

    private JsonTypeInfo<IReadOnlyList<global::Pelratix.Protocol.ReportedLetter>> Create_IReadOnlyListReportedLetter(JsonSerializerOptions options)
    {
        JsonTypeInfo<IReadOnlyList<global::Pelratix.Protocol.ReportedLetter>>? jsonTypeInfo = null;
        if (!TryGetTypeInfoForRuntimeCustomConverter<IReadOnlyList<global::Pelratix.Protocol.ReportedLetter>>(options, out jsonTypeInfo))
        {
            JsonCollectionInfoValues<IReadOnlyList<global::Pelratix.Protocol.ReportedLetter>> jsonCollectionInfo = default(JsonCollectionInfoValues<IReadOnlyList<global::Pelratix.Protocol.ReportedLetter>>);
            jsonCollectionInfo.ObjectCreator = null;
            jsonCollectionInfo.SerializeHandler = IReadOnlyListReportedLetterSerializeHandler;
            jsonTypeInfo = JsonMetadataServices.CreateIEnumerableInfo<IReadOnlyList<global::Pelratix.Protocol.ReportedLetter>, global::Pelratix.Protocol.ReportedLetter>(options, jsonCollectionInfo);
            jsonTypeInfo.NumberHandling = null;
        }

        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }

    /// <summary>
    /// Same array shape as the IceServer list. Each element is written by
    /// ReportedLetterSerializeHandler.
    /// </summary>
    private void IReadOnlyListReportedLetterSerializeHandler(Utf8JsonWriter writer, IReadOnlyList<global::Pelratix.Protocol.ReportedLetter>? value)
    {
        if (value == null)
        {
            writer.WriteNullValue();
            return;
        }

        writer.WriteStartArray();
        foreach (global::Pelratix.Protocol.ReportedLetter item in value)
        {
            ReportedLetterSerializeHandler(writer, item);
        }

        writer.WriteEndArray();
    }

    public JsonTypeInfo<IReadOnlyList<string>> IReadOnlyListString
        => _IReadOnlyListString ??= (JsonTypeInfo<IReadOnlyList<string>>)Options.GetTypeInfo(typeof(IReadOnlyList<string>));

    private JsonTypeInfo<IReadOnlyList<string>> Create_IReadOnlyListString(JsonSerializerOptions options)
    {
        JsonTypeInfo<IReadOnlyList<string>>? jsonTypeInfo = null;
        if (!TryGetTypeInfoForRuntimeCustomConverter<IReadOnlyList<string>>(options, out jsonTypeInfo))
        {
            JsonCollectionInfoValues<IReadOnlyList<string>> jsonCollectionInfo = default(JsonCollectionInfoValues<IReadOnlyList<string>>);
            jsonCollectionInfo.ObjectCreator = null;
            jsonCollectionInfo.SerializeHandler = IReadOnlyListStringSerializeHandler;
            jsonTypeInfo = JsonMetadataServices.CreateIEnumerableInfo<IReadOnlyList<string>, string>(options, jsonCollectionInfo);
            jsonTypeInfo.NumberHandling = null;
        }

        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }

    /// <summary>
    /// Each element is written as a JSON string. WriteStringValue writes a null element as a JSON
    /// null, so ["x", null] stays a two-entry array.
    /// </summary>
    private void IReadOnlyListStringSerializeHandler(Utf8JsonWriter writer, IReadOnlyList<string>? value)
    {
        if (value == null)
        {
            writer.WriteNullValue();
            return;
        }

        writer.WriteStartArray();
        foreach (string item in value)
        {
            writer.WriteStringValue(item);
        }

        writer.WriteEndArray();
    }

    /// <summary>
    /// The scalar properties from here down use the same lazy, cached lookup. Their Create_ methods
    /// build value metadata instead of collection metadata.
    /// </summary>
    public JsonTypeInfo<DateTimeOffset> DateTimeOffset
        => _DateTimeOffset ??= (JsonTypeInfo<DateTimeOffset>)Options.GetTypeInfo(typeof(DateTimeOffset));

    private JsonTypeInfo<DateTimeOffset> Create_DateTimeOffset(JsonSerializerOptions options)
    {
        JsonTypeInfo<DateTimeOffset>? jsonTypeInfo = null;
        if (!TryGetTypeInfoForRuntimeCustomConverter<DateTimeOffset>(options, out jsonTypeInfo))
        {
            // The built-in DateTimeOffset converter reads and writes ISO 8601 text, for example
            // "2020-01-02T03:04:05+00:00".
            jsonTypeInfo = JsonMetadataServices.CreateValueInfo<DateTimeOffset>(options, JsonMetadataServices.DateTimeOffsetConverter);
        }

        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }

    public JsonTypeInfo<Guid> Guid
        => _Guid ??= (JsonTypeInfo<Guid>)Options.GetTypeInfo(typeof(Guid));

    private JsonTypeInfo<Guid> Create_Guid(JsonSerializerOptions options)
    {
        JsonTypeInfo<Guid>? jsonTypeInfo = null;
        if (!TryGetTypeInfoForRuntimeCustomConverter<Guid>(options, out jsonTypeInfo))
        {
            jsonTypeInfo = JsonMetadataServices.CreateValueInfo<Guid>(options, JsonMetadataServices.GuidConverter);
        }

        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }

    public JsonTypeInfo<Guid?> NullableGuid
        => _NullableGuid ??= (JsonTypeInfo<Guid?>)Options.GetTypeInfo(typeof(Guid?));

    private JsonTypeInfo<Guid?> Create_NullableGuid(JsonSerializerOptions options)
    {
        JsonTypeInfo<Guid?>? jsonTypeInfo = null;
        if (!TryGetTypeInfoForRuntimeCustomConverter<Guid?>(options, out jsonTypeInfo))
        {
            // The nullable converter wraps the plain Guid converter. A null Guid? is written as
            // JSON null, and any other value is written the same way a Guid would be.
            JsonConverter converter = JsonMetadataServices.GetNullableConverter<Guid>(options);
            jsonTypeInfo = JsonMetadataServices.CreateValueInfo<Guid?>(options, converter);
        }

        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }

    public JsonTypeInfo<int> Int32
        => _Int32 ??= (JsonTypeInfo<int>)Options.GetTypeInfo(typeof(int));

    private JsonTypeInfo<int> Create_Int32(JsonSerializerOptions options)
    {
        JsonTypeInfo<int>? jsonTypeInfo = null;
        if (!TryGetTypeInfoForRuntimeCustomConverter<int>(options, out jsonTypeInfo))
        {
            jsonTypeInfo = JsonMetadataServices.CreateValueInfo<int>(options, JsonMetadataServices.Int32Converter);
        }

        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }

    public JsonTypeInfo<string> String
        => _String ??= (JsonTypeInfo<string>)Options.GetTypeInfo(typeof(string));

    private JsonTypeInfo<string> Create_String(JsonSerializerOptions options)
    {
        JsonTypeInfo<string>? jsonTypeInfo = null;
        if (!TryGetTypeInfoForRuntimeCustomConverter<string>(options, out jsonTypeInfo))
        {
            jsonTypeInfo = JsonMetadataServices.CreateValueInfo<string>(options, JsonMetadataServices.StringConverter);
        }

        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }

    public JsonTypeInfo<uint> UInt32
        => _UInt32 ??= (JsonTypeInfo<uint>)Options.GetTypeInfo(typeof(uint));

    private JsonTypeInfo<uint> Create_UInt32(JsonSerializerOptions options)
    {
        JsonTypeInfo<uint>? jsonTypeInfo = null;
        if (!TryGetTypeInfoForRuntimeCustomConverter<uint>(options, out jsonTypeInfo))
        {
            jsonTypeInfo = JsonMetadataServices.CreateValueInfo<uint>(options, JsonMetadataServices.UInt32Converter);
        }

        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }

    /// <summary>
    /// Describes the single PublicKey property of WebPushKey. The getter reads the property from a
    /// boxed object, and JsonPropertyName is left null, so the serialized name follows the options'
    /// naming policy.
    /// </summary>
    private static JsonPropertyInfo[] WebPushKeyPropInit(JsonSerializerOptions options)
    {
        JsonPropertyInfo[] array = new JsonPropertyInfo[1];
        JsonPropertyInfoValues<string> jsonPropertyInfoValues = default(JsonPropertyInfoValues<string>);
        jsonPropertyInfoValues.IsProperty = true;
        jsonPropertyInfoValues.IsPublic = true;
        jsonPropertyInfoValues.IsVirtual = false;
        jsonPropertyInfoValues.DeclaringType = typeof(global::Pelratix.Protocol.WebPushKey);
        jsonPropertyInfoValues.Converter = null;
        jsonPropertyInfoValues.Getter = (object obj) => ((global::Pelratix.Protocol.WebPushKey)obj).PublicKey;
        // PublicKey is init-only and cannot be assigned after construction. Deserialization has to
        // pass the value through the constructor, using the parameter described in
        // WebPushKeyCtorParamInit.
        jsonPropertyInfoValues.Setter = delegate
        {
            throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode.");
        };
        jsonPropertyInfoValues.IgnoreCondition = null;
        jsonPropertyInfoValues.HasJsonInclude = false;
        jsonPropertyInfoValues.IsExtensionData = false;
        jsonPropertyInfoValues.NumberHandling = null;
        jsonPropertyInfoValues.PropertyName = "PublicKey";
        jsonPropertyInfoValues.JsonPropertyName = null;
        // The reflection lookup is wrapped in a factory, so it runs only when attributes are
        // requested. It finds the PublicKey property of type string that takes no index
        // parameters, whether public or not.
        jsonPropertyInfoValues.AttributeProviderFactory = () => typeof(global::Pelratix.Protocol.WebPushKey).GetProperty("PublicKey", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, typeof(string), Array.Empty<Type>(), null);
        array[0] = JsonMetadataServices.CreatePropertyInfo(options, jsonPropertyInfoValues);
        // Marks PublicKey as non-nullable for both reading and writing. The serializer enforces
        // this only when the options are set to respect nullable annotations.
        array[0].IsGetNullable = false;
        array[0].IsSetNullable = false;
        return array;
    }

    /// <summary>
    /// Writes a null record as JSON null. Otherwise it writes a one-property object whose name is
    /// PropName_publicKey and whose value is the key string. This fast path does not consult
    /// PublicKeyPropInit's metadata.
    /// </summary>
    private void WebPushKeySerializeHandler(Utf8JsonWriter writer, global::Pelratix.Protocol.WebPushKey? value)
    {
        if (value == null)
        {
            writer.WriteNullValue();
            return;
        }

        writer.WriteStartObject();
        writer.WriteString(PropName_publicKey, value.PublicKey);
        writer.WriteEndObject();
    }

    /// <summary>
    /// The single parameter is named PublicKey at position 0, matching the property, so the JSON
    /// value read for that property is passed as the constructor's first argument. HasDefaultValue
    /// is false, so the constructor offers no fallback value for a missing key.
    /// </summary>
    private static JsonParameterInfoValues[] WebPushKeyCtorParamInit()
    {
        return new JsonParameterInfoValues[1] {
            new JsonParameterInfoValues
            {
                Name = "PublicKey",
                ParameterType = typeof(string),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false
            }
        };
    }

    /// <summary>
    /// The options the context uses when it is constructed without any are s_defaultOptions.
    /// </summary>
    protected override JsonSerializerOptions? GeneratedSerializerOptions { get; } = s_defaultOptions;

    /// <summary>
    /// Passing null lets the base class take its options from GeneratedSerializerOptions rather
    /// than from the caller.
    /// </summary>
    public RelayJson() : base((JsonSerializerOptions?)null)
    {
    }

    /// <summary>
    /// Binds the context to the caller's options. Converters registered on those options are what
    /// TryGetTypeInfoForRuntimeCustomConverter inspects for every type above.
    /// </summary>
    public RelayJson(JsonSerializerOptions options) : base(options)
    {
    }

    /// <summary>
    /// On success the type is treated as a single value that the converter handles entirely, even
    /// for a dictionary or list. This is why the handler wiring in the Create_ methods is skipped
    /// when this returns true.
    /// </summary>
    private static bool TryGetTypeInfoForRuntimeCustomConverter<TJsonMetadataType>(JsonSerializerOptions options, out JsonTypeInfo<TJsonMetadataType>? jsonTypeInfo)
    {
        // A null result means no registered converter claims the type, and the caller falls back
        // to its own metadata.
        JsonConverter? runtimeConverterForType = GetRuntimeConverterForType(typeof(TJsonMetadataType), options);
        if (runtimeConverterForType != null)
        {
            jsonTypeInfo = JsonMetadataServices.CreateValueInfo<TJsonMetadataType>(options, runtimeConverterForType);
            return true;
        }

        jsonTypeInfo = null;
        return false;
    }

    private static JsonConverter? GetRuntimeConverterForType(Type type, JsonSerializerOptions options)
    {
        // Converters are checked in registration order, and the first one whose CanConvert accepts
        // the type wins. If converters at index 0 and index 2 both accept Guid, only the one at
        // index 0 is used. Null entries in the list are skipped.
        for (int i = 0; i < options.Converters.Count; i++)
        {
            JsonConverter jsonConverter = options.Converters[i];
            if (jsonConverter != null && jsonConverter.CanConvert(type))
            {
                // Compatibility was just checked by CanConvert, so ExpandConverter is told not to
                // repeat that check.
                return ExpandConverter(type, jsonConverter, options, false);
            }
        }

        return null;
    }

    /// <summary>
    /// Turns a matched converter into one that is usable for the type. The CanConvert check is
    /// repeated only when validateCanConvert is true, and a failed check throws
    /// InvalidOperationException.
    /// </summary>
    private static JsonConverter ExpandConverter(Type type, JsonConverter converter, JsonSerializerOptions options, bool validateCanConvert = true)
    {
        if (validateCanConvert && !converter.CanConvert(type))
        {
            throw new InvalidOperationException($"The converter '{converter.GetType()}' is not compatible with the type '{type}'.");
        }

        // A factory is asked for a converter for this exact type. Its result must be a concrete
        // converter: a null result or another factory throws InvalidOperationException instead of
        // being expanded again.
        if (converter is JsonConverterFactory jsonConverterFactory)
        {
            converter = jsonConverterFactory.CreateConverter(type, options);
            if (converter == null || converter is JsonConverterFactory)
            {
                throw new InvalidOperationException($"The converter '{jsonConverterFactory.GetType()}' cannot return null or a JsonConverterFactory instance.");
            }
        }

        return converter;
    }

    /// <summary>
    /// Uses TryGetTypeInfo, so a type the options cannot resolve gives null here rather than an
    /// exception. Every lookup passes through Options, which also serves the cached properties
    /// above.
    /// </summary>
    public override JsonTypeInfo? GetTypeInfo(Type type)
    {
        Options.TryGetTypeInfo(type, out var jsonTypeInfo);
        return jsonTypeInfo;
    }
}
