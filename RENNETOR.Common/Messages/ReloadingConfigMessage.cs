using System.Text.Json.Serialization;

namespace RENNETOR.Common.Messages;

/// <summary>
/// Sent by a connector instance to the server after having received a <see cref="ReloadConfigMessage"/> and attempted
/// applying the configuration options. Note that this does not indicate whether the configuration was successfully applied,
/// only that it was (re)attempted.
/// </summary>
public class ReloadingConfigMessage : Message
{
	/// <summary>
	/// Sent once the reload was tried, whether or not it worked; it reports no result.
	/// </summary>
	public ReloadingConfigMessage()
	{
	}

	public override string ToString()
	{
		return "Reloading config message";
	}
}
