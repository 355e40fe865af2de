/*
 * Loads the configured plugin instances, collects the devices they report, and routes device
 * requests and status changes between callers and plugins. Initialize must run first. It resolves,
 * instantiates and initializes every configured plugin concurrently, and fills two concurrent maps
 * that later calls read, one keyed by instance name and one by device ID. RunAsync then runs all
 * registered plugin instances until cancellation. SubmitDeviceRequest looks up a device, checks
 * its type, builds the matching request object and hands it to the plugin that owns the device.
 * Status updates are written onto the device or request, logged, and then raised as events.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Microsoft.Extensions.Logging;

using RENNETOR.Common.Configuration;
using RENNETOR.Common.Devices;
using RENNETOR.Common.Messages;
using RENNETOR.Common.Plugins;

namespace RENNETOR.Service;

public class DeviceManager(
    ILogger logger,
    PluginManager pluginManager
) : IDeviceManager {
    private readonly ILogger _logger = logger;
    private readonly PluginManager _pluginManager = pluginManager;
    /// <summary>
    /// Keyed by the configured instance name. An instance is added as soon as it has been created,
    /// before its own Initialize runs.
    /// </summary>
    private readonly ConcurrentDictionary<string, IPlugin> _pluginInstances = new();
    /// <summary>
    /// Keyed by device ID. When two plugins report the same ID, whichever adds it first is kept and
    /// the other is only logged.
    /// </summary>
    private readonly ConcurrentDictionary<string, IDevice> _devices = new();

    public event EventHandler<DeviceRequest>? DeviceRequestStatusChange;
    public event EventHandler<IDevice>? DeviceStatusChange;

    /// <summary>
    /// Stays true until every InitializePlugin call has finished, whether each one succeeded or
    /// gave up.
    /// </summary>
    public bool Initializing { get; private set; } = true;

    public async Task Initialize(ConnectorConfiguration configuration) {
        _logger.LogDebug("Initializing device manager");

        // Plugins are set up concurrently. Each InitializePlugin catches its own resolve,
        // instantiate and initialize failures, so one bad entry does not stop the others.
        await Task.WhenAll(configuration.PluginEntries.Select(InitializePlugin));

        Initializing = false;

        _logger.LogDebug("Device manager initialization complete");
    }

    private async Task InitializePlugin(PluginConfigurationEntry configEntry) {
        // A name that is already registered is rejected before any work is done. The TryAdd below
        // still catches a second entry with the same name that passes this check concurrently.
        if (_pluginInstances.ContainsKey(configEntry.Name)) {
            _logger.LogError("There are multiple plugin instances with the name {Name} defined", configEntry.Name);
            return;
        }

        PluginDefinition pluginDefinition;
        try {
            pluginDefinition = _pluginManager.ResolvePluginDefinition(configEntry.PluginType);
        } catch (Exception e) {
            _logger.LogError(e, "Failed to resolve plugin for config entry {Name}", configEntry.Name);
            return;
        }

        _logger.LogDebug("Instantiating plugin '{}' of type '{}')", configEntry.Name, pluginDefinition.Name);

        IPlugin pluginInstance;
        try {
            pluginInstance = _pluginManager.InstantiatePlugin(pluginDefinition, configEntry.Name, configEntry.OptionValues);
        } catch (Exception e) {
            _logger.LogError(e, "Failed to instantiate plugin for config entry {Name}", configEntry.Name);
            return;
        }
        if (!_pluginInstances.TryAdd(configEntry.Name, pluginInstance)) {
            _logger.LogError("Failed to add plugin instance {Name} to list of instances", configEntry.Name);
            return;
        }

        try {
            _logger.LogInformation("Initializing plugin '{}'", configEntry.Name);
            await pluginInstance.Initialize();
        } catch (Exception e) {
            _logger.LogError(e, "Failed to initialize plugin for config entry {Name}", configEntry.Name);
            return;
        }

        // Devices are collected only after Initialize succeeds, so a plugin whose Initialize threw
        // contributes no devices.
        foreach (IDevice device in pluginInstance.GetDevices()) {
            _logger.LogInformation("Plugin '{}' reported device '{}' of type '{}'", configEntry.Name, device.DeviceId, device.DeviceType);

            if (!_devices.TryAdd(device.DeviceId, device)) {
                _logger.LogWarning("Device with ID '{}' already present in device list", device.DeviceId);
            }
        }
    }

    /// <summary>
    /// An unknown ID throws KeyNotFoundException rather than returning null.
    /// </summary>
    public IDevice GetDeviceById(string deviceId) {
        if (_devices.TryGetValue(deviceId, out IDevice? device)) {
            return device;
        }
        throw new KeyNotFoundException("Failed to find device with ID " + deviceId);
    }

    /// <summary>
    /// The request is changed before the event is raised, so handlers read the new status from the
    /// request they receive.
    /// </summary>
    public void UpdateDeviceRequestStatus(DeviceRequest request, DeviceRequestStatus newStatus, string? statusMessage) {
        request.SetStatus(newStatus, statusMessage);

        if (statusMessage != null) {
            _logger.LogInformation("Device request status for request {} for device {} has changed to {}: '{}'", request.RequestId, request.Device.DeviceId, newStatus, statusMessage);
        } else {
            _logger.LogInformation("Device request status for request {} for device {} has changed to {}", request.RequestId, request.Device.DeviceId, newStatus);
        }

        DeviceRequestStatusChange?.Invoke(this, request);
    }

    /// <summary>
    /// Same order as for requests: the device already holds the new status when DeviceStatusChange
    /// fires.
    /// </summary>
    public void UpdateDeviceStatus(IDevice device, DeviceStatus newStatus, string? statusMessage) {
        device.SetStatus(newStatus, statusMessage);

        if (statusMessage != null) {
            _logger.LogInformation("Device status for device {} has changed to {}: '{}'", device.DeviceId, newStatus, statusMessage);
        } else {
            _logger.LogInformation("Device status for device {} has changed to {}", device.DeviceId, newStatus);
        }

        DeviceStatusChange?.Invoke(this, device);
    }

    /// <summary>
    /// Each enumeration builds fresh DeviceInfo objects from the devices present when the property
    /// is read.
    /// </summary>
    public IEnumerable<DeviceInfo> Devices => _devices.Values.Select(DeviceInfo.CreateFromDevice);

    public async Task RunAsync(CancellationToken cancellationToken) {
        _logger.LogDebug("Running device manager");

        // Runs only the instances that reached the instance map, all started together with the
        // same token.
        await Task.WhenAll(_pluginInstances.Select(pair => pair.Value.RunAsync(cancellationToken)).ToArray());

        _logger.LogDebug("All plugin instances terminated");

        // If every plugin finished before cancellation, the method keeps waiting on the token, so
        // it returns normally only once the token is cancelled. With no plugins, for example, the
        // empty WhenAll completes at once and this delay carries the whole wait.
        if (!cancellationToken.IsCancellationRequested) {
            try {
                await Task.Delay(Timeout.InfiniteTimeSpan, cancellationToken);
            } catch (OperationCanceledException) {
                // expected
            }
        }

        _logger.LogDebug("Finished running device manager");
    }

    public DeviceRequest SubmitDeviceRequest(DeviceRequestMessage requestMessage) {
        // Unknown IDs and type mismatches are reported as ArgumentException before any request
        // object is created.
        if (!_devices.TryGetValue(requestMessage.DeviceId, out IDevice? device)) {
            throw new ArgumentException("Unknown device '" + requestMessage.DeviceId + "'.", nameof(requestMessage));
        }
        if (requestMessage.DeviceType != device.DeviceType) {
            throw new ArgumentException($"Device request is for type '{requestMessage.DeviceType}', but device '{device.DeviceId}' is of type '{device.DeviceType}'");
        }

        // The request class follows the device type checked above. A type other than the three
        // handled here throws ArgumentOutOfRangeException, even for a known device.
        DeviceRequest request = requestMessage.DeviceType switch {
            DeviceType.Printer => new PrinterDeviceRequest(this, device, requestMessage.RequestId, requestMessage),
            DeviceType.ReceiptPrinter => new ReceiptPrinterDeviceRequest(this, device, requestMessage.RequestId, requestMessage),
            DeviceType.PaymentTerminal => new PaymentTerminalDeviceRequest(this, device, requestMessage.RequestId, requestMessage),
            _ => throw new ArgumentOutOfRangeException(nameof(requestMessage), $"Unknown device type '{requestMessage.DeviceType}'"),
        };

        // Tags the log entries written during the plugin's SubmitDeviceRequest call with the
        // request ID.
        using var _ = _logger.BeginScope("Device request {RequestId}", request.RequestId);

        device.Plugin.SubmitDeviceRequest(request);

        return request;
    }
}
