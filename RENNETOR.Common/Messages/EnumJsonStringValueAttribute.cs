/*
 * Marks an enum member with the JSON string that EnumStringJsonConverter uses for it.
 */
namespace RENNETOR.Common.Messages;

[AttributeUsage(AttributeTargets.Field)]
public class EnumJsonStringValueAttribute : Attribute
{
	public string StringValue { get; }

	public EnumJsonStringValueAttribute(string stringValue)
	{
		StringValue = stringValue;
	}
}
