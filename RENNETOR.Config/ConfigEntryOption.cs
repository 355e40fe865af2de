/*
 * Wraps a ConfigEntry for display in a list; a null entry shows as the option to create a new
 * configuration.
 */
using RENNETOR.Common.Configuration;

namespace RENNETOR.Config
{
    public class ConfigEntryOption(ConfigEntry configEntry)
    {
        public ConfigEntry ConfigEntry { get; } = configEntry;
        public override string ToString()
        {
            return ConfigEntry?.ToString() ?? "Nieuwe configuratie aanmaken ";
        }
    }
}
