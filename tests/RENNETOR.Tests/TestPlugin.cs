using System.Text.Json;
using Microsoft.Extensions.Logging.Abstractions;
using RENNETOR.Common.Configuration;
using RENNETOR.Common.Devices;
using RENNETOR.Common.Plugins;

namespace RENNETOR.Tests;

/// <summary>
/// Options of the small plugin below: two required options and one whose default is not the type's default.
/// </summary>
public record TestPluginOptions(string host, int port, bool verbose = true) : IPluginOptions;

/// <summary>
/// A small plugin for the tests; it records the requests submitted to it. Its second constructor is not one the
/// plugin loader may pick.
/// </summary>
[PluginInfo("Test-plugin", "Plugin for the tests")]
public class TestPlugin : PluginBase<TestPluginOptions>
{
	public TestPlugin(IPluginContext<TestPluginOptions> context, string unused) : this(context) { }
	public TestPlugin(IPluginContext<TestPluginOptions> context) : base(context) { }
	public TestPluginOptions PluginOptions => Options;
	public override Task Initialize() => Task.CompletedTask;
	public override Task RunAsync(CancellationToken cancellationToken) => Task.CompletedTask;
	public override IEnumerable<IDevice> GetDevices() => [];
	public override void SubmitDeviceRequest(DeviceRequest request) { }
	public static bool CanInstantiate(ConnectorConfiguration? configuration) => true;

	public static ConnectorState NewState() => new(new ApiSetup(new Uri("http://127.0.0.1:5080/"), new Uri("ws://127.0.0.1:5080/ws"), "id", "secret"), NullLogger.Instance);

	public static TestPlugin Create(string options = """{"host": "localhost", "port": 80}""") =>
		(TestPlugin)new PluginManager(NewState()).InstantiatePlugin(new PluginDefinition(typeof(TestPlugin), null), "test",
			JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(options)!);
}

/// <summary>
/// A device of a given type owned by a plugin, and a device manager that records status updates.
/// </summary>
public class TestDevice(IPlugin plugin, DeviceType type, string id = "dev") : IDevice
{
	public IPlugin Plugin => plugin;
	public DeviceType DeviceType => type;
	public string DeviceId => id;
	public DeviceStatus Status { get; private set; }
	public string StatusMessage { get; private set; } = "";
	public void SetStatus(DeviceStatus newStatus, string? statusMessage = null) => (Status, StatusMessage) = (newStatus, statusMessage ?? "");
}

public class TestDeviceManager : IDeviceManager
{
	public List<DeviceRequestStatus> Updates { get; } = [];
	public IDevice GetDeviceById(string deviceId) => throw new KeyNotFoundException(deviceId);
	public void UpdateDeviceRequestStatus(DeviceRequest request, DeviceRequestStatus newStatus, string? statusMessage = null)
	{
		request.SetStatus(newStatus, statusMessage);
		Updates.Add(newStatus);
	}
	public void UpdateDeviceStatus(IDevice device, DeviceStatus newStatus, string? statusMessage = null) => device.SetStatus(newStatus, statusMessage);
}

/// <summary>
/// Moves the stored configuration file aside and puts it back when disposed.
/// </summary>
public sealed class ConfigFileBackup : IDisposable
{
	public static string ConfigFile => Path.Combine(ConnectorState.ConfigFileDirectory, "config.json");
	private readonly string? _saved = File.Exists(ConfigFile) ? File.ReadAllText(ConfigFile) : null;

	public ConfigFileBackup()
	{
		if (_saved != null)
			File.Delete(ConfigFile);
	}

	public void Dispose()
	{
		if (_saved != null)
			File.WriteAllText(ConfigFile, _saved);
		else if (File.Exists(ConfigFile))
			File.Delete(ConfigFile);
	}
}
