using System.Text.Json.Serialization;

namespace RENNETOR.Common.Options;

/// <summary>
/// Represents a simple string option to be presented by a GUI.
/// </summary>
public class TextboxOption : Option
{
	[JsonPropertyName("defaultValue")]
	public string? DefaultValue { get; }

	/// <summary>
	/// Description may be null when the parameter carries no PluginOptionAttribute.
	/// </summary>
	public TextboxOption(string key, string name, string? description, string? defaultValue)
		: base(key, name, description)
	{
		DefaultValue = defaultValue;
	}
}
