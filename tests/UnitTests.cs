/*
 * Tests app classes inside the test process: how Settings batches its Changed events, how
 * ChatViewModel builds its status and notification texts, and how JoinerClient turns socket
 * messages into events and reconnects. Notification texts are read from the Foundation stub's
 * shared notification center, whose DidDeliverNotification fires on each delivery.
 * JoinerClientTests plays the server by hand on a TcpListener, writing the HTTP upgrade reply and
 * raw WebSocket frames itself, so the client gets exactly the bytes each step chooses.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using AppKit;
using Foundation;
using RendaNor.Services;
using RendaNor.ViewModels;
using RendaNor.Views;
using Xunit;

namespace RendaNor.Tests
{
	public class SettingsTests
	{
		[Fact]
		public void ABatchRaisesChangedOnceAtItsOuterEndAndOnlyWhenAValueChanged()
		{
			// HOME is pointed at a new temporary home holding an empty defaults file before
			// Settings.Instance is read.
			Environment.SetEnvironmentVariable("HOME", Running.NewHome());
			var settings = Settings.Instance;
			var changes = 0;
			settings.Changed += (s, e) => changes++;
			settings.Name = "Ann";
			// Outside a batch a change raises Changed at once.
			Assert.Equal(1, changes);

			settings.StartUpdate();
			// Setting the value it already holds inside a batch raises nothing when the batch
			// ends.
			settings.Name = "Ann";
			settings.EndUpdate();
			Assert.Equal(1, changes);

			settings.StartUpdate();
			settings.StartUpdate();
			settings.Name = "Bob";
			settings.AccountId = 7;
			// The inner EndUpdate raises nothing, though two values changed; only the outer one
			// raises, and only once.
			settings.EndUpdate();
			Assert.Equal(1, changes);
			settings.EndUpdate();
			Assert.Equal(2, changes);
		}
	}

	public class ChatViewModelTests
	{
		readonly List<string> _delivered = new List<string>();

		/// <summary>
		/// xUnit makes a new instance for each test, so each test adds its own handler and list on
		/// the shared center; handlers from earlier instances write only to their own lists.
		/// </summary>
		public ChatViewModelTests() =>
			NSUserNotificationCenter.DefaultUserNotificationCenter.DidDeliverNotification += (s, n) => _delivered.Add($"{n.Title}: {n.InformativeText}");

		static ChatViewModel NewChat() => new ChatViewModel(new ChatDataSource(new ViewController(IntPtr.Zero), new NSCollectionView())) { Id = 1 };

		[Fact]
		public void VisitorMessagesCountAndNotifyUntilAnotherJoinerOwnsTheChat()
		{
			var chat = NewChat();
			// The first toast announces the new chat; each visitor message after it adds an
			// unanswered toast with the running count.
			chat.SendToast();
			chat.TextMessageReceived(1, DateTime.Now, JoinerClient.SenderType.Visitor, null, "hello");
			chat.TextMessageReceived(2, DateTime.Now, JoinerClient.SenderType.Visitor, null, "anyone?");
			Assert.Equal("2 new messages", chat.Status);
			// A joiner's message makes the chat owned, and the owner is shown by first word and
			// last word's initial: Ann Marie Lee gives Ann L.
			chat.TextMessageReceived(3, DateTime.Now, JoinerClient.SenderType.Joiner, "Ann Marie Lee", "hi");
			Assert.Equal("Owner: Ann L.", chat.Status);
			chat.TextMessageReceived(4, DateTime.Now, JoinerClient.SenderType.Visitor, null, "thanks");
			// Once owned, a visitor message and a toast deliver nothing more, so the list keeps
			// three entries.
			chat.SendToast();
			Assert.Equal("Owner: Ann L.", chat.Status);
			Assert.Equal(new[] { "New Chat: A new chat was started", "Unanswered Chat: 1 new message", "Unanswered Chat: 2 new messages" }, _delivered);
		}

		[Fact]
		public void TheVisitorIsNamedByNameThenEmailThenPhoneAndAOneWordOwnerStaysWhole()
		{
			var chat = NewChat();
			chat.Phone = "555 0100";
			// The visitor is named by the best field set so far: phone alone, then e-mail over
			// phone, then name over both.
			Assert.Equal("555 0100", chat.DisplayName);
			chat.Email = "pat@example.com";
			Assert.Equal("pat@example.com", chat.DisplayName);
			chat.Name = "Pat";
			chat.SendToast();
			Assert.Equal(new[] { "New Chat: A new chat was started with Pat" }, _delivered);
			chat.TextMessageReceived(1, DateTime.Now, JoinerClient.SenderType.Joiner, "Cher", "hi");
			// A one-word owner name has no last word to shorten, so it stays whole.
			Assert.Equal("Owner: Cher", chat.Status);
		}
	}

	public class JoinerClientTests
	{
		[Fact]
		public void EachKnownMessageBecomesItsEventAndAClosedOrBrokenSocketIsOpenedAgain()
		{
			// Port 0 lets the system choose a free port, read back from LocalEndpoint for the
			// client's URL.
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			var events = new BlockingCollection<string>();
			var client = new JoinerClient($"ws://localhost:{((IPEndPoint)listener.LocalEndpoint).Port}/v2/chat", 20, 201);
			client.ChatCreated += (s, chatId) => events.Add($"created {chatId}");
			client.ChatClosed += (s, chatId) => events.Add($"close {chatId}");
			client.ChatUpdated += (s, chatId, name, email, phone, department, notes) => events.Add($"lead {chatId}: {name}, {email}, {phone}, {department}, {notes}");
			client.TextMessageReceived += (s, chatId, messageId, timestamp, sender, name, text) => events.Add($"text {chatId} {messageId} {timestamp.ToUniversalTime():s} {sender} {name ?? "(no name)"} {text.Length}");
			using (var cancel = new CancellationTokenSource())
			{
				client.Connect(cancel.Token);
				var (request, socket) = Accept(listener);
				// The client appends the account and joiner path to the base URL it was given.
				Assert.Equal("GET /v2/chat/accounts/20/joiners/201/ws HTTP/1.1", request);
				// An unknown type, then a created message without chatId, raise no event: the
				// first event expected is created 1.
				Send(socket, 1, "{\"type\":\"typing\",\"chatId\":1}");
				Send(socket, 1, "{\"type\":\"created\"}");
				Send(socket, 1, "{\"type\":\"created\",\"chatId\":1}");
				Send(socket, 1, "{\"type\":\"leadInfo\",\"chatId\":1,\"info\":{\"name\":\"Pat\",\"email\":\"pat@example.com\",\"phone\":\"555\",\"department\":\"Sales\",\"notes\":\"VIP\"}}");
				// The timestamp is milliseconds since 1970, so 86400000 is one day later,
				// 1970-01-02; senderType 0 is Visitor, and the 5000-character text needs Send's
				// longer length header.
				Send(socket, 1, "{\"type\":\"textMessage\",\"chatId\":1,\"messageId\":7,\"timestamp\":86400000,\"senderType\":0,\"text\":\"" + new string('x', 5000) + "\"}");
				Send(socket, 1, "{\"type\":\"close\",\"chatId\":1}");
				// A close frame ends this socket; the client must open a new one, taken by the
				// next Accept.
				Send(socket, 8, "");
				foreach (var expected in new[] { "created 1", "lead 1: Pat, pat@example.com, 555, Sales, VIP", "text 1 7 1970-01-02T00:00:00 Visitor (no name) 5000", "close 1" })
				{
					Assert.True(events.TryTake(out var actual, 20000));
					Assert.Equal(expected, actual);
				}
				// Dropping the second connection without a close frame checks that a broken socket
				// is opened again too, by a third handshake.
				Accept(listener).Socket.Dispose();
				Assert.StartsWith("GET ", Accept(listener).Request);
				// Cancelling stops the client before the listener is stopped.
				cancel.Cancel();
			}
			listener.Stop();
		}

		/// <summary>
		/// Takes the next connection's WebSocket handshake.
		/// </summary>
		static (string Request, Stream Socket) Accept(TcpListener listener)
		{
			var accepting = listener.AcceptTcpClientAsync();
			Assert.True(accepting.Wait(20000));
			var stream = accepting.Result.GetStream();
			var reader = new StreamReader(stream);
			var lines = new List<string>();
			// The handshake request's headers end at the first empty line.
			for (var line = reader.ReadLine(); line != ""; line = reader.ReadLine())
				lines.Add(line);
			// Sec-WebSocket-Key: is 18 characters long, so the rest of the line is the key.
			var key = lines.First(l => l.StartsWith("Sec-WebSocket-Key:")).Substring(18).Trim();
			// The accept value is the SHA-1 of the key joined to the fixed GUID of RFC 6455, in
			// Base64; the client refuses the upgrade without it.
			var accept = Convert.ToBase64String(SHA1.Create().ComputeHash(Encoding.ASCII.GetBytes(key + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
			var response = Encoding.ASCII.GetBytes($"HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: {accept}\r\n\r\n");
			stream.Write(response, 0, response.Length);
			return (lines[0], stream);
		}

		/// <summary>
		/// One unmasked frame: opcode 1 is text, 8 is close.
		/// </summary>
		static void Send(Stream socket, byte opcode, string text)
		{
			var payload = Encoding.UTF8.GetBytes(text);
			// 0x80 sets the final-frame bit; a length under 126 fits the second byte, else 126 is
			// followed by a 16-bit big-endian length, so 5000 bytes give 126, 19, 136 since 19 ×
			// 256 + 136 = 5000.
			var header = payload.Length < 126 ? new byte[] { (byte)(0x80 | opcode), (byte)payload.Length } : new byte[] { (byte)(0x80 | opcode), 126, (byte)(payload.Length >> 8), (byte)payload.Length };
			socket.Write(header, 0, header.Length);
			socket.Write(payload, 0, payload.Length);
		}
	}
}
