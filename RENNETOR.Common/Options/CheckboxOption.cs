using System.Text.Json.Serialization;

namespace RENNETOR.Common.Options;

/// <summary>
/// Represents a simple Boolean option to be presented by a GUI.
/// </summary>
public class CheckboxOption : Option
{
	/// <summary>
	/// Null means the GUI has no default to show.
	/// </summary>
	[JsonPropertyName("defaultValue")]
	public bool? DefaultValue { get; }

	public CheckboxOption(string key, string name, string description, bool? defaultValue)
		: base(key, name, description)
	{
		DefaultValue = defaultValue;
	}
}
