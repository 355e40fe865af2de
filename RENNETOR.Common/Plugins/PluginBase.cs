/*
 * A base class for plugins with typed options. The constructor copies the instance name, options
 * and connector state out of the context once, and subclasses supply initialization, the run loop,
 * the device list and request handling.
 */
using RENNETOR.Common.Configuration;
using RENNETOR.Common.Devices;

namespace RENNETOR.Common.Plugins
{
    public abstract class PluginBase<TOptions> : IPlugin
        where TOptions : IPluginOptions
    {
        /// <summary>
        /// PluginDefinition searches for this single-context constructor shape, and a subclass must
        /// also declare its own public static CanInstantiate.
        /// </summary>
        public PluginBase(IPluginContext<TOptions> context)
        {
            InstanceName = context.InstanceName;
            Options = context.Options;
            this.ConnectorState = context.ConnectorState;
        }

        public string InstanceName { get; }
        public ConnectorState ConnectorState { get; }
        protected TOptions Options { get; }

        public abstract Task Initialize();
        public abstract Task RunAsync(CancellationToken cancellationToken);
        public abstract IEnumerable<IDevice> GetDevices();
        public abstract void SubmitDeviceRequest(DeviceRequest request);
    }
}
