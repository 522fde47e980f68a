/*
 * Lists the named states a client connection can be in.
 */
namespace RendaNor.Services
{
	public enum ClientState
	{
		Opened,
		Connecting,
		Connected,
		Faulted,
		Paused,
		Reconnected,
		Canceled
	}
}
