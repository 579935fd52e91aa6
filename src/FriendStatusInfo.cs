/*
 * Name and online flag of one friend in a received friends list.
 */
namespace DalleFen
{
  public class FriendStatusInfo
  {
    public string Name { get; set; } = string.Empty;
    public bool Online { get; set; }
  }
}
