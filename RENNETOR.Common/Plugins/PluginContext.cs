/*
 * Holds an instance name, its options and the connector state, all read-only; PluginDefinition
 * closes this generic over a plugin's options type and calls its constructor by reflection.
 */
using RENNETOR.Common.Configuration;

namespace RENNETOR.Common.Plugins
{
    public class PluginContext<TOptions> : IPluginContext<TOptions>
        where TOptions : IPluginOptions
    {
        public PluginContext(string instanceName, TOptions options, ConnectorState connectorState)
        {
            InstanceName = instanceName;
            Options = options;
            ConnectorState = connectorState;
        }

        public string InstanceName { get; }
        public TOptions Options { get; }
        public ConnectorState ConnectorState { get; }
    }
}
