using System.Text.Json.Serialization;
using RENNETOR.Common.Messages;

namespace RENNETOR.Common.Options;

/// <summary>
/// Represents an integer option to be presented by a GUI.
/// </summary>
public class IntegerOption : Option
{
	[JsonPropertyName("defaultValue")]
	public int? DefaultValue { get; }

	/// <summary>
	/// Description may be null when the parameter carries no PluginOptionAttribute.
	/// </summary>
	public IntegerOption(string key, string name, string? description, int? defaultValue)
		: base(key, name, description)
	{
		DefaultValue = defaultValue;
	}
}
