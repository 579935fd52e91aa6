/*
 * Immutable friend entry whose StatusText picks one of two fixed labels from IsOnline.
 */
namespace DalleFen
{
  public class FriendStatusViewModel
  {
    public FriendStatusViewModel(string name, bool isOnline)
    {
      Name = name;
      IsOnline = isOnline;
    }
    public string Name { get; }
    public bool IsOnline { get; }
    public string StatusText => IsOnline ? "В сети" : "Не в сети";
  }
}
