using System.Runtime.InteropServices;

namespace DalleFen
{
  internal static class ConsoleBridge
  {
    private const int AttachParentProcess = -1; // ATTACH_PARENT_PROCESS

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool AttachConsole(int dwProcessId);

    private static bool _attached;

    /// <summary>
    /// After one successful attach, later calls return at once; a failed attach leaves _attached
    /// false, so the next call tries again.
    /// </summary>
    public static void Ensure()
    {
      if (_attached) return;

      try
      {
        // Success requires that the parent (cmd.exe/powershell) has a console.
        _attached = AttachConsole(AttachParentProcess);
      }
      catch
      {
        // No parent console to attach to. This is fine when started with Start-Process/double-click.
      }
    }

  }
}
