// Stand-in for WPF's Dispatcher, compiled only into the tests, since WPF doesn't run on Linux:
// Invoke runs the action at once, one caller at a time, as the one UI thread would.
using System;

namespace System.Windows.Threading
{
  public class Dispatcher
  {
    public static Dispatcher CurrentDispatcher { get; } = new Dispatcher();

    public void Invoke(Action callback)
    {
      lock (this)
      {
        callback();
      }
    }
  }
}
