/*
 * Converts enum members to and from JSON strings named by each member's
 * EnumJsonStringValueAttribute. The constructor builds a string-to-member map once by reflection.
 * Members without the attribute are left out, so they can be neither read nor written. Read looks
 * up the string token. Write searches the same map by value.
 */
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RENNETOR.Common.Messages;

public class EnumStringJsonConverter<TEnum> : JsonConverter<TEnum> where TEnum : Enum
{
	private readonly Dictionary<string, TEnum> _valueMap;

	public EnumStringJsonConverter()
	{
		_valueMap = new();

		Type enumType = typeof(TEnum);
		foreach (TEnum enumValue in enumType.GetEnumValues())
		{
			FieldInfo field = enumType.GetField(enumType.GetEnumName(enumValue));
			EnumJsonStringValueAttribute? attribute = field.GetCustomAttribute<EnumJsonStringValueAttribute>();

			if (attribute != null)
			{
				// Add throws if two members carry the same string, so the converter cannot be
				// constructed for that enum.
				_valueMap.Add(attribute.StringValue, enumValue);
			}
		}
	}

	public override bool CanConvert(Type typeToConvert)
	{
		return typeof(TEnum).IsAssignableFrom(typeToConvert);
	}

	public override TEnum Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
	{
		// A JSON null fails here. Other strings are matched exactly and case-sensitively, so
		// "Completed" and "completed" are different keys.
		string? stringValue = reader.GetString() ?? throw new JsonException("Invalid device request status null.");
		if (_valueMap.TryGetValue(stringValue, out var enumValue))
		{
			return enumValue;
		}

		throw new JsonException($"Invalid device request status '{stringValue}'.");
	}

	public override void Write(Utf8JsonWriter writer, TEnum enumValue, JsonSerializerOptions options)
	{
		try
		{
			// This scans the map linearly. First throws InvalidOperationException when the value
			// has no attributed string, and that is rethrown as ArgumentOutOfRangeException
			// carrying the value.
			string stringValue = _valueMap.First(pair => pair.Value.Equals(enumValue)).Key;
			writer.WriteStringValue(stringValue);
		}
		catch (InvalidOperationException)
		{
			throw new ArgumentOutOfRangeException(nameof(enumValue), enumValue, null);
		}
	}
}
