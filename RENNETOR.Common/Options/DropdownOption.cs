using System.Text.Json.Serialization;
using RENNETOR.Common.Messages;

namespace RENNETOR.Common.Options;

/// <summary>
/// Represents a dropdown with a number of fixed options to be presented by a GUI.
/// </summary>
public class DropdownOption : Option
{
	/// <summary>
	/// Values come from the plugin's OptionGetter; the list may be empty.
	/// </summary>
	[JsonPropertyName("options")]
	public IReadOnlyList<DropdownOptionItem> Options { get; }

	[JsonPropertyName("defaultValue")]
	public string? DefaultValue { get; }

	public DropdownOption(string key, string name, string description, IReadOnlyList<DropdownOptionItem> options, string? defaultValue)
		: base(key, name, description)
	{
		Options = options;
		DefaultValue = defaultValue;
	}
}
