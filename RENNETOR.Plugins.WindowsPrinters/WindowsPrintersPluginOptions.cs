/*
 * Supplies the plugin base's options type as a record that carries no settings.
 */
using RENNETOR.Common.Plugins;

namespace RENNETOR.Plugins.WindowsPrinters
{
    public record WindowsPrintersPluginOptions : IPluginOptions
    {
        // no options
    }
}
