/*
 * Finds plugin types in DLLs under the application's Plugins folder, describes them for a GUI, and
 * creates configured instances. Discovery runs on the first use of PluginMap, and its result is
 * kept for the life of the manager, so DLLs added later are not seen. GetAvailablePlugins filters
 * the definitions by CanInstantiate against the connector configuration. It then turns the
 * parameters of each plugin's options constructor into GUI options. ResolvePluginDefinition looks
 * up a definition by name, and InstantiatePlugin hands creation to it. Errors during discovery and
 * listing are logged, and the DLL, type or plugin involved is skipped.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using RENNETOR.Common.Configuration;
using RENNETOR.Common.Messages;
using RENNETOR.Common.Options;

namespace RENNETOR.Common.Plugins;

/// <summary>
/// Manages all discovered plugins.
/// </summary>
public class PluginManager
{
	/// <summary>
	/// Supplies the logger and the connector configuration. It is also passed on to each created
	/// plugin.
	/// </summary>
	private readonly ConnectorState connectorState;

	/// <summary>
	/// Null until PluginMap is first read. After that it holds the discovery result, even an empty
	/// one, and is never refreshed.
	/// </summary>
	private Dictionary<string, PluginDefinition>? _pluginMapCache;

	public PluginManager(ConnectorState connectorState)
	{
		this.connectorState = connectorState;
	}

	private ILogger Logger => connectorState.Logger;

	private Dictionary<string, PluginDefinition> PluginMap
	{
		get { return _pluginMapCache ?? (_pluginMapCache = FindAvailablePlugins()); }
	}

	/// <summary>
	/// Determines which plugins are available for use with this connector configuration (e.g. because of API keys).
	/// </summary>
	public IReadOnlyList<PluginInfo> GetAvailablePlugins()
	{
		// A plugin is left out when CanInstantiate returns false or throws, or when describing its
		// options throws. Each case is logged and the loop moves to the next plugin, so one faulty
		// plugin does not hide the others.
		var result = new List<PluginInfo>();

		foreach (var plugin in PluginMap.Values)
		{
			try
			{
				if (!plugin.CanInstantiate(connectorState.ConnectorConfiguration))
				{
					Logger.LogDebug("Plugin {Plugin} reports it cannot be instantiated", plugin.Name);
					continue;
				}
			}
			catch (Exception e)
			{
				Logger.LogError(e, "Failed to check if plugin {Plugin} can be instantiated: {Message}", plugin.Name, e.Message);
				continue;
			}
			Logger.LogDebug("Plugin {Plugin} is reported as available", plugin.Name);

			try
			{
				var availableOptions = GetAvailableOptions(plugin);
				result.Add(new PluginInfo(plugin.Name, plugin.Description, availableOptions));
			}
			catch (Exception e)
			{
				Logger.LogError(e, "Failed to enumerate plugin options for plugin {Plugin}: {Message}", plugin.Name, e.Message);
			}
		}

		return result;
	}

	/// <summary>
	/// Each parameter of the options constructor becomes one option, in parameter order, with the
	/// parameter name as its key. A type with no matching kind, or a bad OptionGetter, throws.
	/// GetAvailablePlugins catches this and drops the whole plugin.
	/// </summary>
	private List<Option> GetAvailableOptions(PluginDefinition plugin)
	{
		var options = new List<Option>();

		foreach (var optionInfo in plugin.OptionsConstructor.GetParameters())
		{
			var customAttribute = optionInfo.GetCustomAttribute<PluginOptionAttribute>();
			// This is tested before the type checks, so a string parameter with a getter becomes a
			// dropdown instead of a textbox.
			if (customAttribute?.OptionGetter != null) // Option values are supplied by the given static method
			{
				if (optionInfo.ParameterType != typeof(string))
				{
					throw new ArgumentException($"{nameof(PluginOptionAttribute)}.{nameof(PluginOptionAttribute.OptionGetter)} can only be used with options of type string; option '{plugin.OptionsType.FullName}.{optionInfo.Name}' is of type {optionInfo.ParameterType.Name}");
				}

				// The getter is found on the plugin type, not the options type, and must be public
				// and static. It is called with the connector configuration as its only argument.
				var staticMethodInfo = plugin.PluginType.GetMethod(customAttribute.OptionGetter, BindingFlags.Static | BindingFlags.Public);
				if (staticMethodInfo == null)
				{
					throw new Exception($"{nameof(PluginOptionAttribute)} attribute in {plugin.OptionsType.FullName} references a non-existent method {plugin.PluginType.FullName}.{customAttribute.OptionGetter}");
				}

				// A getter that returns null or something other than an IReadOnlyList of
				// DropdownOptionItem gives an empty dropdown, not an error.
				var availableOptionValues = staticMethodInfo.Invoke(null, [connectorState.ConnectorConfiguration]) as IReadOnlyList<DropdownOptionItem> ?? [];
				options.Add(new DropdownOption(optionInfo.Name, customAttribute.Name, customAttribute.Description, availableOptionValues, optionInfo.HasDefaultValue ? (string?)optionInfo.DefaultValue : null));
			}
			else if (optionInfo.ParameterType == typeof(int))
			{
				// The default comes from the C# parameter default. For example, a parameter
				// declared int copies = 1 gives DefaultValue 1, and a parameter without a default
				// gives null. The display name falls back to the parameter name when there is no
				// attribute.
				options.Add(new IntegerOption(optionInfo.Name, customAttribute?.Name ?? optionInfo.Name, customAttribute?.Description, optionInfo.HasDefaultValue ? (int?)optionInfo.DefaultValue : null));
			}
			else if (optionInfo.ParameterType == typeof(bool))
			{
				options.Add(new CheckboxOption(optionInfo.Name, customAttribute?.Name ?? optionInfo.Name, customAttribute?.Description, optionInfo.HasDefaultValue ? (bool?)optionInfo.DefaultValue : null));
			}
			else if (optionInfo.ParameterType == typeof(string))
			{
				options.Add(new TextboxOption(optionInfo.Name, customAttribute?.Name ?? optionInfo.Name, customAttribute?.Description, optionInfo.HasDefaultValue ? (string?)optionInfo.DefaultValue : null));
			}
			else
			{
				throw new Exception($"Unsupported type for option {plugin.OptionsType.FullName}.{optionInfo.Name}: {optionInfo.ParameterType}");
			}
		}

		return options;
	}

	/// <summary>
	/// Searches the filesystem for loadable plugins (i.e. plugins that can load into an assembly and implement the <see cref="IPlugin"/> interface).
	/// The returned plugins are reported to be able to be loaded, but can still fail to instantiate (including if <see cref="IPlugin.CanInstantiate"/> returns false).
	/// </summary>
	private Dictionary<string, PluginDefinition> FindAvailablePlugins()
	{
		var result = new Dictionary<string, PluginDefinition>();

		IEnumerable<string> assemblyPaths;
		try
		{
			// The search covers the Plugins folder beside the application base directory and all
			// its subfolders. If the search cannot start, the error is logged and an empty map is
			// returned, which PluginMap then keeps.
			var pluginPath = Path.Join(AppContext.BaseDirectory, "Plugins");
			Logger.LogDebug("Searching plugin path {PluginPath} for DLLs", pluginPath);
			assemblyPaths = Directory.EnumerateFiles(pluginPath, "*.dll", SearchOption.AllDirectories);
		}
		catch (Exception e)
		{
			Logger.LogError(e, "Error while discovering plugin assemblies");
			return result;
		}

		foreach (var assemblyPath in assemblyPaths)
		{
			// Each DLL gets its own load context, built from its path.
			var assemblyLoadContext = new PluginLoadContext(assemblyPath);
			// For the rest of this iteration, reflection-based loads such as Type.GetType resolve
			// through this DLL's context. The using statement leaves the scope when the iteration
			// ends, including through continue.
			using var contextualReflectionScope = assemblyLoadContext.EnterContextualReflection();

			Assembly assembly;
			try
			{
				assembly = assemblyLoadContext.LoadFromAssemblyPath(assemblyPath);
			}
			catch (Exception e)
			{
				// A DLL that is not a loadable .NET assembly fails here. The skip is logged at
				// information level, and the exception only at debug level.
				Logger.LogInformation("Skipped loading DLL file {FileName}", assemblyPath);
				Logger.LogDebug(e, "Error loading DLL file {FileName}: {Message}", assemblyPath, e.Message);
				continue;
			}

			Logger.LogInformation("Probing DLL file {FileName}", assemblyPath);

			// Types that reference an assembly that cannot be resolved make this throw; such a DLL
			// is skipped like one that does not load.
			Type[] exportedTypes;
			try
			{
				exportedTypes = assembly.GetExportedTypes();
			}
			catch (Exception e)
			{
				Logger.LogWarning(e, "Error while probing DLL file {FileName}: {Message}", assemblyPath, e.Message);
				continue;
			}

			foreach (var type in exportedTypes)
			{
				// IsAssignableFrom accepts any exported type that implements IPlugin. Whether it
				// becomes a definition then depends on its PluginInfoAttribute.
				if (typeof(IPlugin).IsAssignableFrom(type))
				{
					Logger.LogInformation("Discovered plugin {TypeName} in assembly {AssemblyName} ({FileName})", type, assembly, assemblyPath);
					try
					{
						var pluginInfo = type.GetCustomAttribute<PluginInfoAttribute>();
						// A type without the attribute is logged and skipped, and continue moves
						// on to the next exported type.
						if (pluginInfo == null)
						{
							Logger.LogWarning("Plugin {TypeName} is missing the PluginInfoAttribute", type);
							continue;
						}

						var pluginDefinition = new PluginDefinition(type, pluginInfo);
						// Add throws when a second plugin has the same Name. The catch logs it,
						// and the plugin found first stays registered.
						result.Add(pluginDefinition.Name, pluginDefinition);
					}
					catch (Exception e)
					{
						Logger.LogWarning(e, "Error while loading plugin {TypeName}: {Message}", type, e.Message);
					}
				}
			}
		}

		if (result.Count == 0)
		{
			Logger.LogWarning("No plugins were found");
		}

		return result;
	}

	/// <summary>
	/// Returns the <see cref="PluginDefinition"/> for the given plugin name.
	/// </summary>
	public PluginDefinition ResolvePluginDefinition(string pluginType)
	{
		// The name must match a discovery key exactly, with case-sensitive comparison. An unknown
		// name throws ArgumentException instead of returning null.
		return PluginMap.GetValueOrDefault(pluginType) ?? throw new ArgumentException($"Unknown plugin name '{pluginType}'", nameof(pluginType));
	}

	/// <summary>
	/// Instantiates a plugin as specified by the given plugin name and options.
	/// </summary>
	public IPlugin InstantiatePlugin(PluginDefinition definition, string instanceName, IReadOnlyDictionary<string, JsonElement> optionValues)
	{
		// The definition creates the plugin and binds the option values. The manager only adds its
		// connector state.
		return definition.InstantiatePlugin(instanceName, optionValues, connectorState);
	}
}
