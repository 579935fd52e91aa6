/*
 * Id and sender name of one incoming friend request.
 */
namespace DalleFen
{
public class FriendRequestInfo
  {
    public string Id { get; set; } = string.Empty;
    public string From { get; set; } = string.Empty;
  }
}
