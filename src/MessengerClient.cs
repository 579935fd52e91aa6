using System;
using System.IO;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace DalleFen
{
  public class MessengerClient : IDisposable
  {
    private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions(JsonSerializerDefaults.Web);
    private static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(3);
    private readonly string _host;
    private readonly int _port;
    private readonly CancellationTokenSource _cancellation = new CancellationTokenSource();
    private readonly SemaphoreSlim _writeLock = new SemaphoreSlim(1, 1);
    private StreamWriter? _writer;

    public MessengerClient(string host, int port)
    {
      // DALLEFEN_SERVER=host:port points the client at another server.
      var setting = Environment.GetEnvironmentVariable("DALLEFEN_SERVER");
      if (!string.IsNullOrWhiteSpace(setting))
      {
        var parts = setting.Split(':');
        host = parts[0];
        port = int.Parse(parts[1]);
      }
      _host = host;
      _port = port;
    }

    public event Action<string>? StatusChanged;
    public event Action<ChatMessage>? MessageReceived;
    public event Action<string, ChatMessage[]>? HistoryReceived;
    public event Action<bool, string?, string?, string?>? AuthResultReceived;
    public event Action<string>? VersionErrorReceived;
    public event Action<string>? VersionWarningReceived;
    public event Action<FriendStatusInfo[]>? FriendsListReceived;
    public event Action<FriendRequestInfo[]>? FriendRequestsReceived;
    public event Action<OutgoingFriendRequestInfo[]>? OutgoingFriendRequestsReceived;
    public event Action<bool, string?>? FriendRequestResultReceived;
    public event Action<bool, string?>? FriendRemoveResultReceived;

    public void Start()
    {
      Task.Run(RunAsync);
    }

    public void Dispose()
    {
      _cancellation.Cancel();
    }

    public Task RegisterAsync(string username, string password) => SendAsync(new { type = "register", username, password });

    public Task LoginAsync(string username, string password) => SendAsync(new { type = "login", username, password });

    public Task LogoutAsync() => SendAsync(new { type = "logout" });

    public Task SendMessageAsync(string senderId, string text, string? to, string? chat) => SendAsync(new { type = "message", senderId, text, to, chat });

    public Task RequestHistoryAsync(string chat) => SendAsync(new { type = "history", chat });

    public Task SendFriendRequestAsync(string to) => SendAsync(new { type = "friendRequest", to });

    public Task AcceptFriendRequestAsync(string id) => SendAsync(new { type = "acceptFriendRequest", id });

    public Task DeclineFriendRequestAsync(string id) => SendAsync(new { type = "declineFriendRequest", id });

    public Task SendRemoveFriendAsync(string name) => SendAsync(new { type = "removeFriend", name });

    private async Task RunAsync()
    {
      var token = _cancellation.Token;
      while (!token.IsCancellationRequested)
      {
        StatusChanged?.Invoke("Подключение...");
        try
        {
          using var tcp = new TcpClient();
          await tcp.ConnectAsync(_host, _port, token);
          var reader = new StreamReader(tcp.GetStream());
          _writer = new StreamWriter(tcp.GetStream()) { AutoFlush = true };
          StatusChanged?.Invoke("Подключено");
          await SendAsync(new { type = "version", version = typeof(MessengerClient).Assembly.GetName().Version!.ToString(3) });
          string? line;
          while ((line = await reader.ReadLineAsync(token)) != null)
          {
            Receive(JsonNode.Parse(line)!);
          }
        }
        catch (Exception ex)
        {
          if (token.IsCancellationRequested)
          {
            return;
          }
          Console.WriteLine($"Нет связи с сервером {_host}:{_port}: {ex.Message}");
        }
        _writer = null;
        StatusChanged?.Invoke("Отключено");
        token.WaitHandle.WaitOne(RetryDelay);
      }
    }

    private void Receive(JsonNode message)
    {
      switch ((string?)message["type"])
      {
        case "message":
          MessageReceived?.Invoke(Read<ChatMessage>(message["message"]));
          break;
        case "history":
          HistoryReceived?.Invoke((string?)message["chat"] ?? string.Empty, Read<ChatMessage[]>(message["messages"]));
          break;
        case "authResult":
          AuthResultReceived?.Invoke((bool)message["ok"]!, (string?)message["error"], (string?)message["username"], (string?)message["senderId"]);
          break;
        case "versionError":
          VersionErrorReceived?.Invoke((string?)message["message"] ?? string.Empty);
          break;
        case "versionWarning":
          VersionWarningReceived?.Invoke((string?)message["message"] ?? string.Empty);
          break;
        case "friends":
          FriendsListReceived?.Invoke(Read<FriendStatusInfo[]>(message["friends"]));
          break;
        case "friendRequests":
          FriendRequestsReceived?.Invoke(Read<FriendRequestInfo[]>(message["requests"]));
          break;
        case "outgoingFriendRequests":
          OutgoingFriendRequestsReceived?.Invoke(Read<OutgoingFriendRequestInfo[]>(message["requests"]));
          break;
        case "friendRequestResult":
          FriendRequestResultReceived?.Invoke((bool)message["ok"]!, (string?)message["error"]);
          break;
        case "friendRemoveResult":
          FriendRemoveResultReceived?.Invoke((bool)message["ok"]!, (string?)message["error"]);
          break;
      }
    }

    private static T Read<T>(JsonNode? node) => node.Deserialize<T>(JsonOptions)!;

    private async Task SendAsync(object message)
    {
      var writer = _writer;
      if (writer == null)
      {
        Console.WriteLine("Нет соединения с сервером: запрос не отправлен");
        return;
      }
      await _writeLock.WaitAsync();
      try
      {
        await writer.WriteLineAsync(JsonSerializer.Serialize(message, JsonOptions));
      }
      catch (Exception ex)
      {
        Console.WriteLine($"Не удалось отправить запрос: {ex.Message}");
      }
      finally
      {
        _writeLock.Release();
      }
    }
  }
}
