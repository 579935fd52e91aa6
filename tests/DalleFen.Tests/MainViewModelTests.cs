using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Threading;
using MessengerServer;
using Xunit;

namespace DalleFen.Tests
{
  // Drives MainViewModel as MainWindow does, against the stub server on a loopback port.
  public class MainViewModelTests
  {
    private const string GlobalChat = "Общий чат";
    private readonly Dispatcher _ui = Dispatcher.CurrentDispatcher;

    static MainViewModelTests()
    {
      // The saved profile goes to a temporary folder, not the user's own.
      Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory("dallefen").FullName);
    }

    [Fact]
    public async Task J1_StartConnectsToTheSetServerAndRetriesUntilItAnswers()
    {
      var listener = new TcpListener(IPAddress.Loopback, 0);
      listener.Start();
      var port = ((IPEndPoint)listener.LocalEndpoint).Port;
      listener.Stop();
      Environment.SetEnvironmentVariable("DALLEFEN_SERVER", $"127.0.0.1:{port}");
      using var vm = new MainViewModel(_ui);
      await vm.InitializeAsync();
      await WaitFor(() => vm.ConnectionStatus == "Отключено");

      new ChatServer(port, new Version(1, 0, 0), new Version(1, 0, 0)).Start();
      await WaitFor(() => vm.ConnectionStatus == "Подключено");
      Assert.True(vm.IsAuthOverlayVisible);
    }

    [Fact]
    public async Task J2_RegisterMakesTheAccountAndSignsIn()
    {
      StartServer();
      using var vm = await Connect();
      Ui(() => vm.ToggleAuthModeCommand.Execute(null));
      Assert.Equal("Зарегистрироваться", vm.AuthActionLabel);
      Assert.Equal("Уже есть аккаунт", vm.AuthSwitchLabel);

      Submit(vm, "anna", "secret");
      await WaitFor(() => vm.IsAuthenticated);
      Assert.Equal("anna", vm.DisplayName);
      Assert.False(vm.IsAuthOverlayVisible);

      using var other = await Connect();
      Ui(() => other.ToggleAuthModeCommand.Execute(null));
      Submit(other, "anna", "other");
      await WaitFor(() => other.AuthStatusMessage == "Имя «anna» уже занято");
      Assert.False(other.IsAuthenticated);
    }

    [Fact]
    public async Task J3_SignInWithTheRightPasswordOnly()
    {
      StartServer();
      (await SignUp("anna")).Dispose();
      using var vm = await Connect();

      Submit(vm, "anna", "wrong");
      await WaitFor(() => vm.AuthStatusMessage == "Неверное имя пользователя или пароль");
      Submit(vm, "nobody", "secret");
      await WaitFor(() => vm.AuthStatusMessage == "Неверное имя пользователя или пароль");
      Assert.False(vm.IsAuthenticated);

      Submit(vm, "anna", "secret");
      await WaitFor(() => vm.IsAuthenticated);
      Assert.Equal("anna", vm.DisplayName);
      Assert.False(vm.IsAuthOverlayVisible);
      Assert.Equal(string.Empty, vm.AuthPassword);
    }

    [Fact]
    public async Task J4_RememberMeKeepsThePasswordUntilUnticked()
    {
      StartServer();
      using (var first = await Connect())
      {
        Ui(() =>
        {
          first.RememberMe = true;
          first.ToggleAuthModeCommand.Execute(null);
        });
        Submit(first, "anna", "secret");
        await WaitFor(() => first.IsAuthenticated);
      }
      var profile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DalleFen", "profile.json");
      Assert.DoesNotContain("secret", File.ReadAllText(profile));

      using var second = await Connect();
      Assert.Equal("anna", second.AuthUserName);
      Assert.Equal("secret", second.AuthPassword);
      Assert.True(second.RememberMe);
      Ui(() => second.RememberMe = false);

      using var third = await Connect();
      Assert.Equal("anna", third.AuthUserName);
      Assert.Equal(string.Empty, third.AuthPassword);
      Assert.False(third.RememberMe);
    }

    [Fact]
    public async Task J5_VersionBelowTheMinimumIsRefusedBelowTheLatestWarned()
    {
      StartServer(minVersion: "2.0.0", latestVersion: "2.0.0");
      using var old = new MainViewModel(_ui);
      await old.InitializeAsync();
      await WaitFor(() => old.IsVersionErrorVisible);
      Assert.Contains("2.0.0", old.VersionErrorMessage);
      Assert.Equal("Требуется обновление", old.ConnectionStatus);
      Assert.False(old.IsAuthOverlayVisible);

      StartServer(latestVersion: "1.1.0");
      using var vm = await Connect();
      await WaitFor(() => vm.IsVersionWarningVisible);
      Assert.Contains("1.1.0", vm.VersionWarningMessage);
      Assert.True(vm.IsAuthOverlayVisible);
    }

    [Fact]
    public async Task CommandsCannotRunWithoutTheirInput()
    {
      StartServer();
      using var vm = await Connect();
      var raised = 0;
      vm.SubmitAuthCommand.CanExecuteChanged += (_, _) => raised++;
      Ui(() => vm.AuthUserName = "anna");
      Assert.False(vm.SubmitAuthCommand.CanExecute(null));
      Ui(() => vm.AuthPassword = "secret");
      Assert.True(vm.SubmitAuthCommand.CanExecute(null));
      Assert.Equal(2, raised);
      Assert.False(vm.SendCommand.CanExecute(null));

      Ui(() => vm.ToggleAuthModeCommand.Execute(null));
      Ui(() => vm.SubmitAuthCommand.Execute(null));
      await WaitFor(() => vm.IsAuthenticated);
      Ui(() => vm.DraftMessage = "   ");
      Assert.False(vm.SendCommand.CanExecute(null));
      Ui(() => vm.DraftMessage = "привет");
      Assert.True(vm.SendCommand.CanExecute(null));
      Ui(() => vm.FriendNameInput = " ");
      Assert.False(vm.SendFriendRequestCommand.CanExecute(null));
    }

    [Fact]
    public async Task J6_GlobalMessageReachesEveryoneAndItsHistory()
    {
      StartServer();
      using var anna = await SignUp("anna");
      using var boris = await SignUp("boris");

      Send(anna, "всем привет");
      await WaitFor(() => anna.Messages.Count == 1 && boris.Messages.Count == 1);
      Assert.True(anna.Messages[0].IsMine);
      Assert.False(boris.Messages[0].IsMine);
      Assert.Equal("anna", boris.Messages[0].Name);
      Assert.Equal("всем привет", boris.Messages[0].Text);
      Assert.Equal(string.Empty, anna.DraftMessage);

      using var vera = await SignUp("vera");
      await WaitFor(() => vera.Messages.Count == 1);
      Assert.Equal("всем привет", vera.Messages[0].Text);
      Assert.False(vera.Messages[0].IsMine);
    }

    [Fact]
    public async Task J7_PrivateMessageGoesToTheFriendOnlyAndIntoThePairsHistory()
    {
      StartServer();
      using var anna = await SignUp("anna");
      using var boris = await SignUp("boris");
      using var vera = await SignUp("vera");
      await MakeFriends(anna, boris);

      Ui(() => anna.SelectedChat = "boris");
      Send(anna, "только тебе");
      await WaitFor(() => anna.Messages.Count == 1 && anna.Messages[0].IsMine);
      Send(anna, "а это всем", chat: GlobalChat);
      await WaitFor(() => boris.Messages.Count == 1 && vera.Messages.Count == 1);
      Assert.Equal("а это всем", boris.Messages[0].Text);

      Ui(() => boris.SelectedChat = "anna");
      await WaitFor(() => boris.Messages.Count == 1 && boris.Messages[0].Text == "только тебе");
      Assert.False(boris.Messages[0].IsMine);
      Ui(() => vera.SelectedChat = "anna");
      await WaitFor(() => vera.Messages.Count == 0);

      using var borisAgain = await Connect();
      Submit(borisAgain, "boris", "secret");
      await WaitFor(() => borisAgain.Friends.Count == 1);
      // A message into a chat not yet opened; the global one after it shows it has arrived.
      Send(anna, "и ещё", chat: "boris");
      Send(anna, "снова всем", chat: GlobalChat);
      await WaitFor(() => borisAgain.Messages.Count == 2);
      Ui(() => borisAgain.OpenFriendProfileCommand.Execute(borisAgain.Friends[0]));
      Ui(() => borisAgain.OpenChatWithFriendCommand.Execute(null));
      Assert.Equal("anna", borisAgain.CurrentChatTitle);
      await WaitFor(() => borisAgain.Messages.Count == 2 && borisAgain.Messages[0].Text == "только тебе");
    }

    [Fact]
    public async Task J8_RequestIsSeenOnBothSidesAcceptedOrDeclined()
    {
      StartServer();
      using var anna = await SignUp("anna");
      using var boris = await SignUp("boris");

      RequestFriend(anna, "boris");
      await WaitFor(() => anna.FriendActionMessage == "Заявка отправлена" && boris.IncomingRequests.Count == 1);
      Assert.Equal("boris", Assert.Single(anna.OutgoingRequests));
      Assert.Equal("anna", boris.IncomingRequests[0].From);
      Assert.Equal(string.Empty, anna.FriendNameInput);

      Ui(() => boris.IncomingRequests[0].AcceptCommand.Execute(null));
      await WaitFor(() => anna.Friends.Count == 1 && boris.Friends.Count == 1 && anna.OutgoingRequests.Count == 0 && boris.IncomingRequests.Count == 0);
      Assert.Equal("boris", anna.Friends[0].Name);
      Assert.Equal(new[] { GlobalChat, "boris" }, anna.Chats);
      Assert.Equal(new[] { GlobalChat, "anna" }, boris.Chats);

      using var vera = await SignUp("vera");
      RequestFriend(vera, "anna");
      await WaitFor(() => anna.IncomingRequests.Count == 1 && vera.OutgoingRequests.Count == 1);
      Ui(() => anna.IncomingRequests[0].DeclineCommand.Execute(null));
      await WaitFor(() => anna.IncomingRequests.Count == 0 && vera.OutgoingRequests.Count == 0);
      Assert.Single(anna.Friends);
      Assert.Empty(vera.Friends);
    }

    [Fact]
    public async Task J8_RequestErrorsComeFromTheServer()
    {
      StartServer();
      using var anna = await SignUp("anna");
      using var boris = await SignUp("boris");
      using var vera = await SignUp("vera");
      await MakeFriends(anna, boris);
      RequestFriend(vera, "anna");
      await WaitFor(() => anna.IncomingRequests.Count == 1);

      foreach (var (name, error) in new[]
      {
        ("nobody", "Пользователь не найден"),
        ("anna", "Нельзя добавить в друзья самого себя"),
        ("boris", "Пользователь уже у вас в друзьях"),
        ("vera", "Заявка уже ждёт ответа"),
      })
      {
        RequestFriend(anna, name);
        await WaitFor(() => anna.FriendActionMessage == error);
        Assert.Equal(name, anna.FriendNameInput);
      }
    }

    [Fact]
    public async Task J9_FriendsSeeSignInLogoutAndDroppedConnection()
    {
      StartServer();
      using var anna = await SignUp("anna");
      var boris = await SignUp("boris");
      await MakeFriends(anna, boris);
      Assert.Equal("В сети", anna.Friends[0].StatusText);

      Ui(() => boris.LogoutCommand.Execute(null));
      await WaitFor(() => anna.Friends[0].StatusText == "Не в сети");

      Ui(() => boris.ToggleAuthModeCommand.Execute(null));
      Submit(boris, "boris", "secret");
      await WaitFor(() => anna.Friends[0].StatusText == "В сети");
      boris.Dispose();
      await WaitFor(() => anna.Friends[0].StatusText == "Не в сети");
    }

    [Fact]
    public async Task J10_RemovingAFriendEndsItOnBothSides()
    {
      StartServer();
      using var anna = await SignUp("anna");
      using var boris = await SignUp("boris");
      await MakeFriends(anna, boris);
      Ui(() => boris.SelectedChat = "anna");

      Ui(() => anna.OpenFriendProfileCommand.Execute(anna.Friends[0]));
      Assert.True(anna.IsFriendProfileVisible);
      Assert.Equal("boris", anna.SelectedFriend!.Name);
      Ui(() => anna.CloseFriendProfileCommand.Execute(null));
      Assert.False(anna.IsFriendProfileVisible);

      Ui(() => anna.OpenFriendProfileCommand.Execute(anna.Friends[0]));
      Ui(() => anna.RemoveFriendCommand.Execute(null));
      await WaitFor(() => anna.Friends.Count == 0 && boris.Friends.Count == 0);
      Assert.False(anna.IsFriendProfileVisible);
      Assert.Equal(new[] { GlobalChat }, anna.Chats);
      Assert.Equal(new[] { GlobalChat }, boris.Chats);
      Assert.Equal(GlobalChat, boris.SelectedChat);
    }

    [Fact]
    public async Task J11_LogoutClearsEverythingAndTheConnectionSignsInAgain()
    {
      StartServer();
      using var anna = await SignUp("anna");
      using var boris = await SignUp("boris");
      await MakeFriends(anna, boris);
      Send(anna, "привет");
      await WaitFor(() => anna.Messages.Count == 1);

      Ui(() => anna.LogoutCommand.Execute(null));
      Assert.True(anna.IsAuthOverlayVisible);
      Assert.Equal("Гость", anna.DisplayName);
      Assert.Empty(anna.Messages);
      Assert.Empty(anna.Friends);
      Assert.Equal(new[] { GlobalChat }, anna.Chats);
      await WaitFor(() => boris.Friends[0].StatusText == "Не в сети");

      Assert.Equal("Зарегистрироваться", anna.AuthActionLabel);
      Submit(anna, "vera", "secret");
      await WaitFor(() => anna.IsAuthenticated && anna.Messages.Count == 1);
      Assert.Equal("vera", anna.DisplayName);
      Assert.False(anna.Messages[0].IsMine);
      Assert.Equal("Не в сети", boris.Friends[0].StatusText);
    }

    private void StartServer(string minVersion = "1.0.0", string latestVersion = "1.0.0")
    {
      var server = new ChatServer(0, Version.Parse(minVersion), Version.Parse(latestVersion));
      server.Start();
      Environment.SetEnvironmentVariable("DALLEFEN_SERVER", $"127.0.0.1:{server.Port}");
    }

    private async Task<MainViewModel> Connect()
    {
      var vm = new MainViewModel(_ui);
      await vm.InitializeAsync();
      await WaitFor(() => vm.ConnectionStatus == "Подключено");
      return vm;
    }

    private async Task<MainViewModel> SignUp(string name)
    {
      var vm = await Connect();
      Ui(() => vm.ToggleAuthModeCommand.Execute(null));
      Submit(vm, name, "secret");
      await WaitFor(() => vm.IsAuthenticated);
      return vm;
    }

    private async Task MakeFriends(MainViewModel from, MainViewModel to)
    {
      RequestFriend(from, to.DisplayName);
      await WaitFor(() => to.IncomingRequests.Count == 1);
      Ui(() => to.IncomingRequests[0].AcceptCommand.Execute(null));
      await WaitFor(() => from.Friends.Count == 1 && to.Friends.Count == 1);
    }

    private void Submit(MainViewModel vm, string name, string password)
    {
      Ui(() =>
      {
        vm.AuthUserName = name;
        vm.AuthPassword = password;
        vm.SubmitAuthCommand.Execute(null);
      });
    }

    private void Send(MainViewModel vm, string text, string? chat = null)
    {
      Ui(() =>
      {
        if (chat != null)
        {
          vm.SelectedChat = chat;
        }
        vm.DraftMessage = text;
        vm.SendCommand.Execute(null);
      });
    }

    private void RequestFriend(MainViewModel vm, string name)
    {
      Ui(() =>
      {
        vm.FriendNameInput = name;
        vm.SendFriendRequestCommand.Execute(null);
      });
    }

    private void Ui(Action action) => _ui.Invoke(action);

    private async Task WaitFor(Func<bool> condition, [CallerArgumentExpression(nameof(condition))] string? what = null)
    {
      for (var i = 0; i < 200; i++)
      {
        var done = false;
        Ui(() => done = condition());
        if (done)
        {
          return;
        }
        await Task.Delay(25);
      }
      Assert.Fail($"Не дождались: {what}");
    }
  }
}
