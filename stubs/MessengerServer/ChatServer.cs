// Stand-in for the DalleFen messenger server, which can't be had here. It speaks the client's
// protocol (one JSON object a line over TCP, camelCase, "type" naming each object) on 127.0.0.1
// and keeps accounts, friends, requests and messages in memory, for as long as it runs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace MessengerServer
{
  public class ChatServer
  {
    private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions(JsonSerializerDefaults.Web);
    private readonly object _gate = new object();
    private readonly TcpListener _listener;
    private readonly Version _minVersion;
    private readonly Version _latestVersion;
    private readonly Dictionary<string, Account> _accounts = new Dictionary<string, Account>();
    private readonly List<Session> _sessions = new List<Session>();
    private readonly List<FriendRequest> _requests = new List<FriendRequest>();
    private readonly List<Message> _messages = new List<Message>();

    public ChatServer(int port, Version minVersion, Version latestVersion)
    {
      _listener = new TcpListener(IPAddress.Loopback, port);
      _minVersion = minVersion;
      _latestVersion = latestVersion;
    }

    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    public void Start()
    {
      _listener.Start();
      Task.Run(AcceptAsync);
    }

    private async Task AcceptAsync()
    {
      while (true)
      {
        var tcp = await _listener.AcceptTcpClientAsync();
        _ = Task.Run(() => ServeAsync(tcp));
      }
    }

    private async Task ServeAsync(TcpClient tcp)
    {
      var session = new Session(new StreamWriter(tcp.GetStream()) { AutoFlush = true });
      lock (_gate)
      {
        _sessions.Add(session);
      }
      try
      {
        var reader = new StreamReader(tcp.GetStream());
        string? line;
        while ((line = await reader.ReadLineAsync()) != null)
        {
          var request = JsonNode.Parse(line)!;
          lock (_gate)
          {
            Handle(session, request);
          }
        }
      }
      catch (Exception ex)
      {
        Console.WriteLine($"Соединение закрыто: {ex.Message}");
      }
      lock (_gate)
      {
        _sessions.Remove(session);
        SignOut(session);
      }
      tcp.Dispose();
    }

    private void Handle(Session session, JsonNode request)
    {
      var me = session.Account;
      string Text(string name) => (string?)request[name] ?? string.Empty;
      switch (Text("type"))
      {
        case "version":
          CheckVersion(session, Text("version"));
          break;
        case "register":
        case "login":
          SignIn(session, Text("type") == "register", Text("username"), Text("password"));
          break;
        case "logout":
          SignOut(session);
          break;
        case "message" when me != null:
          Post(me, Text("text"), (string?)request["to"], (string?)request["chat"]);
          break;
        case "history" when me != null:
          var chat = Text("chat");
          var history = _messages.Where(m => m.To == null ? m.Chat == chat : (m.Name == me.Name && m.To == chat) || (m.Name == chat && m.To == me.Name));
          Send(session, new { type = "history", chat, messages = history.Select(m => View(m, me)) });
          break;
        case "friendRequest" when me != null:
          RequestFriend(session, me, Text("to"));
          break;
        case "acceptFriendRequest" when me != null:
        case "declineFriendRequest" when me != null:
          Answer(me, Text("id"), Text("type") == "acceptFriendRequest");
          break;
        case "removeFriend" when me != null:
          RemoveFriend(session, me, Text("name"));
          break;
      }
    }

    private void CheckVersion(Session session, string text)
    {
      var version = Version.TryParse(text, out var parsed) ? parsed : new Version(0, 0);
      if (version < _minVersion)
      {
        session.OutOfDate = true;
        Send(session, new { type = "versionError", message = $"Версия {version} больше не поддерживается. Установите версию {_minVersion} или новее." });
      }
      else if (version < _latestVersion)
      {
        Send(session, new { type = "versionWarning", message = $"Доступна новая версия {_latestVersion}." });
      }
    }

    private void SignIn(Session session, bool register, string name, string password)
    {
      _accounts.TryGetValue(name, out var account);
      string? error = null;
      if (session.OutOfDate)
      {
        error = "Требуется обновление клиента";
      }
      else if (register && account != null)
      {
        error = $"Имя «{name}» уже занято";
      }
      else if (register)
      {
        _accounts[name] = account = new Account(name, password);
      }
      else if (account == null || account.Password != password)
      {
        error = "Неверное имя пользователя или пароль";
      }
      if (error != null)
      {
        Send(session, new { type = "authResult", ok = false, error });
        return;
      }
      SignOut(session);
      session.Account = account;
      Send(session, new { type = "authResult", ok = true, username = account!.Name, senderId = account.Id });
      Push(account);
      PushFriendsOf(account);
    }

    private void SignOut(Session session)
    {
      var account = session.Account;
      session.Account = null;
      if (account != null)
      {
        PushFriendsOf(account);
      }
    }

    private void Post(Account me, string text, string? to, string? chat)
    {
      var message = new Message(Guid.NewGuid().ToString("N"), me.Id, me.Name, to == null ? chat : null, text, to, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
      _messages.Add(message);
      foreach (var session in _sessions.Where(s => s.Account != null && (to == null || s.Account == me || s.Account.Name == to)))
      {
        Send(session, new { type = "message", message = View(message, session.Account!) });
      }
    }

    // A private message is filed under the other one's name, as the viewer sees it.
    private static Message View(Message message, Account viewer)
    {
      return message.To == null ? message : message with { Chat = message.Name == viewer.Name ? message.To : message.Name };
    }

    private void RequestFriend(Session session, Account me, string to)
    {
      _accounts.TryGetValue(to, out var other);
      var error = other == null ? "Пользователь не найден"
        : other == me ? "Нельзя добавить в друзья самого себя"
        : me.Friends.Contains(to) ? "Пользователь уже у вас в друзьях"
        : _requests.Any(r => (r.From == me.Name && r.To == to) || (r.From == to && r.To == me.Name)) ? "Заявка уже ждёт ответа"
        : null;
      Send(session, new { type = "friendRequestResult", ok = error == null, error });
      if (error == null)
      {
        _requests.Add(new FriendRequest(Guid.NewGuid().ToString("N"), me.Name, to));
        Push(me);
        Push(other!);
      }
    }

    private void Answer(Account me, string id, bool accept)
    {
      var request = _requests.FirstOrDefault(r => r.Id == id && r.To == me.Name);
      if (request == null)
      {
        return;
      }
      _requests.Remove(request);
      var other = _accounts[request.From];
      if (accept)
      {
        me.Friends.Add(other.Name);
        other.Friends.Add(me.Name);
      }
      Push(me);
      Push(other);
    }

    private void RemoveFriend(Session session, Account me, string name)
    {
      var ok = me.Friends.Remove(name);
      Send(session, new { type = "friendRemoveResult", ok, error = ok ? null : $"{name} нет в списке друзей" });
      if (ok)
      {
        var other = _accounts[name];
        other.Friends.Remove(me.Name);
        Push(me);
        Push(other);
      }
    }

    private void PushFriendsOf(Account account)
    {
      foreach (var friend in account.Friends)
      {
        Push(_accounts[friend]);
      }
    }

    // Sends the account's friends (with presence) and its incoming and outgoing requests to each of its connections.
    private void Push(Account account)
    {
      foreach (var session in _sessions.Where(s => s.Account == account))
      {
        Send(session, new { type = "friends", friends = account.Friends.Select(f => new { name = f, online = _sessions.Any(s => s.Account?.Name == f) }) });
        Send(session, new { type = "friendRequests", requests = _requests.Where(r => r.To == account.Name) });
        Send(session, new { type = "outgoingFriendRequests", requests = _requests.Where(r => r.From == account.Name) });
      }
    }

    private static void Send(Session session, object message)
    {
      try
      {
        session.Writer.WriteLine(JsonSerializer.Serialize(message, JsonOptions));
      }
      catch (IOException)
      {
        // The connection is going; its reader ends the session.
      }
    }

    private class Account
    {
      public Account(string name, string password)
      {
        Name = name;
        Password = password;
      }

      public string Id { get; } = Guid.NewGuid().ToString("N");
      public string Name { get; }
      public string Password { get; }
      public HashSet<string> Friends { get; } = new HashSet<string>();
    }

    private class Session
    {
      public Session(StreamWriter writer)
      {
        Writer = writer;
      }

      public StreamWriter Writer { get; }
      public Account? Account { get; set; }
      public bool OutOfDate { get; set; }
    }

    private record FriendRequest(string Id, string From, string To);

    private record Message(string Id, string SenderId, string Name, string? Chat, string Text, string? To, long Ts);
  }
}
