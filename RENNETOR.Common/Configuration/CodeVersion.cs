using System.Text.Json;
using System.Text.Json.Serialization;

namespace RENNETOR.Common.Configuration;

/// <summary>
/// The code version running on the POS solution at the customer site.
/// </summary>
public class CodeVersion
{
    /// <summary>
    /// The major version number of the POS solution.
    /// </summary>
    [JsonPropertyName("major")]
    public VersionPart Major { get; }
    
    /// <summary>
    /// The minor version number of the POS solution.
    /// </summary>
    [JsonPropertyName("minor")]
    public VersionPart Minor { get; }
    
    /// <summary>
    /// The patch version number of the POS solution.
    /// </summary>
    [JsonPropertyName("patch")]
    public VersionPart Patch { get; }

    
    /// <summary>
    /// Initializes a new immutable instance of the <see cref="CodeVersion"/> class.
    /// </summary>
    /// <param name="major">Value to set <see cref="Major"/> to.</param>
    /// <param name="minor">Value to set <see cref="Minor"/> to.</param>
    /// <param name="patch">Value to set <see cref="Patch"/> to.</param>
    [JsonConstructor]
    public CodeVersion(VersionPart major, VersionPart minor, VersionPart patch)
    {
        // This overload is the one System.Text.Json uses, matching the "major", "minor" and
        // "patch" properties by parameter name.
        Major = major;
        Minor = minor;
        Patch = patch;
    }
    
    /// <summary>
    /// Initializes a new immutable instance of the <see cref="CodeVersion"/> class.
    /// </summary>
    /// <param name="major">Value to set <see cref="Major"/> to.</param>
    /// <param name="minor">Value to set <see cref="Minor"/> to.</param>
    /// <param name="patch">Value to set <see cref="Patch"/> to.</param>
    public CodeVersion(string major, string minor, string patch)
    {
        // String parts keep non-numeric segments intact, e.g. "beta".
        Major = new VersionPart(major);
        Minor = new VersionPart(minor);
        Patch = new VersionPart(patch);
    }

    /// <summary>
    /// Initializes a new immutable instance of the <see cref="CodeVersion"/> class.
    /// </summary>
    /// <param name="major">Value to set <see cref="Major"/> to.</param>
    /// <param name="minor">Value to set <see cref="Minor"/> to.</param>
    /// <param name="patch">Value to set <see cref="Patch"/> to.</param>
    public CodeVersion(int major, int minor, int patch)
    {
        // Numeric parts, e.g. (2, 10, 3).
        Major = new VersionPart(major);
        Minor = new VersionPart(minor);
        Patch = new VersionPart(patch);
    }

    /// <inheritdoc />
    public override string ToString()
    {
        // Parts render bare, so (2, 10, 3) becomes 2.10.3.
        return $"{Major.ToString()}.{Minor.ToString()}.{Patch.ToString()}";
    }
}

/// <summary>
/// Represents a part of a version number, that may be either a number or a string.
/// </summary>
[JsonConverter(typeof(VersionPartConverter))]
public readonly struct VersionPart
{
    /// <summary>
    /// The string part of the version number, if it is a string.
    /// </summary>
    public readonly string? StringPart;

    /// <summary>
    /// The numeric part of the version number, if it is a number.
    /// </summary>
    public readonly int? NumericPart;

    /// <summary>
    /// Initializes a new immutable instance of the <see cref="VersionPart"/> class with a string part.
    /// </summary>
    /// <param name="part">The string part of the version number.</param>
    public VersionPart(string part)
    {
        StringPart = part;
        NumericPart = null;
    }
    
    /// <summary>
    /// Initializes a new immutable instance of the <see cref="VersionPart"/> class with a numeric part.
    /// </summary>
    /// <param name="part">The numeric part of the version number.</param>
    public VersionPart(int part)
    {
        StringPart = null;
        NumericPart = part;
    }

    /// <inheritdoc />
    public override string ToString()
    {
        // A string part takes priority over a numeric one.
        if (StringPart != null)
            return StringPart;
        if (NumericPart != null)
            return NumericPart.ToString()!;

        // Only a default-initialized struct, e.g. default(VersionPart), can reach this point,
        // because both constructors set one of the parts.
        throw new Exception("VersionPart has neither a string part nor a numeric part.");
    }
}

/// <summary>
/// <see cref="JsonConverter{T}"/> implementation for JSON conversion of <see cref="VersionPart"/> objects.
/// </summary>
internal class VersionPartConverter : JsonConverter<VersionPart>
{
    /// <inheritdoc />
    public override bool CanConvert(Type typeToConvert)
    {
        return typeof(VersionPart).IsAssignableFrom(typeToConvert);
    }

    /// <inheritdoc />
    public override VersionPart Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType == JsonTokenType.String)
        {
            // A JSON null token is not a String token and ends up at the JsonException below.
            return new VersionPart(reader.GetString()!);
        }

        if (reader.TokenType == JsonTokenType.Number)
        {
            // GetInt32 throws on fractions or values outside the int range, e.g. 3.5.
            return new VersionPart(reader.GetInt32());
        }

        // Arrays, objects, booleans and null versions are rejected outright.
        throw new JsonException($"Expected number or string but found {reader.TokenType.ToString()}.");
    }

    /// <inheritdoc />
    public override void Write(Utf8JsonWriter writer, VersionPart part, JsonSerializerOptions options)
    {
        // The write order mirrors ToString: the string part first, then the numeric part.
        if (part.StringPart != null)
        {
            // If available, write as string
            writer.WriteStringValue(part.StringPart);
        }
        else if (part.NumericPart != null)
        {
            // Else, write as number
            writer.WriteNumberValue(part.NumericPart.Value);
        }
        else
        {
            // Writing default(VersionPart) fails here instead of emitting an empty value.
            throw new ArgumentException("Supplied VersionPart has neither a string part nor a numeric part.");
        }
    }
}
