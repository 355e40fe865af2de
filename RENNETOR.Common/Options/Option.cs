using System.Text.Json.Serialization;
using RENNETOR.Common.Messages;

namespace RENNETOR.Common.Options;

/// <summary>
/// Represents an option for a wide variety of options that can be presented by a GUI.
/// </summary>
/// <remarks>
/// This class cannot be derived from by code that is not in this library, as the converter for GUI messages
/// relies on all derived classes being known ahead of time.
/// </remarks>
[JsonPolymorphic(IgnoreUnrecognizedTypeDiscriminators = true, TypeDiscriminatorPropertyName = "type")]
[JsonDerivedType(typeof(CheckboxOption), "checkbox")]
[JsonDerivedType(typeof(TextboxOption), "textbox")]
[JsonDerivedType(typeof(IntegerOption), "integer")]
[JsonDerivedType(typeof(DropdownOption), "dropdown")]
public abstract class Option
{
	/// <summary>
	/// The options constructor parameter name this value is bound to when the plugin is
	/// instantiated.
	/// </summary>
	[JsonPropertyName("key")]
	public string Key { get; }

	[JsonPropertyName("name")]
	public string Name { get; }

	[JsonPropertyName("description")]
	public string? Description { get; }

	protected Option(string key, string name, string? description)
	{
		Key = key;
		Name = name;
		Description = description;
	}
}
