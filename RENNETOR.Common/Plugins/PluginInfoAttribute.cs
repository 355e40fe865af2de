/*
 * Class attribute that gives a plugin a display name and description; PluginDefinition uses this
 * name in place of the class name.
 */
namespace RENNETOR.Common.Plugins
{
    [AttributeUsage(AttributeTargets.Class)]
    public class PluginInfoAttribute : Attribute
    {
        public readonly string Name;
        public readonly string Description;

        public PluginInfoAttribute(string name, string description)
        {
            Name = name;
            Description = description;
        }
    }
}
