/*
 * Describes one plugin class found by reflection and builds instances of it from raw JSON option
 * values. The constructor checks the type and caches the reflection handles needed later: the
 * plugin constructor that takes an IPluginContext<T>, the matching PluginContext<T> constructor,
 * the options type's sole constructor and a static CanInstantiate method. InstantiatePlugin then
 * builds the options object, then the context, then the plugin, so an option error is raised
 * before the plugin constructor runs. Name falls back to the class name when no
 * PluginInfoAttribute is given.
 */
using System.Reflection;
using System.Text;
using System.Text.Json;
using RENNETOR.Common.Configuration;

namespace RENNETOR.Common.Plugins
{
    public class PluginDefinition
    {
        public string Name => PluginInfoAttribute?.Name ?? PluginType.Name;
        public string? Description => PluginInfoAttribute?.Description;
        public string AssemblyName => PluginType.Assembly.GetName().FullName;

        internal Type PluginType { get; }
        internal PluginInfoAttribute? PluginInfoAttribute { get; }
        internal ConstructorInfo PluginConstructor { get; }
        internal Type ContextType { get; }
        internal ConstructorInfo ContextConstructor { get; }
        internal Type OptionsType { get; }
        internal ConstructorInfo OptionsConstructor { get; }
        internal MethodInfo CanInstantiateMethod { get; }

        public PluginDefinition(Type pluginType, PluginInfoAttribute? infoAttribute)
        {
            if (!pluginType.IsAssignableTo(typeof(IPlugin)))
            {
                throw new ArgumentException($"Plugin type {pluginType.FullName} does not implement the {nameof(IPlugin)} interface", nameof(pluginType));
            }

            if (!pluginType.IsClass)
            {
                throw new ArgumentException($"Plugin type {pluginType.FullName} is not a class", nameof(pluginType));
            }

            PluginType = pluginType;
            PluginInfoAttribute = infoAttribute;

            // ContextType is the closed interface, such as IPluginContext<FooOptions>; its one
            // type argument becomes OptionsType and also closes PluginContext<> so a concrete
            // context can be built.
            PluginConstructor = FindPluginConstructor(PluginType);
            ContextType = PluginConstructor.GetParameters().Single().ParameterType;

            ContextConstructor = typeof(PluginContext<>).MakeGenericType(ContextType.GenericTypeArguments.Single()).GetConstructors().Single();
            OptionsType = ContextType.GenericTypeArguments.Single();
            // Single throws if the options type has zero or several public constructors, because
            // option names are matched against exactly one parameter list.
            OptionsConstructor = OptionsType.GetConstructors().Single() ?? throw new Exception($"Type '{OptionsType.FullName}' does not have a single constructor.");

            // The method is found by name only: the plugin class needs a public static method
            // called CanInstantiate, and CanInstantiate below unboxes its result as bool.
            CanInstantiateMethod = PluginType.GetMethod("CanInstantiate", BindingFlags.Static | BindingFlags.Public) ?? throw new Exception($"Method 'CanInstantiate' not found in plugin '{pluginType.FullName}'");
        }

        private static ConstructorInfo FindPluginConstructor(Type pluginType)
        {
            foreach (var constructor in pluginType.GetConstructors())
            {
                // The list pattern accepts only constructors with exactly one parameter, and the
                // first match in GetConstructors order wins; a parameter typed as the
                // PluginContext class rather than the interface fails the IsInterface test.
                var parameterType = constructor.GetParameters() is [var parameter] ? parameter.ParameterType : null;
                if (parameterType is not null && parameterType.IsInterface && parameterType.IsGenericType && parameterType.GetGenericTypeDefinition() == typeof(IPluginContext<>))
                {
                    return constructor;
                }
            }

            throw new Exception($"Plugin class '{pluginType.FullName}' has no constructor that takes a single argument compatible with {nameof(IPluginContext<IPluginOptions>)}.");
        }

        public bool CanInstantiate(ConnectorConfiguration configuration)
        {
            // The configuration is passed as the only argument to the static method, with null as
            // the target; a return value that is not a bool makes the unboxing cast throw.
            return (bool)CanInstantiateMethod.Invoke(null, [configuration])!;
        }

        /// <summary>
        /// Matches option values to options constructor parameters by parameter name. Missing
        /// parameters with defaults get their declared default. All missing required names are
        /// reported in one exception.
        /// </summary>
        private IPluginOptions CreateOptionsObject(IReadOnlyDictionary<string, JsonElement> optionValues)
        {
            // Each value is stored at param.Position, so the array follows the constructor's
            // order; option keys that match no parameter are ignored.
            var ctorParams = OptionsConstructor.GetParameters();
            var ctorParamValues = new object?[ctorParams.Length];

            List<string>? missingRequiredOptions = null;

            foreach (var param in ctorParams)
            {
                if (optionValues.TryGetValue(param.Name, out var value))
                {
                    // A value that is present but can't be converted throws here at once, before
                    // any missing names are reported.
                    ctorParamValues[param.Position] = ConvertOptionToValue(param, value);
                }
                else if (param.HasDefaultValue)
                {
                    ctorParamValues[param.Position] = param.DefaultValue;
                }
                else
                {
                    missingRequiredOptions = missingRequiredOptions ?? new List<string>();
                    missingRequiredOptions.Add(param.Name);
                }
            }

            if (missingRequiredOptions != null)
            {
                // If "host" and "port" are both absent and have no defaults, the message reads
                // "Plugin missing required options: host, port".
                throw new ArgumentException(new StringBuilder("Plugin missing required options: ").AppendJoin(", ", missingRequiredOptions).ToString());
            }

            return (OptionsConstructor.Invoke(ctorParamValues) as IPluginOptions) ?? throw new Exception("Invoking options constructor did not yield an IPluginOptions object");
        }

        private object? ConvertOptionToValue(ParameterInfo parameter, JsonElement parameterValue)
        {
            // A JsonElement parameter receives the raw element, which lets an options class take
            // objects, arrays or other shapes and read them itself.
            if (parameter.ParameterType == typeof(JsonElement))
            {
                return parameterValue;
            }

            // Each supported type checks the JSON kind first; a kind mismatch falls through to the
            // conversion error at the end, while a C# type not listed here throws at once as
            // unsupported.
            if (parameter.ParameterType == typeof(bool))
            {
                if (parameterValue.ValueKind == JsonValueKind.True)
                    return true;
                if (parameterValue.ValueKind == JsonValueKind.False)
                    return false;
            }
            else if (parameter.ParameterType == typeof(double))
            {
                if (parameterValue.ValueKind == JsonValueKind.Number)
                    return parameterValue.GetDouble();
            }
            else if (parameter.ParameterType == typeof(int))
            {
                // GetInt32 throws FormatException for a number that is not whole or does not fit
                // an Int32, such as 2.5 or 3000000000.
                if (parameterValue.ValueKind == JsonValueKind.Number)
                    return parameterValue.GetInt32();
            }
            else if (parameter.ParameterType == typeof(string))
            {
                // A JSON null has kind Null, not String, so it is rejected for a string parameter.
                if (parameterValue.ValueKind == JsonValueKind.String)
                    return parameterValue.GetString();
            }
            else
            {
                throw new ArgumentException($"Unsupported parameter type {parameter.ParameterType} for parameter {parameter.Name}.");
            }

            throw new ArgumentException($"Could not convert JSON type {parameterValue.ValueKind} into C# type {parameter.ParameterType} for parameter {parameter.Name}.");
        }

        private IPluginContext<IPluginOptions> CreateContext(string instanceName, IReadOnlyDictionary<string, JsonElement> optionValues, ConnectorState connectorState)
        {
            // The arguments follow PluginContext's constructor order: instance name, options,
            // connector state.
            var ctorArguments = new object[] { instanceName, CreateOptionsObject(optionValues), connectorState };
            return (ContextConstructor.Invoke(ctorArguments) as IPluginContext<IPluginOptions>) ?? throw new Exception("Invoking context constructor did not yield an IPluginContext object");
        }

        internal IPlugin InstantiatePlugin(string instanceName, IReadOnlyDictionary<string, JsonElement> optionValues, ConnectorState connectorState)
        {
            // The context becomes the plugin constructor's only argument; reflection wraps any
            // exception the constructor throws in TargetInvocationException.
            var ctorArguments = new object?[] { CreateContext(instanceName, optionValues, connectorState) };
            return (PluginConstructor.Invoke(ctorArguments) as IPlugin) ?? throw new Exception("Invoking plugin constructor did not yield an IPlugin object");
        }
    }
}
