using System.Text.Json.Serialization;
using RENNETOR.Common.Messages;

namespace RENNETOR.Common.Options;

/// <summary>
/// Represents a dynamic option item for a dropdown option.
/// </summary>
public class DropdownOptionItem
{
	/// <summary>
	/// The value stored when this item is chosen; Name is only what the GUI shows.
	/// </summary>
	[JsonPropertyName("key")]
	public string Key { get; }

	[JsonPropertyName("name")]
	public string Name { get; }

	public DropdownOptionItem(string key, string name)
	{
		Key = key;
		Name = name;
	}
}
