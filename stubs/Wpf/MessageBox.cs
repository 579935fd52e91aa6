// Stand-in for WPF's MessageBox, compiled only into the tests, since WPF doesn't run on Linux:
// the confirmation is answered Yes, as a user who clicks it would.
namespace System.Windows
{
  public enum MessageBoxButton
  {
    YesNo,
  }

  public enum MessageBoxImage
  {
    Question,
  }

  public enum MessageBoxResult
  {
    None,
    Yes,
    No,
  }

  public static class MessageBox
  {
    public static MessageBoxResult Show(string messageBoxText, string caption, MessageBoxButton button, MessageBoxImage icon) => MessageBoxResult.Yes;
  }
}
