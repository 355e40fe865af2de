namespace RENNETOR.Common.Plugins;

/// <summary>
/// Marks the options type of a plugin; its constructor parameters are the plugin's options.
/// </summary>
public interface IPluginOptions
{
}
