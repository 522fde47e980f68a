/*
 * Keeps a WebSocket open to one joiner's endpoint under one account, reads each whole message,
 * parses it as JSON and raises a typed event for chat creation, chat closing, lead info or a text
 * message. Connect starts ConnectImpl on a background task, and ConnectImpl loops: connect,
 * receive until the connection ends, dispose, then build a fresh socket while AutoReconnect stays
 * true. Each message goes to HandleEvent, which picks a handler by the message's "type" field.
 * Each handler raises its event on the receiving task's thread, and messages of any other type are
 * ignored.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Json = System.Json;

namespace RendaNor.Services
{
	public class JoinerClient
	{
		/// <summary>
		/// Replaced with a new socket after each connection ends; after construction only
		/// ConnectImpl assigns it.
		/// </summary>
		private ClientWebSocket _client;
		private readonly string _baseUrl;
		private readonly int _joinerId;
		private readonly int _accountId;
		/// <summary>
		/// Read only after a connection ends, so setting it false lets the current connection run
		/// on; after that ConnectImpl stops with the socket disposed.
		/// </summary>
		public bool AutoReconnect { get; set; } = true;
		/// <summary>
		/// One 4096-byte buffer reused by every receive; longer messages arrive in pieces that
		/// ConnectImpl joins in a MemoryStream.
		/// </summary>
		readonly ArraySegment<byte> _rxBuffer = new ArraySegment<byte>(new byte[4096]);

		public JoinerClient(string baseUrl, int accountId, int joinerId)
		{
			_baseUrl = baseUrl;
			_joinerId = joinerId;
			_accountId = accountId;
			_client = new ClientWebSocket();
		}

		public int JoinerId => _joinerId;

		public void Connect(CancellationToken cancelToken)
		{
			// Runs in the background without being awaited. A failed connection or message does not
			// end it: see ConnectImpl.
			Task.Run(async () => await ConnectImpl(cancelToken), cancelToken);
		}

		private async Task ConnectImpl(CancellationToken cancelToken)
		{
			// Each pass opens one connection. When the server closes it, or it fails, the loop
			// reconnects with a new socket, because a ClientWebSocket cannot be reused after closing.
			while (true)
			{
				// Cancellation raises OperationCanceledException, which nothing here catches, so
				// it ends the whole loop, unlike a WebSocketException.
				cancelToken.ThrowIfCancellationRequested();

				try
				{
					// For account 7 and joiner 3 the path added to the base is
					// /accounts/7/joiners/3/ws.
					await _client.ConnectAsync(new Uri($@"{_baseUrl}/accounts/{_accountId}/joiners/{_joinerId}/ws"), cancelToken);

					while (_client.State == WebSocketState.Open)
					{
						using (var ms = new System.IO.MemoryStream())
						{
							WebSocketReceiveResult res;
							// A 10000-byte message, for example, arrives as 4096, 4096 and 1808
							// bytes before EndOfMessage is true.
							do
							{
								res = await _client.ReceiveAsync(_rxBuffer, cancelToken);
								cancelToken.ThrowIfCancellationRequested();
								ms.Write(_rxBuffer.Array, _rxBuffer.Offset, res.Count);
							} while (!res.EndOfMessage);

							// A Close frame ends receiving on this connection, which leads on to
							// disposal and reconnection.
							if (res.MessageType == WebSocketMessageType.Close)
								break;

							string text = Encoding.UTF8.GetString(ms.ToArray());
							try
							{
								var message = Json.JsonValue.Parse(text);
								// The cast throws if the top-level JSON is not an object. A message
								// that cannot be read or handled is dropped, and receiving goes on.
								HandleEvent((Json.JsonObject) message);
							}
							catch (Exception)
							{
							}
						}
					}
				}
				catch (WebSocketException)
				{
					// A failed connect or a broken connection ends the pass like a close; the
					// pause keeps a service that is down from being asked without rest.
					await Task.Delay(TimeSpan.FromSeconds(5), cancelToken);
				}

				_client.Dispose();
				if (!AutoReconnect)
					break;

				_client = new ClientWebSocket();
			}
		}

		void HandleEvent(Json.JsonObject chatEvent)
		{
			// A missing field or a field of the wrong type makes a cast throw, and ConnectImpl
			// then drops the message.
			switch ((string) chatEvent["type"])
			{
				case "created":
					HandleChatCreated((int) chatEvent["chatId"]);
					break;
				case "close":
					HandleChatClosed((int) chatEvent["chatId"]);
					break;
				case "leadInfo":
					// Every value in info is cast to string, so one non-string value drops the
					// whole event.
					HandleLeadInfo((int) chatEvent["chatId"], (chatEvent["info"] as Json.JsonObject ?? throw new FormatException("Lead info event must contain an info parameter of type object")).ToDictionary(z => z.Key, z => (string) z.Value));
					break;
				case "textMessage":
					// "name" is optional and passed as null when absent; the timestamp is Unix
					// milliseconds, which FromMillis turns into a local DateTime.
					HandleTextMessage((int) chatEvent["chatId"], (int) chatEvent["messageId"], (long) chatEvent["timestamp"], (int) chatEvent["senderType"], chatEvent.ContainsKey("name") ? (string) chatEvent["name"] : null, (string) chatEvent["text"]);
					break;
			}
		}

		#region Event Handlers
		public event TextMessageEventHandler TextMessageReceived;

		private void HandleTextMessage(int chatId, int messageId, long timestamp, int senderType, string name, string text)
		{
			// The integer is cast without a range check: 0, 1 and 2 map to Visitor, Joiner and
			// System, and any other number passes on as an unnamed enum value.
			TextMessageReceived?.Invoke(this, chatId, messageId, timestamp.FromMillis(), (SenderType) senderType, name, text);
		}

		public enum SenderType
		{
			Visitor,
			Joiner,
			System
		}

		public delegate void TextMessageEventHandler(JoinerClient sender, int chatId, int messageId, DateTime timestamp, SenderType senderType, string joinerName, string message);
		#endregion

		#region Lead Info
		public event ChatUpdatedEventHandler ChatUpdated;

		/// <summary>
		/// Keys other than these five are ignored, and any of the five that is absent leaves its
		/// argument null.
		/// </summary>
		private void HandleLeadInfo(int chatId, IEnumerable<KeyValuePair<string, string>> info)
		{
			string name = null;
			string email = null;
			string phone = null;
			string department = null;
			string notes = null;
			foreach (var kvp in info)
			{
				switch (kvp.Key)
				{
					case "phone":
						phone = kvp.Value;
						break;
					case "email":
						email = kvp.Value;
						break;
					case "name":
						name = kvp.Value;
						break;
					case "department":
						department = kvp.Value;
						break;
					case "notes":
						notes = kvp.Value;
						break;
				}
			}
			ChatUpdated?.Invoke(this, chatId, name, email, phone, department, notes);
		}

		public delegate void ChatUpdatedEventHandler(JoinerClient sender, int chatId, string name, string email, string phone, string department, string notes);
		#endregion

		#region Chat Closed
		public event ChatEventHandler ChatClosed;

		private void HandleChatClosed(int chatId)
		{
			ChatClosed?.Invoke(this, chatId);
		}
		#endregion

		#region Chat Created
		public event ChatEventHandler ChatCreated;

		private void HandleChatCreated(int chatId)
		{
			ChatCreated?.Invoke(this, chatId);
		}

		public delegate void ChatEventHandler(JoinerClient sender, int chatId);
		#endregion
	}
}
