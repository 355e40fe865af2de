/*
 * Tests the printer plugin as the PluginManager finds and builds it. Instantiate resolves the
 * definition by the type name "Windows-printers" and passes an empty options dictionary, so the
 * plugin must need no options. Discovery must return exactly this one plugin, even when a DLL in
 * Plugins has a base type that cannot be resolved. Requests go through TestDeviceManager, whose
 * Updates list records every status change in order.
 */
using System.Reflection;
using System.Reflection.Emit;
using System.Text.Json;
using RENNETOR.Common.Devices;
using RENNETOR.Common.Messages;
using RENNETOR.Common.Plugins;
using Xunit;

namespace RENNETOR.Tests;

/// <summary>
/// The printer plugin, loaded from Plugins/ by the PluginManager as the service loads it.
/// </summary>
public class WindowsPrintersPluginTests
{
	private static IPlugin Instantiate()
	{
		var manager = new PluginManager(TestPlugin.NewState());
		return manager.InstantiatePlugin(manager.ResolvePluginDefinition("Windows-printers"), "printers", new Dictionary<string, JsonElement>());
	}

	[Fact]
	public void PluginIsFoundAndInstantiated()
	{
		var info = Assert.Single(new PluginManager(TestPlugin.NewState()).GetAvailablePlugins());
		Assert.Equal(("Windows-printers", "Biedt de Windows-printers aan bij Elreza."), (info.Type, info.Description));
		Assert.Empty(info.AvailableOptions);

		var plugin = Instantiate();
		Assert.Equal("RENNETOR.Plugins.WindowsPrinters.WindowsPrintersPlugin", plugin.GetType().FullName);
		Assert.Equal("printers", plugin.InstanceName);
	}

	[Fact]
	public void DllWithAnUnresolvableReferenceDoesNotHideThePlugin()
	{
		// Broken.dll's public type derives from a type in Missing.dll, which is nowhere to be found.
		var directory = Path.Combine(AppContext.BaseDirectory, "Plugins", "Broken");
		Directory.CreateDirectory(directory);
		try
		{
			// Missing is built only in memory and never saved, so Broken.dll references an
			// assembly the loader cannot find.
			var missing = new PersistedAssemblyBuilder(new AssemblyName("Missing"), typeof(object).Assembly);
			var baseType = missing.DefineDynamicModule("Missing").DefineType("Missing.Base", TypeAttributes.Public);
			baseType.CreateType();
			var broken = new PersistedAssemblyBuilder(new AssemblyName("Broken"), typeof(object).Assembly);
			broken.DefineDynamicModule("Broken").DefineType("Broken.Derived", TypeAttributes.Public, baseType).CreateType();
			broken.Save(Path.Combine(directory, "Broken.dll"));

			// Discovery must still yield exactly the printer plugin while Broken.dll is present.
			Assert.Equal("Windows-printers", Assert.Single(new PluginManager(TestPlugin.NewState()).GetAvailablePlugins()).Type);
		}
		finally
		{
			// The recursive delete removes Broken.dll so other discovery tests do not see it.
			Directory.Delete(directory, true);
		}
	}

	[Fact]
	public async Task PluginRefusesOtherSystemsAndForeignRequests()
	{
		var plugin = Instantiate();
		// Only off Windows are Initialize and GetDevices checked; the rejection checks below run
		// on every system.
		if (!OperatingSystem.IsWindows())
		{
			await Assert.ThrowsAsync<PlatformNotSupportedException>(plugin.Initialize);
			Assert.Empty(plugin.GetDevices());
		}

		var manager = new TestDeviceManager();
		var receipt = new DeviceRequestMessage("r1", DeviceType.ReceiptPrinter, "dev") { Payload = new() { ["base64"] = JsonSerializer.SerializeToElement("JVBERg==") } };
		plugin.SubmitDeviceRequest(new ReceiptPrinterDeviceRequest(manager, new TestDevice(plugin, DeviceType.ReceiptPrinter), "r1", receipt));
		// The printer request reuses the receipt request's payload, so the two differ only in
		// device type and id.
		var printer = new DeviceRequestMessage("r2", DeviceType.Printer, "dev") { Payload = receipt.Payload };
		plugin.SubmitDeviceRequest(new PrinterDeviceRequest(manager, new TestDevice(plugin, DeviceType.Printer), "r2", printer));

		// Updates must hold exactly two entries, both Rejected, in submission order, so no other
		// status may be reported.
		Assert.Equal([DeviceRequestStatus.Rejected, DeviceRequestStatus.Rejected], manager.Updates);
	}
}
