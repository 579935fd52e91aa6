using System.Windows;

namespace DalleFen
{
  public partial class App : Application
  {
    private void OnStartup(object sender, StartupEventArgs e)
    {
      ConsoleBridge.Ensure();
      new MainWindow().Show();
    }
  }
}
