/*
 * Unit tests for the shared message types, device requests, plugin options and connector state.
 * They check how messages and enums map to JSON, which payloads device requests accept or refuse,
 * how plugin options bind from JSON, and that the stored configuration survives a save and load.
 * ConnectorStateTests is in the "config.json" collection with ServiceTests, so xUnit never runs
 * the two at the same time against the shared configuration file.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging.Abstractions;
using RENNETOR.Common.Configuration;
using RENNETOR.Common.Devices;
using RENNETOR.Common.Messages;
using RENNETOR.Common.Plugins;
using Xunit;

namespace RENNETOR.Tests;

public class MessageTests
{
	[Fact]
	public void DeviceRequestKeepsUnmappedFieldsInPayload()
	{
		// The JSON has no type discriminator beyond messageType, so deserialising to the base
		// Message must choose DeviceRequestMessage from it.
		var message = JsonSerializer.Deserialize<Message>("""{"messageType":"deviceRequest","requestId":"r1","deviceType":"payment_terminal","deviceId":"t1","amount":"12.50"}""");

		var request = Assert.IsType<DeviceRequestMessage>(message);
		Assert.Equal(("r1", DeviceType.PaymentTerminal, "t1"), (request.RequestId, request.DeviceType, request.DeviceId));
		// Assert.Single proves that only amount, the one field without a property, is copied into
		// Payload; the mapped fields such as requestId are not.
		Assert.Equal("12.50", Assert.Single(request.Payload).Value.GetString());
	}

	[Fact]
	public void EnumsUseTheirJsonStrings()
	{
		// Enum values map to fixed JSON strings, camel case for the status and snake case for the
		// device type; "Available" is refused, not matched case-insensitively.
		Assert.Equal("\"inProgress\"", JsonSerializer.Serialize(DeviceRequestStatus.InProgress));
		Assert.Equal(DeviceType.ReceiptPrinter, JsonSerializer.Deserialize<DeviceType>("\"receipt_printer\""));
		Assert.Throws<JsonException>(() => JsonSerializer.Deserialize<DeviceStatus>("\"Available\""));
	}

	[Fact]
	public void CodeVersionPartsAreStringsOrNumbers()
	{
		// Each version part may be a JSON number or string, and a string part stays a string
		// ("10"). ToString joins the three parts with dots, giving "2.10.3". A boolean part is a
		// JsonException.
		var version = JsonSerializer.Deserialize<CodeVersion>("""{"major":2,"minor":"10","patch":3}""")!;
		Assert.Equal((2, "10", 3), (version.Major.NumericPart, version.Minor.StringPart, version.Patch.NumericPart));
		Assert.Equal("2.10.3", version.ToString());
		Assert.Throws<JsonException>(() => JsonSerializer.Deserialize<CodeVersion>("""{"major":true,"minor":1,"patch":0}"""));
	}
}

public class DeviceRequestTests
{
	/// <summary>
	/// Static, so every test shares one manager and plugin, since xUnit creates a new class
	/// instance for each test.
	/// </summary>
	private static readonly TestDeviceManager Manager = new();
	private static readonly TestPlugin Plugin = TestPlugin.Create();

	private static DeviceRequestMessage Message(DeviceType type, string payload)
	{
		var message = new DeviceRequestMessage("r1", type, "dev");
		message.Payload = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(payload)!;
		return message;
	}

	/// <summary>
	/// The message always says Printer; deviceType only changes the device's own type, which is how
	/// the mismatch test pairs a printer request with a receipt printer.
	/// </summary>
	private static PrinterDeviceRequest Printer(string payload, DeviceType deviceType = DeviceType.Printer) =>
		new(Manager, new TestDevice(Plugin, deviceType), "r1", Message(DeviceType.Printer, payload));

	[Fact]
	public async Task PrinterRequestReadsDocumentAndSettings()
	{
		var base64 = Printer("""{"base64":"JVBERg==","numCopies":3,"pageSettings":{"color":true}}""");
		Assert.Equal("%PDF", new StreamReader(await base64.DocumentSource.GetStream(default)).ReadToEnd());
		Assert.Equal(3, base64.NumCopies);
		Assert.True(base64.PageSettings!["color"].GetBoolean());

		// A URL source is accepted without being fetched here. pageSettings set to JSON null
		// counts as no settings, and numCopies defaults to 1 when absent.
		var url = Printer("""{"url":"http://127.0.0.1:5080/doc.pdf","pageSettings":null}""");
		Assert.NotNull(url.DocumentSource);
		Assert.Null(url.PageSettings);
		Assert.Equal(1, url.NumCopies);
	}

	/// <summary>
	/// Refused payloads: no document source, pageSettings as an array instead of an object, and
	/// numCopies as a string instead of a number.
	/// </summary>
	[Theory]
	[InlineData("""{"numCopies":1}""")]
	[InlineData("""{"base64":"JVBERg==","pageSettings":[]}""")]
	[InlineData("""{"base64":"JVBERg==","numCopies":"2"}""")]
	public void PrinterRequestRefusesBadPayload(string payload)
	{
		Assert.Throws<ArgumentException>(() => Printer(payload));
	}

	[Fact]
	public void RequestsRefuseDevicesOfAnotherType()
	{
		Assert.Throws<ArgumentException>(() => Printer("""{"base64":"JVBERg=="}""", DeviceType.ReceiptPrinter));
		Assert.Throws<ArgumentException>(() => new ReceiptPrinterDeviceRequest(Manager, new TestDevice(Plugin, DeviceType.Printer), "r1",
			Message(DeviceType.ReceiptPrinter, """{"base64":"JVBERg=="}""")));
	}

	[Fact]
	public void PaymentRequestReadsAmountAndNeedsCallback()
	{
		var terminal = new TestDevice(Plugin, DeviceType.PaymentTerminal);
		// Amount is read from a string or a number into a decimal (12.50 gives 12.5m); without
		// callbackUrl the request is refused.
		Assert.Equal(12.5m, new PaymentTerminalDeviceRequest(Manager, terminal, "r1", Message(DeviceType.PaymentTerminal, """{"amount":"12.50","callbackUrl":"/cb"}""")).Amount);
		Assert.Equal(7m, new PaymentTerminalDeviceRequest(Manager, terminal, "r1", Message(DeviceType.PaymentTerminal, """{"amount":7,"callbackUrl":"/cb"}""")).Amount);
		Assert.Throws<ArgumentException>(() => new PaymentTerminalDeviceRequest(Manager, terminal, "r1", Message(DeviceType.PaymentTerminal, """{"amount":7}""")));
	}
}

public class PluginOptionTests
{
	[Fact]
	public void OptionsBindByParameterName()
	{
		// Options bind to constructor parameters by name, whatever the order of the JSON
		// properties.
		var plugin = TestPlugin.Create("""{"port": 8080, "host": "printer.local"}""");
		Assert.Equal(new TestPluginOptions("printer.local", 8080), plugin.PluginOptions);
		Assert.Equal("test", plugin.InstanceName);
	}

	[Fact]
	public void MissingOptionsAreReportedTogether()
	{
		// verbose is ignored rather than refused, and both missing options are named in one
		// message ending "host, port", not reported one at a time.
		var error = Assert.Throws<ArgumentException>(() => TestPlugin.Create("""{"verbose": true}"""));
		Assert.EndsWith("host, port", error.Message);
	}

	[Fact]
	public void WrongJsonKindIsRefused()
	{
		// A number given as a JSON string is not converted.
		Assert.Throws<ArgumentException>(() => TestPlugin.Create("""{"host": "h", "port": "80"}"""));
	}
}

[Collection("config.json")]
public class ConnectorStateTests
{
	[Fact]
	public void StoredConfigurationRoundTripsAndIsRemovedWithoutToken()
	{
		// The backup restores the real configuration file when the test ends, even if an assertion
		// fails.
		using var backup = new ConfigFileBackup();
		var state = TestPlugin.NewState();
		state.ApiToken = new ApiToken { TokenType = "Bearer", AccessToken = "a", RefreshToken = "r", Scope = "all", ExpiresAt = new DateTime(2030, 1, 1) };
		state.ConfigEntry = new ConfigEntry(4, "Kassa", DateTime.UnixEpoch, "u", DateTime.UnixEpoch, "u");
		state.BaseUri = new Uri("http://127.0.0.1:5081/");
		state.SaveStoredConfiguration();

		var loaded = ConnectorState.LoadFromDisk(NullLogger.Instance);
		Assert.Equal(("a", "r", new DateTime(2030, 1, 1)), (loaded.ApiToken!.AccessToken, loaded.ApiToken.RefreshToken, loaded.ApiToken.ExpiresAt));
		Assert.Equal((4, "Kassa"), (loaded.ConfigEntry!.Id, loaded.ConfigEntry.Name));
		Assert.Equal(new Uri("http://127.0.0.1:5081/"), loaded.BaseUri);

		// Saving without a token deletes the configuration file instead of writing one without a
		// token.
		loaded.ApiToken = null;
		loaded.SaveStoredConfiguration();
		Assert.False(File.Exists(ConfigFileBackup.ConfigFile));
	}
}
