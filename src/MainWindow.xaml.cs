using System.ComponentModel;
using System.Windows;

namespace DalleFen
{
  public partial class MainWindow : Window
  {
    private readonly MainViewModel _viewModel;

    public MainWindow()
    {
      InitializeComponent();
      _viewModel = new MainViewModel(Dispatcher);
      DataContext = _viewModel;
      _viewModel.PropertyChanged += OnViewModelPropertyChanged;
      Loaded += async (_, _) => await _viewModel.InitializeAsync();
      Closed += (_, _) => _viewModel.Dispose();
    }

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
      if (e.PropertyName == nameof(MainViewModel.AuthPassword) && PasswordInput.Password != _viewModel.AuthPassword)
      {
        PasswordInput.Password = _viewModel.AuthPassword;
      }
    }

    private void OnPasswordChanged(object sender, RoutedEventArgs e)
    {
      _viewModel.AuthPassword = PasswordInput.Password;
    }
  }
}
