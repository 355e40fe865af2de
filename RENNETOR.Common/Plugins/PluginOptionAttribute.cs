/*
 * Parameter attribute that carries an option's name, plus a description and option-getter text
 * that are null when omitted.
 */
namespace RENNETOR.Common.Plugins
{
    [AttributeUsage(AttributeTargets.Parameter)]
    public class PluginOptionAttribute : Attribute
    {
        public PluginOptionAttribute(string name, string? description = null, string? optionGetter = null)
        {
            Name = name;
            Description = description;
            OptionGetter = optionGetter;
        }

        public string Name { get; }
        public string? Description { get; }
        public string? OptionGetter { get; }
    }
}
