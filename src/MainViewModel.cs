/*
 * Drives the chat window: it creates a MessengerClient, marshals each client event onto the UI
 * dispatcher, and turns server results into bindable state for sign-in, chats, friends and friend
 * requests. Commands start private async methods that send requests through the client. Replies
 * come back later through the event handlers, not as return values. Messages are cached per
 * normalized chat name, and the Messages collection mirrors only the selected chat. Network-backed
 * commands do nothing until InitializeAsync has created the client, since each returns early while
 * it is null.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace DalleFen
{
  public class MainViewModel : INotifyPropertyChanged, IDisposable
  {
    /// <summary>
    /// Serves as the display name of the global chat, the cache key for its history, and the chat
    /// that NormalizeChat substitutes for any blank name.
    /// </summary>
    private const string GlobalChatName = "Общий чат";
    private readonly Dispatcher _dispatcher;
    private MessengerClient? _client;
    private readonly UserProfileStore _profileStore = new UserProfileStore();
    private bool _isAuthenticated;
    private bool _isRegisterMode;
    private bool _isVersionErrorVisible;
    private bool _isVersionWarningVisible;
    private bool _rememberMe = false;
    /// <summary>
    /// True only while LoadProfile restores stored credentials, so that setting RememberMe from the
    /// store does not write the password straight back.
    /// </summary>
    private bool _suppressRememberSave;
    private FriendStatusViewModel? _selectedFriend;
    private bool _isFriendProfileVisible;

    /// <summary>
    /// Compared with ChatMessage.SenderId to mark the user's own messages. It stays a random id
    /// until the auth result supplies one and is regenerated on logout.
    /// </summary>
    private string _clientId = Guid.NewGuid().ToString("N");
    private string _userName = "Гость";
    private string _authUserName = string.Empty;
    private string _authPassword = string.Empty;
    private string _draftMessage = string.Empty;
    private string _connectionStatus = "Отключено";
    private string _authStatusMessage = string.Empty;
    private string _versionErrorMessage = string.Empty;
    private string _versionWarningMessage = string.Empty;
    private string _friendNameInput = string.Empty;
    private string _friendActionMessage = string.Empty;
    private string _selectedChat = GlobalChatName;
    /// <summary>
    /// A chat has no entry until its history arrives, and LoadChatAsync uses that absence to decide
    /// whether to ask the server.
    /// </summary>
    private readonly Dictionary<string, List<ChatMessage>> _messagesByChat = new Dictionary<string, List<ChatMessage>>();

    public MainViewModel(Dispatcher dispatcher)
    {
      _dispatcher = dispatcher;
      Messages = new ObservableCollection<ChatMessageViewModel>();
      Chats = new ObservableCollection<string> { GlobalChatName };
      Friends = new ObservableCollection<FriendStatusViewModel>();
      IncomingRequests = new ObservableCollection<FriendRequestViewModel>();
      OutgoingRequests = new ObservableCollection<string>();
      Friends.CollectionChanged += OnFriendsChanged;
      IncomingRequests.CollectionChanged += OnIncomingRequestsChanged;
      OutgoingRequests.CollectionChanged += OnOutgoingRequestsChanged;
      // Each command discards the Task its method returns, so the outcome shows up only through
      // the client's event handlers. The setters of the properties each predicate reads call
      // RaiseCanExecuteChanged on it.
      SendCommand = new RelayCommand(() => { SendMessageAsync(); }, () => IsAuthenticated && !string.IsNullOrWhiteSpace(DraftMessage));
      SubmitAuthCommand = new RelayCommand(() => { SubmitAuthAsync(); }, () => IsAuthValid);
      ToggleAuthModeCommand = new RelayCommand(ToggleAuthMode);
      SendFriendRequestCommand = new RelayCommand(() => { SendFriendRequestAsync(); }, () => CanSendFriendRequest);
      LogoutCommand = new RelayCommand(Logout, () => IsAuthenticated);
      OpenFriendProfileCommand = new RelayCommand<FriendStatusViewModel>(friend => OpenFriendProfile(friend), _ => IsAuthenticated);
      CloseFriendProfileCommand = new RelayCommand(CloseFriendProfile, () => IsFriendProfileVisible);
      RemoveFriendCommand = new RelayCommand(() => { RemoveFriendAsync(); }, () => SelectedFriend != null);
      // The friend's name is read before CloseFriendProfile clears SelectedFriend, and assigning
      // SelectedChat loads that chat.
      OpenChatWithFriendCommand = new RelayCommand(() =>
      {
        if (SelectedFriend != null)
        {
          SelectedChat = SelectedFriend.Name;
          CloseFriendProfile();
        }
      }, () => SelectedFriend != null);
    }

    public ObservableCollection<ChatMessageViewModel> Messages { get; }

    public ObservableCollection<string> Chats { get; }

    public ObservableCollection<FriendStatusViewModel> Friends { get; }

    public ObservableCollection<FriendRequestViewModel> IncomingRequests { get; }

    public ObservableCollection<string> OutgoingRequests { get; }

    public string UserName
    {
      get => _userName;
      private set
      {
        // DisplayName is derived from UserName, so its change notification is raised here too.
        if (SetField(ref _userName, value))
        {
          OnPropertyChanged(nameof(DisplayName));
        }
      }
    }

    public string DisplayName => string.IsNullOrWhiteSpace(UserName) ? "Гость" : UserName;

    public string AuthUserName
    {
      get => _authUserName;
      set
      {
        // IsAuthValid depends on both credential fields, so each of their setters re-raises it and
        // refreshes SubmitAuthCommand.
        if (SetField(ref _authUserName, value))
        {
          OnPropertyChanged(nameof(IsAuthValid));
          SubmitAuthCommand.RaiseCanExecuteChanged();
        }
      }
    }

    public string AuthPassword
    {
      get => _authPassword;
      set
      {
        if (SetField(ref _authPassword, value))
        {
          OnPropertyChanged(nameof(IsAuthValid));
          SubmitAuthCommand.RaiseCanExecuteChanged();
        }
      }
    }

    public string DraftMessage
    {
      get => _draftMessage;
      set
      {
        if (SetField(ref _draftMessage, value))
        {
          RaiseCommandStates();
        }
      }
    }

    public string ConnectionStatus
    {
      get => _connectionStatus;
      set => SetField(ref _connectionStatus, value);
    }

    public string AuthStatusMessage
    {
      get => _authStatusMessage;
      set => SetField(ref _authStatusMessage, value);
    }

    public string VersionErrorMessage
    {
      get => _versionErrorMessage;
      set => SetField(ref _versionErrorMessage, value);
    }

    public string VersionWarningMessage
    {
      get => _versionWarningMessage;
      set => SetField(ref _versionWarningMessage, value);
    }

    public bool IsVersionWarningVisible
    {
      get => _isVersionWarningVisible;
      private set => SetField(ref _isVersionWarningVisible, value);
    }

    public string FriendNameInput
    {
      get => _friendNameInput;
      set
      {
        if (SetField(ref _friendNameInput, value))
        {
          // Editing the name wipes the previous result text. That is why
          // OnFriendRequestResultReceived clears the input before it writes the new message.
          if (!string.IsNullOrWhiteSpace(FriendActionMessage))
          {
            FriendActionMessage = string.Empty;
          }
          OnPropertyChanged(nameof(CanSendFriendRequest));
          SendFriendRequestCommand.RaiseCanExecuteChanged();
        }
      }
    }

    public string FriendActionMessage
    {
      get => _friendActionMessage;
      set => SetField(ref _friendActionMessage, value);
    }

    public string SelectedChat
    {
      get => _selectedChat;
      set
      {
        // Assigning the same chat does nothing because SetField returns false. A new chat triggers
        // LoadChatAsync, whose task is discarded.
        if (SetField(ref _selectedChat, value))
        {
          OnPropertyChanged(nameof(CurrentChatTitle));
          LoadChatAsync(_selectedChat);
        }
      }
    }

    /// <summary>
    /// A blank selection falls back to the global chat title.
    /// </summary>
    public string CurrentChatTitle => string.IsNullOrWhiteSpace(SelectedChat) ? GlobalChatName : SelectedChat;

    public bool IsAuthenticated
    {
      get => _isAuthenticated;
      private set
      {
        // The auth overlay and the send commands depend on this flag, so their notifications
        // follow every change.
        if (SetField(ref _isAuthenticated, value))
        {
          OnPropertyChanged(nameof(IsAuthOverlayVisible));
          RaiseCommandStates();
          LogoutCommand.RaiseCanExecuteChanged();
        }
      }
    }

    public bool IsRegisterMode
    {
      get => _isRegisterMode;
      set
      {
        if (SetField(ref _isRegisterMode, value))
        {
          OnPropertyChanged(nameof(AuthActionLabel));
          OnPropertyChanged(nameof(AuthSwitchLabel));
        }
      }
    }

    public bool RememberMe
    {
      get => _rememberMe;
      set
      {
        // Toggling writes to the store at once: off erases the stored password, and on stores
        // AuthPassword only if it is non-blank. After a successful login AuthPassword has been
        // cleared, so switching on later stores nothing.
        if (SetField(ref _rememberMe, value) && !_suppressRememberSave)
        {
          if (!value)
          {
            _profileStore.SavePassword(null);
          }
          else if (!string.IsNullOrWhiteSpace(AuthPassword))
          {
            _profileStore.SavePassword(AuthPassword);
          }
        }
      }
    }

    /// <summary>
    /// Hidden once signed in, and also while a version error is shown.
    /// </summary>
    public bool IsAuthOverlayVisible => !IsAuthenticated && !IsVersionErrorVisible;

    public bool IsVersionErrorVisible
    {
      get => _isVersionErrorVisible;
      private set
      {
        if (SetField(ref _isVersionErrorVisible, value))
        {
          OnPropertyChanged(nameof(IsAuthOverlayVisible));
        }
      }
    }

    public bool IsAuthValid => !string.IsNullOrWhiteSpace(AuthUserName) && !string.IsNullOrWhiteSpace(AuthPassword);

    public bool CanSendFriendRequest => IsAuthenticated && !string.IsNullOrWhiteSpace(FriendNameInput);

    public string AuthActionLabel => IsRegisterMode ? "Зарегистрироваться" : "Войти";

    public string AuthSwitchLabel => IsRegisterMode ? "Уже есть аккаунт" : "Создать аккаунт";

    /// <summary>
    /// These count-based pairs are refreshed by the CollectionChanged handlers wired in the
    /// constructor.
    /// </summary>
    public bool HasFriends => Friends.Count > 0;

    public bool FriendsEmpty => !HasFriends;

    public bool HasIncomingRequests => IncomingRequests.Count > 0;

    public bool IncomingRequestsEmpty => !HasIncomingRequests;

    public bool HasOutgoingRequests => OutgoingRequests.Count > 0;

    public bool OutgoingRequestsEmpty => !HasOutgoingRequests;
    /// <summary>
    /// Set only by OpenFriendProfile and cleared by CloseFriendProfile. Those methods also refresh
    /// the commands that read it.
    /// </summary>
    public FriendStatusViewModel? SelectedFriend { get => _selectedFriend; private set => SetField(ref _selectedFriend, value); }
    public bool IsFriendProfileVisible { get => _isFriendProfileVisible; private set => SetField(ref _isFriendProfileVisible, value); }

    public RelayCommand SendCommand { get; }

    public RelayCommand SubmitAuthCommand { get; }

    public RelayCommand ToggleAuthModeCommand { get; }

    public RelayCommand SendFriendRequestCommand { get; }

    public RelayCommand LogoutCommand { get; }
    public RelayCommand<FriendStatusViewModel> OpenFriendProfileCommand { get; }
    public RelayCommand CloseFriendProfileCommand { get; }
    public RelayCommand RemoveFriendCommand { get; }
    public RelayCommand OpenChatWithFriendCommand { get; }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Restores stored credentials, resets the auth and version state, and starts the client.
    /// SelectedChat already begins at the global chat, so that assignment normally changes nothing,
    /// and LoadChatAsync would in any case return early before login.
    /// </summary>
    public async Task InitializeAsync()
    {
      LoadProfile();
      IsAuthenticated = false;
      IsVersionErrorVisible = false;
      VersionErrorMessage = string.Empty;
      SelectedChat = GlobalChatName;
      await StartClientAsync();
    }

    public void Dispose()
    {
      _client?.Dispose();
    }

    private void LoadProfile()
    {
      AuthUserName = _profileStore.LoadName();
      // Because the flag is set here, RememberMe = true only mirrors a password that is already
      // stored. For example, a stored non-blank password fills AuthPassword and ticks the box
      // without saving it again.
      _suppressRememberSave = true;
      var savedPassword = _profileStore.LoadPassword();
      if (!string.IsNullOrWhiteSpace(savedPassword))
      {
        AuthPassword = savedPassword;
        RememberMe = true;
      }
      else
      {
        RememberMe = false;
      }
      _suppressRememberSave = false;
    }

    private void ToggleAuthMode()
    {
      IsRegisterMode = !IsRegisterMode;
      AuthStatusMessage = string.Empty;
    }

    /// <summary>
    /// All handlers are attached before Start, so every event the running client raises reaches
    /// them. Each handler runs its UI work through Dispatcher.Invoke, which blocks the client's
    /// thread until the UI thread has finished it.
    /// </summary>
    private Task StartClientAsync()
    {
      _client = new MessengerClient("203.0.113.10", 3666);
      _client.MessageReceived += OnMessageReceived;
      _client.HistoryReceived += OnHistoryReceived;
      _client.AuthResultReceived += OnAuthResultReceived;
      _client.VersionErrorReceived += OnVersionErrorReceived;
      _client.VersionWarningReceived += OnVersionWarningReceived;
      _client.FriendsListReceived += OnFriendsListReceived;
      _client.FriendRequestsReceived += OnFriendRequestsReceived;
      _client.OutgoingFriendRequestsReceived += OnOutgoingFriendRequestsReceived;
      _client.FriendRequestResultReceived += OnFriendRequestResultReceived;
      _client.FriendRemoveResultReceived += OnFriendRemoveResultReceived; 
      _client.StatusChanged += status =>
      {
        _dispatcher.Invoke(() => ConnectionStatus = status);
      };
      _client.Start();
      return Task.CompletedTask;
    }

    private void OnHistoryReceived(string chat, ChatMessage[] history)
    {
      var chatName = NormalizeChat(chat);
      _dispatcher.Invoke(() =>
      {
        // Replaces the cache with a copy of the received array. History for a chat the user has
        // since left stays cached, and Messages is not touched.
        _messagesByChat[chatName] = new List<ChatMessage>(history);
        if (NormalizeChat(SelectedChat) == chatName)
        {
          ShowChatMessages(chatName);
        }
      });
    }

    private void OnMessageReceived(ChatMessage message)
    {
      var chatName = NormalizeChat(message.Chat);
      _dispatcher.Invoke(() =>
      {
        // A chat whose history isn't loaded yet gets the message with its history, when it is opened.
        if (_messagesByChat.TryGetValue(chatName, out var list))
        {
          list.Add(message);
        }

        if (NormalizeChat(SelectedChat) == chatName)
        {
          // A message for the open chat is shown even when that chat has no cached list. A blank
          // Chat on the message counts as the global chat.
          Messages.Add(new ChatMessageViewModel(message, IsMine(message)));
        }
      });
    }

    private void OnAuthResultReceived(bool ok, string? error, string? username, string? senderId)
    {
      _dispatcher.Invoke(() =>
      {
        if (!ok)
        {
          AuthStatusMessage = string.IsNullOrWhiteSpace(error) ? "Ошибка авторизации" : error;
          return;
        }

        // The displayed name prefers the server's username, then what was typed, then the guest
        // name. For example, a null username with AuthUserName " user1 " gives "user1". A server
        // senderId replaces _clientId, so IsMine recognizes own messages from then on.
        var authed = string.IsNullOrWhiteSpace(username) ? AuthUserName.Trim() : username.Trim();
        UserName = string.IsNullOrWhiteSpace(authed) ? "Гость" : authed;
        if (!string.IsNullOrWhiteSpace(senderId))
        {
          _clientId = senderId.Trim();
        }
        // The name is always saved, and the password is saved or erased according to RememberMe.
        // AuthPassword is cleared only after that save.
        _profileStore.SaveName(UserName);
        if (RememberMe)
        {
          _profileStore.SavePassword(AuthPassword);
        }
        else
        {
          _profileStore.SavePassword(null);
        }
        AuthPassword = string.Empty;
        AuthStatusMessage = string.Empty;
        VersionErrorMessage = string.Empty;
        IsVersionErrorVisible = false;
        IsAuthenticated = true;
        // UpdateChats rebuilds the chat list from the current friends. LoadChatAsync runs after
        // IsAuthenticated is set because it returns early while that flag is false.
        UpdateChats();
        LoadChatAsync(SelectedChat);
      });
    }

    private void OnVersionErrorReceived(string message)
    {
      _dispatcher.Invoke(() =>
      {
        // A version error replaces any warning, signs the user out of the UI state, and hides the
        // auth overlay through IsVersionErrorVisible.
        VersionErrorMessage = message;
        IsVersionErrorVisible = true;
        VersionWarningMessage = string.Empty;
        IsVersionWarningVisible = false;
        AuthStatusMessage = string.Empty;
        ConnectionStatus = "Требуется обновление";
        IsAuthenticated = false;
      });
    }

    private void OnVersionWarningReceived(string message)
    {
      _dispatcher.Invoke(() =>
      {
        VersionWarningMessage = message;
        IsVersionWarningVisible = true;
      });
    }

    private void OnFriendsListReceived(FriendStatusInfo[] friends)
    {
      _dispatcher.Invoke(() =>
      {
        // The list is replaced, not merged. UpdateChats then keeps the selected chat only if that
        // friend is still present.
        Friends.Clear();
        foreach (var friend in friends)
        {
          Friends.Add(new FriendStatusViewModel(friend.Name, friend.Online));
        }
        UpdateChats();
      });
    }

    private void OnFriendRequestsReceived(FriendRequestInfo[] requests)
    {
      _dispatcher.Invoke(() =>
      {
        IncomingRequests.Clear();
        foreach (var request in requests)
        {
          // Each row gets its own accept and decline commands. The foreach variable is fresh per
          // iteration, so each lambda captures the Id of its own request.
          IncomingRequests.Add(new FriendRequestViewModel(request.Id, request.From, new RelayCommand(() => { RespondFriendRequestAsync(request.Id, true); }), new RelayCommand(() => { RespondFriendRequestAsync(request.Id, false); })));
        }
      });
    }

    private void OnOutgoingFriendRequestsReceived(OutgoingFriendRequestInfo[] requests)
    {
      _dispatcher.Invoke(() =>
      {
        OutgoingRequests.Clear();
        foreach (var request in requests)
        {
          OutgoingRequests.Add(request.To);
        }
      });
    }

    private void OnFriendRequestResultReceived(bool ok, string? error)
    {
      _dispatcher.Invoke(() =>
      {
        if (ok)
        {
          // This clear runs first because the FriendNameInput setter wipes FriendActionMessage.
          // Setting the message first would lose it.
          FriendNameInput = string.Empty;
        }
        FriendActionMessage = ok ? "Заявка отправлена" : error ?? "Ошибка отправки";
      });
    }

    private void OnFriendRemoveResultReceived(bool ok, string? error)
    {
      _dispatcher.Invoke(() =>
      {
        // Only failures change the message here.
        if (!ok)
        {
          FriendActionMessage = error ?? "Ошибка удаления";
        }
      });
    }


    /// <summary>
    /// Rebuilds Chats as the global chat followed by each friend's name in Friends order. If the
    /// selection is still listed, SelectedChat is unchanged and nothing reloads. For example, with
    /// "user2" selected and friends [user1], the selection falls back to the global chat, which
    /// loads it.
    /// </summary>
    private void UpdateChats()
    {
      var current = NormalizeChat(SelectedChat);
      Chats.Clear();
      Chats.Add(GlobalChatName);
      foreach (var friend in Friends)
      {
        Chats.Add(friend.Name);
      }
      SelectedChat = Chats.Contains(current) ? current : GlobalChatName;
    }

    private bool IsMine(ChatMessage message)
    {
      // Sender ids are compared without regard to case.
      return string.Equals(message.SenderId, _clientId, StringComparison.OrdinalIgnoreCase);
    }

    private async Task SendMessageAsync()
    {
      if (_client == null)
      {
        return;
      }

      if (!IsAuthenticated)
      {
        return;
      }

      var text = DraftMessage.Trim();
      if (string.IsNullOrWhiteSpace(text))
      {
        return;
      }

      var current = NormalizeChat(SelectedChat);
      // The draft is cleared before the await, so the box empties at once. Nothing is added to
      // Messages here; a sent message appears only if it comes back through OnMessageReceived.
      DraftMessage = string.Empty;

      // The global chat is sent as a chat name with no recipient. Any other chat is a friend's
      // name, sent as the recipient with no chat name.
      if (current == GlobalChatName)
      {
        await _client.SendMessageAsync(_clientId, text, null, GlobalChatName);
      }
      else
      {
        await _client.SendMessageAsync(_clientId, text, current, null);
      }
    }

    private async Task SendFriendRequestAsync()
    {
      if (_client == null || !CanSendFriendRequest)
      {
        return;
      }

      var to = FriendNameInput.Trim();
      // This progress text stays until OnFriendRequestResultReceived replaces it, or until the
      // input is edited.
      FriendActionMessage = "Отправка...";
      await _client.SendFriendRequestAsync(to);
    }

    private async Task RespondFriendRequestAsync(string requestId, bool accept)
    {
      if (_client == null || !IsAuthenticated)
      {
        return;
      }

      if (accept)
      {
        await _client.AcceptFriendRequestAsync(requestId);
      }
      else
      {
        await _client.DeclineFriendRequestAsync(requestId);
      }
    }

    private async Task SubmitAuthAsync()
    {
      if (_client == null)
      {
        return;
      }

      if (!IsAuthValid)
      {
        return;
      }

      // The username is trimmed but the password is sent exactly as typed. The result arrives
      // through OnAuthResultReceived.
      var username = AuthUserName.Trim();
      var password = AuthPassword;
      AuthStatusMessage = "Подключение...";

      if (IsRegisterMode)
      {
        await _client.RegisterAsync(username, password);
      }
      else
      {
        await _client.LoginAsync(username, password);
      }
    }

    private async Task LoadChatAsync(string chat)
    {
      if (_client == null)
      {
        return;
      }

      if (!IsAuthenticated)
      {
        return;
      }

      var chatName = NormalizeChat(chat);
      // A cached chat is shown immediately. Otherwise history is requested and Messages keeps
      // showing the previous chat until OnHistoryReceived fills it.
      if (_messagesByChat.ContainsKey(chatName))
      {
        ShowChatMessages(chatName);
        return;
      }

      await _client.RequestHistoryAsync(chatName);
    }

    private void ShowChatMessages(string chatName)
    {
      // Rebuilds the view models from the cache, recomputing IsMine with the current _clientId.
      Messages.Clear();
      if (_messagesByChat.TryGetValue(chatName, out var list))
      {
        foreach (var item in list)
        {
          Messages.Add(new ChatMessageViewModel(item, IsMine(item)));
        }
      }
    }

    private void OnFriendsChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
      OnPropertyChanged(nameof(HasFriends));
      OnPropertyChanged(nameof(FriendsEmpty));
    }

    private void OnIncomingRequestsChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
      OnPropertyChanged(nameof(HasIncomingRequests));
      OnPropertyChanged(nameof(IncomingRequestsEmpty));
    }

    private void OnOutgoingRequestsChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
      OnPropertyChanged(nameof(HasOutgoingRequests));
      OnPropertyChanged(nameof(OutgoingRequestsEmpty));
    }

    private void Logout()
    {
      // The logout request's task is not awaited, and local state is reset whether or not it
      // succeeds.
      _client?.LogoutAsync();
      // IsAuthenticated goes false first, so the SelectedChat assignment below cannot issue a
      // history request.
      IsAuthenticated = false;
      UserName = "Гость";
      AuthPassword = string.Empty;
      AuthStatusMessage = string.Empty;
      VersionErrorMessage = string.Empty;
      IsVersionErrorVisible = false;
      FriendNameInput = string.Empty;
      FriendActionMessage = string.Empty;
      _messagesByChat.Clear();
      Messages.Clear();
      Friends.Clear();
      IncomingRequests.Clear();
      OutgoingRequests.Clear();
      Chats.Clear();
      Chats.Add(GlobalChatName);
      SelectedChat = GlobalChatName;
      // The new id keeps later messages from matching the previous session's sender until the next
      // login supplies one.
      _clientId = Guid.NewGuid().ToString("N");
    }

    private void RaiseCommandStates()
    {
      SendCommand.RaiseCanExecuteChanged();
      SendFriendRequestCommand.RaiseCanExecuteChanged();
    }

    private static string NormalizeChat(string? chat)
    {
      // For example, "  user1 " becomes "user1", and null or whitespace becomes the global chat
      // name.
      return string.IsNullOrWhiteSpace(chat) ? GlobalChatName : chat.Trim();
    }

    /// <summary>
    /// Uses object.Equals, so equal strings count as unchanged. It returns whether the value
    /// changed, so callers raise dependent notifications only on a real change, and
    /// CallerMemberName supplies the property name.
    /// </summary>
    private bool SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
      if (Equals(field, value))
      {
        return false;
      }

      field = value;
      OnPropertyChanged(propertyName);
      return true;
    }

    private void OnPropertyChanged(string? propertyName)
    {
      PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
    private void OpenFriendProfile(FriendStatusViewModel friend)
    {
      SelectedFriend = friend;
      IsFriendProfileVisible = true;
      // The predicates of these three commands read SelectedFriend or IsFriendProfileVisible, so
      // they are re-evaluated after both change.
      RemoveFriendCommand.RaiseCanExecuteChanged();
      OpenChatWithFriendCommand.RaiseCanExecuteChanged();
      CloseFriendProfileCommand.RaiseCanExecuteChanged();
    }

    private void CloseFriendProfile()
    {
      IsFriendProfileVisible = false;
      SelectedFriend = null;
      RemoveFriendCommand.RaiseCanExecuteChanged();
      OpenChatWithFriendCommand.RaiseCanExecuteChanged();
      CloseFriendProfileCommand.RaiseCanExecuteChanged();
    }
    private async Task RemoveFriendAsync()
    {
      if (SelectedFriend == null) return;
      var name = SelectedFriend.Name;
      // Checks the friend is still in Friends, because a newer friends list may have replaced it
      // since the profile opened. A modal confirmation follows.
      if (GetFriendByName(name) == null) return;
      
      var result = MessageBox.Show($"Удалить {name} из списка друзей?", "Подтвердите действие", MessageBoxButton.YesNo, MessageBoxImage.Question);
      if (result != MessageBoxResult.Yes) return;
      
      if (_client == null || !IsAuthenticated)
      {
        FriendActionMessage = "Ошибка: нет соединения";
        return;
      }
      
      FriendActionMessage = "Удаление...";
      // The profile closes only after the request is sent. A failure is reported through
      // OnFriendRemoveResultReceived.
      await _client.SendRemoveFriendAsync(name);
      CloseFriendProfile();
    }

    private FriendStatusViewModel? GetFriendByName(string name)
    {
      foreach (var f in Friends)
      {
        // Names must match exactly, case included, and the first match wins.
        if (f.Name == name) return f;
      }
      return null;
    }
  }
}
