/*
 * Runs the connector as a hosted background service: it loads stored state, checks the API token
 * and fetches configuration with retries, then runs three loops side by side until the host stops
 * it. A WebSocket client and a local message server both deliver incoming messages to one
 * dispatcher. Every reply or status update goes back out through both channels at once. A
 * configuration reload fetches new settings and cancels the device manager's linked token so that
 * loop can build a new manager. The host token is kept in a field while the loops run, so event
 * handlers outside the loops can reach it.
 */
using System.Net.Http.Json;
using RENNETOR.Common;
using RENNETOR.Common.Configuration;
using RENNETOR.Common.Devices;
using RENNETOR.Common.Messages;
using RENNETOR.Common.Plugins;
using RENNETOR.Common.RetailApi;
using RENNETOR.Service.WebSocket;

namespace RENNETOR.Service;

public class Service : BackgroundService
{
	/// <summary>
	/// Loads state from disk before anything runs. The plugin manager is built over that same state
	/// object. The device manager and its token source stay null until RunDeviceManager creates
	/// them.
	/// </summary>
	public Service(ILogger<Service> logger)
	{
		_logger = logger;
		_state = ConnectorState.LoadFromDisk(logger);
		_pluginManager = new PluginManager(_state);

		_deviceManager = null;
		_deviceManagerCancellationTokenSource = null;
		_nextWebSocketRetryDelay = MIN_WEB_SOCKET_RETRY_DELAY;
	}

	protected override async Task ExecuteAsync(CancellationToken cancellationToken)
	{
		_logger.LogInformation("Elreza Hardware Connector Service v{Version} starting", BuildInfo.Version);

		// Without a stored token nothing can authenticate, so the service returns at once and none
		// of the loops start.
		if (_state.ApiToken == null)
		{
			_logger.LogError("No token configured -- stopping...");
			return;
		}

		// Kept for ReloadConfig and the payment callback, which run from message events and have
		// no token of their own. It is cleared after all loops finish, so a late reload sees the
		// service as stopped.
		_serviceCancellationToken = cancellationToken;

		_logger.LogInformation("Attempting to initialize token");
		// The loops start only after this returns; it keeps retrying until the token check and
		// both fetches succeed.
		await InitializeToken(cancellationToken);

		_logger.LogInformation("Initialization complete — waiting for messages");

		// The loops share the host token; each returns only on cancellation or, for the device
		// manager and the local message server, after errors.
		Task[] tasks = [RunWebSocketClient(cancellationToken), RunDeviceManager(cancellationToken), RunLocalMessageServer(cancellationToken)];
		await Task.WhenAll(tasks);

		_serviceCancellationToken = null;
	}

	private async Task InitializeToken(CancellationToken cancellationToken)
	{
		// Each token refreshed by the API client is written into the state and persisted, so a
		// restart loads the newest token; the handler is attached once, before the first check.
		_state.ApiClient.TokenRefreshed += (_, token) =>
		{
			_state.ApiToken = token;
			_state.SaveStoredConfiguration();
		};

		bool success = false;
		// Upper bound of the random retry wait; it doubles after each failure and is capped at
		// MAX_INIT_RETRY_DELAY.
		int maxNextRetryDelay = MIN_INIT_RETRY_DELAY;

		while (!success)
		{
			try
			{
				await _state.ApiClient.CheckToken();
				await _state.FetchTokenInfo(cancellationToken);
				await _state.FetchConfiguration(cancellationToken);

				_logger.LogInformation("Successfully initialized token");
				success = true;
			}
			catch (OperationCanceledException)
			{
				break;
			}
			catch (Exception ex)
			{
				_logger.LogError(ex, "An error occured while attempting to initialize token");
				// Full-range random wait below the current bound. The bounds run 2000, 4000, 8000
				// … 512000 ms; the failure that used 512000 doubles it to 1024000, which is capped
				// to 600000, so every later wait falls anywhere from 0 to 599999 ms.
				int nextRetryDelay = Random.Shared.Next(maxNextRetryDelay);

				_logger.LogInformation("Retrying initialization in {NextRetryIn} ms", nextRetryDelay);

				maxNextRetryDelay *= 2;
				if (maxNextRetryDelay > MAX_INIT_RETRY_DELAY)
					maxNextRetryDelay = MAX_INIT_RETRY_DELAY;

				await Task.Delay(nextRetryDelay, cancellationToken);

				if (cancellationToken.IsCancellationRequested)
					return;
			}
		}
	}

	private async Task RunLocalMessageServer(CancellationToken stoppingToken)
	{
		// Counts every start of the server over the service's life, not only consecutive failures,
		// so it is started at most MAX_LOCAL_MESSAGE_SERVER_ATTEMPTS times.
		int attempts = 0;

		while (!stoppingToken.IsCancellationRequested)
		{
			// The server from the previous pass is disposed before a new one is built; SendMessage
			// sees null in between and skips this channel.
			if (_localMessageServer != null)
			{
				_localMessageServer.Dispose();
				_localMessageServer = null;
			}

			if (attempts >= MAX_LOCAL_MESSAGE_SERVER_ATTEMPTS)
			{
				_logger.LogError("Local message server failed {Attempts} times; giving up", MAX_LOCAL_MESSAGE_SERVER_ATTEMPTS);
				break;
			}

			attempts++;

			try
			{
				_localMessageServer = new LocalMessageServer(_logger);
				_localMessageServer.MessageReceived += HandleMessageReceived;
				await _localMessageServer.ListenAsync(stoppingToken);
			}
			catch (Exception ex)
			{
				// Cancellation ends the loop quietly; any other error waits a fixed
				// LOCAL_MESSAGE_SERVER_DELAY before the next attempt.
				if (ex is OperationCanceledException)
				{
					_logger.LogDebug("The local message server has stopped");
					return;
				}

				_logger.LogError(ex, "Local message server stopped unexpectedly: {Message}", ex.Message);

				_logger.LogDebug("Retrying local message server in {Delay} ms", LOCAL_MESSAGE_SERVER_DELAY);
				await Task.Delay(LOCAL_MESSAGE_SERVER_DELAY, stoppingToken);
			}
		}
	}

	private async Task RunWebSocketClient(CancellationToken cancellationToken)
	{
		// Starts from the minimum each time the client loop runs; the bound lives in a field and
		// grows only on failures.
		_nextWebSocketRetryDelay = MIN_WEB_SOCKET_RETRY_DELAY;

		while (!cancellationToken.IsCancellationRequested)
		{
			if (_webSocketClient != null)
			{
				_webSocketClient.Dispose();
				_webSocketClient = null;
			}

			try
			{
				_webSocketClient = new WebSocketMessageClient(_logger, _state);
				_webSocketClient.MessageReceived += HandleMessageReceived;

				await _webSocketClient.RunAsync(cancellationToken);
			}
			catch (Exception ex)
			{
				if (ex is OperationCanceledException)
				{
					_logger.LogDebug("The websocket client has stopped");
					return;
				}

				_logger.LogError(ex, "WebSocket client stopped unexpectedly: {Message}", ex.Message);

				// Waits between the minimum and the current bound. On the first failure Next(2000,
				// 2000) gives exactly 2000, then the bound becomes 4000, so the second wait is
				// 2000 to 3999 ms; the bound stops growing at 600000.
				int delay = Random.Shared.Next(MIN_WEB_SOCKET_RETRY_DELAY, _nextWebSocketRetryDelay);
				_logger.LogInformation("Retrying WebSocket client in {Delay} ms", delay);

				_nextWebSocketRetryDelay *= 2;
				if (_nextWebSocketRetryDelay > MAX_WEB_SOCKET_RETRY_DELAY)
					_nextWebSocketRetryDelay = MAX_WEB_SOCKET_RETRY_DELAY;

				await Task.Delay(delay, cancellationToken);

				if (cancellationToken.IsCancellationRequested)
					return;
			}
		}
	}

	private async Task RunDeviceManager(CancellationToken cancellationToken)
	{
		while (!cancellationToken.IsCancellationRequested)
		{
			using CancellationTokenSource innerCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
			// The source is linked to the host token and stored in a field so ReloadConfig can
			// cancel this manager alone; the field is cleared once the pass ends.
			_deviceManagerCancellationTokenSource = innerCts;

			try
			{
				// A new manager is built each pass from the configuration currently in the state,
				// so a pass started after a reload picks up the freshly fetched configuration.
				_deviceManager = new DeviceManager(_logger, _pluginManager);
				_deviceManager.DeviceStatusChange += HandleDeviceStatusUpdate;
				_deviceManager.DeviceRequestStatusChange += HandleDeviceRequestStatusUpdate;

				await _deviceManager.Initialize(_state.ConnectorConfiguration);
				await _deviceManager.RunAsync(innerCts.Token);
			}
			catch (Exception ex)
			{
				// Any exception, including one raised on cancellation, ends this loop for good,
				// while the other two loops keep running.
				_logger.LogError(ex, "An error occured during operation of the device manager - shutting down");
				_deviceManagerCancellationTokenSource = null;
				break;
			}

			_deviceManagerCancellationTokenSource = null;
		}
	}

	void HandleMessageReceived(object? sender, Message message)
	{
		// Both message channels raise this event; the sender must be an IMessageClient, otherwise
		// the handler throws instead of replying.
		if (sender is not IMessageClient client)
		{
			throw new Exception("Could not interpret message event sender as IMessageClient");
		}

		// Each known message type goes to its own handler, and unknown types are only logged.
		// Replies are broadcast to both channels through SendMessage, not only to the sender.
		switch (message)
		{
			case PluginQueryMessage:
				HandlePluginQuery(client);
				break;

			case ReloadConfigMessage:
				HandleReloadConfig(client);
				break;

			case DeviceQueryMessage:
				HandleDeviceQuery(client);
				break;

			case DeviceRequestMessage deviceRequestMessage:
				HandleDeviceRequest(deviceRequestMessage, client);
				break;

			case ConnectorInfoQueryMessage:
				HandleConnectorInfoQuery(client);
				break;

			default:
				HandleUnknownMessage(message, client);
				break;
		}
	}

	void HandleReloadConfig(IMessageClient client)
	{
		_logger.LogInformation("Received config reload command from client {Client}", client.ClientDescription);
		SendMessage(new ReloadingConfigMessage());

		// Not awaited: the message handler returns at once, and any failure of the reload is logged.
		ReloadConfig().ContinueWith(task => _logger.LogError(task.Exception, "Failed to reload config: {Message}", task.Exception?.InnerException?.Message), TaskContinuationOptions.OnlyOnFaulted);
	}

	/// <summary>
	/// Returns without fetching when the service is not running or is stopping. The fetch runs
	/// first, so the device manager is cancelled only once new configuration is in the state; if
	/// the fetch throws, the running manager is left alone.
	/// </summary>
	async Task ReloadConfig()
	{
		_logger.LogDebug("Reloading config");

		// the service has been stopping ...
		if (_serviceCancellationToken == null || _serviceCancellationToken.Value.IsCancellationRequested)
			return;

		_logger.LogDebug("Service not terminated, fetching new config");
		await _state.FetchConfiguration(_serviceCancellationToken.Value);

		_logger.LogDebug("New config fetched, terminating device manager");
		// Null when no manager pass is running, for example after the device manager loop ended on
		// an error, so nothing is restarted.
		if (_deviceManagerCancellationTokenSource != null)
		{
			_logger.LogDebug("Cancelling device manager token");
			await _deviceManagerCancellationTokenSource.CancelAsync();
		}
		else
			_logger.LogInformation("_deviceManagerCancellationTokenSource is null");
	}

	void HandlePluginQuery(IMessageClient client)
	{
		_logger.LogInformation("Received plugin query from client {Client}", client.ClientDescription);

		PluginListMessage message = new PluginListMessage(_pluginManager.GetAvailablePlugins());
		SendMessage(message);
	}

	void HandleConnectorInfoQuery(IMessageClient client)
	{
		_logger.LogInformation("Received connector info query from client {Client}", client.ClientDescription);

		SendMessage(new ConnectorInfoMessage());
	}

	void HandleDeviceQuery(IMessageClient client)
	{
		_logger.LogInformation("Received device query from client {Client}", client.ClientDescription);

		// Without a manager, the reply lists no devices and marks the list as still initializing.
		DeviceListMessage message = new DeviceListMessage(_deviceManager?.Devices ?? [], _deviceManager?.Initializing ?? true);
		SendMessage(message);
	}

	void HandleDeviceRequest(DeviceRequestMessage message, IMessageClient client)
	{
		_logger.LogInformation("Received device request from client {Client}", client.ClientDescription);

		// Immediately mark the request as being in progress
		SendMessage(new DeviceRequestStatusMessage(message.DeviceType, message.DeviceId, message.RequestId, DeviceRequestStatus.InProgress));

		try
		{
			if (_deviceManager == null)
				throw new Exception("The device manager is not currently running.");

			// A missing manager or a failed submit turns the InProgress status already sent into
			// Failed, carrying the exception message.
			_deviceManager.SubmitDeviceRequest(message);
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, "Failed to submit device request '{RequestId}': {Message}", message.RequestId, ex.Message);

			var failedMessage = new DeviceRequestStatusMessage(message.DeviceType, message.DeviceId, message.RequestId, DeviceRequestStatus.Failed)
			{
				StatusMessage = ex.Message
			};

			SendMessage(failedMessage);
		}
	}

	void HandleUnknownMessage(Message message, IMessageClient client)
	{
		_logger.LogDebug("Ignoring message of type {MessageType} from client {Client}", message.GetType().ToString(), client.ClientDescription);
	}

	void HandleDeviceStatusUpdate(object? sender, IDevice device)
	{
		var message = new DeviceStatusMessage(device.DeviceType, device.DeviceId, device.Status);
		SendMessage(message);
	}

	void HandleDeviceRequestStatusUpdate(object? sender, DeviceRequest deviceRequest)
	{
		// Only a payment request in a final state triggers the callback. The POST is waited on
		// synchronously inside the event handler, and a failure is logged without stopping the
		// status message below.
		if (deviceRequest is PaymentTerminalDeviceRequest paymentRequest && paymentRequest.Status.IsFinal())
		{
			try
			{
				var message = new HttpRequestMessage(HttpMethod.Post, paymentRequest.CallbackUrl);

				message.Content = JsonContent.Create(PaymentApiStatusMessage.FromDeviceRequest(paymentRequest));

				_logger.LogDebug("Reporting payment request status to Smart Trade via {CallbackUrl}", paymentRequest.CallbackUrl);
				_state.ApiClient.MakeRequestAsync(message, _serviceCancellationToken!.Value).GetAwaiter().GetResult();
			}
			catch (Exception ex)
			{
				_logger.LogError(ex, "Failed to report payment request status back to Smart Trade");
			}
		}

		// Every request status change, payment or not, is forwarded to both channels.
		var statusMessage = new DeviceRequestStatusMessage(deviceRequest.Device.DeviceType, deviceRequest.Device.DeviceId, deviceRequest.RequestId, deviceRequest.Status)
		{
			StatusMessage = deviceRequest.StatusMessage
		};

		SendMessage(statusMessage);
	}

	/// <summary>
	/// Broadcasts to whichever channels currently exist; a channel that is between restarts is
	/// skipped.
	/// </summary>
	public void SendMessage(Message message)
	{
		_localMessageServer?.SendMessage(message);
		_webSocketClient?.SendMessage(message);
	}

	/// <summary>
	/// Delays are in milliseconds. The local server waits 10 s between attempts, while WebSocket
	/// and initialization retries range from 2 s up to 10 minutes.
	/// </summary>
	private const int MAX_LOCAL_MESSAGE_SERVER_ATTEMPTS = 10;
	private const int LOCAL_MESSAGE_SERVER_DELAY = 10000;

	private const int MIN_WEB_SOCKET_RETRY_DELAY = 2000;
	private const int MAX_WEB_SOCKET_RETRY_DELAY = 600000;

	private const int MIN_INIT_RETRY_DELAY = 2000;
	private const int MAX_INIT_RETRY_DELAY = 600000;

	private readonly ILogger<Service> _logger;
	private readonly PluginManager _pluginManager;

	private LocalMessageServer? _localMessageServer;
	private WebSocketMessageClient? _webSocketClient;
	private ConnectorState _state;
	private DeviceManager? _deviceManager;
	/// <summary>
	/// Set only while ExecuteAsync runs the loops; null means the service is not running.
	/// </summary>
	private CancellationToken? _serviceCancellationToken;
	private CancellationTokenSource? _deviceManagerCancellationTokenSource;
	private int _nextWebSocketRetryDelay;
}
