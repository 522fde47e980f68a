// Stand-in for the live-chat service that the app talks to, which cannot be had here. It serves
// http://localhost:5001 (the app's "Dev" system): the joiners lookup by e-mail, the macOS client's
// version record and one WebSocket per joiner, from data.json or the file named as its argument.
// Typed commands on standard input play the visitors and the other joiners.
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

var data = JsonNode.Parse(File.ReadAllText(args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "data.json")))!;
var accounts = data["accounts"]!.AsArray();
JsonArray Users(int accountId) => accounts.First(a => (int)a!["id"]! == accountId)!["users"]!.AsArray();

var joiners = new ConcurrentDictionary<WebSocket, int>();
var chats = new Dictionary<int, int>();
int lastChat = 0, lastMessage = 0;
var json = new JsonSerializerOptions { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };

var builder = WebApplication.CreateBuilder();
builder.Logging.ClearProviders();
var app = builder.Build();
app.UseWebSockets();

app.MapGet("/v2/chat/joiners", (string email) => new
{
	accounts = accounts.Select(a => new
	{
		id = (int)a!["id"]!,
		accountName = (string?)a["accountName"],
		users = a["users"]!.AsArray().Where(u => string.Equals((string?)u!["email"], email, StringComparison.OrdinalIgnoreCase))
			.Select(u => new { id = (int)u!["id"]!, name = (string?)u["name"], isDirectChatUser = (bool)u["isDirectChatUser"]! }).ToList()
	}).Where(a => a.users.Count > 0)
});

app.MapGet("/v2/thickClient/mac.json", () => Results.Text(data["mac"]!.ToJsonString(), "application/json"));

// Accepted only for a user of that account; kept open for the account's events.
app.Map("/v2/chat/accounts/{accountId:int}/joiners/{joinerId:int}/ws", async (HttpContext context, int accountId, int joinerId) =>
{
	if (!context.WebSockets.IsWebSocketRequest || !accounts.Any(a => (int)a!["id"]! == accountId && Users(accountId).Any(u => (int)u!["id"]! == joinerId)))
	{
		context.Response.StatusCode = 404;
		return;
	}
	var socket = await context.WebSockets.AcceptWebSocketAsync();
	joiners[socket] = accountId;
	Console.WriteLine($"joiner {joinerId} of account {accountId} connected");
	try
	{
		var buffer = new byte[1024];
		while ((await socket.ReceiveAsync(buffer, default)).MessageType != WebSocketMessageType.Close) { }
	}
	catch (Exception) { }
	finally
	{
		joiners.TryRemove(socket, out _);
		Console.WriteLine($"joiner {joinerId} of account {accountId} disconnected");
	}
});

app.Urls.Add("http://localhost:5001");
await app.StartAsync();
Console.WriteLine("listening on http://localhost:5001");

object Text(int chatId, int senderType, string? name, string text) =>
	new { type = "textMessage", chatId, messageId = ++lastMessage, timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), senderType, name, text };

void Send(int chatId, object message)
{
	var accountId = chats[chatId];
	var text = JsonSerializer.Serialize(message, json);
	Console.WriteLine($"to account {accountId}: {text}");
	foreach (var socket in joiners.Where(j => j.Value == accountId && j.Key.State == WebSocketState.Open).Select(j => j.Key))
		socket.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, default).Wait();
}

string? line;
while ((line = Console.ReadLine()) != null)
{
	var words = line.Split(' ', 4);
	try
	{
		var chatId = words.Length > 1 ? int.Parse(words[1]) : 0;
		switch (words[0])
		{
			case "chat":
				chats[++lastChat] = chatId;
				Send(lastChat, new { type = "created", chatId = lastChat });
				break;
			case "visitor":
				Send(chatId, Text(chatId, 0, null, line.Split(' ', 3)[2]));
				break;
			case "joiner":
				Send(chatId, Text(chatId, 1, (string?)Users(chats[chatId]).First(u => (int)u!["id"]! == int.Parse(words[2]))!["name"], words[3]));
				break;
			case "lead":
				Send(chatId, new { type = "leadInfo", chatId, info = Regex.Matches(line, @"(\w+)=(.*?)(?=\s+\w+=|$)").ToDictionary(m => m.Groups[1].Value, m => m.Groups[2].Value) });
				break;
			case "close":
				Send(chatId, new { type = "close", chatId });
				chats.Remove(chatId);
				break;
			case "drop":
				foreach (var socket in joiners.Keys)
					await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "dropped", default);
				break;
			default:
				Console.WriteLine("commands: chat <accountId>, visitor <chatId> <text>, joiner <chatId> <userId> <text>, lead <chatId> key=value ..., close <chatId>, drop");
				break;
		}
	}
	catch (Exception e)
	{
		Console.WriteLine($"error: {e.Message}");
	}
}
// At the end of input it goes on serving until stopped.
await app.WaitForShutdownAsync();
