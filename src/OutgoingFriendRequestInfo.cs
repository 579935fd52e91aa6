namespace DalleFen
{
  public class OutgoingFriendRequestInfo
  {
    public string Id { get; set; } = string.Empty;
    public string To { get; set; } = string.Empty;
  }
}
