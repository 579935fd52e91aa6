/*
 * Immutable row for one incoming friend request: its id and sender, plus accept and decline
 * commands that MainViewModel builds around that id.
 */
namespace DalleFen
{
  public class FriendRequestViewModel
  {
    public FriendRequestViewModel(string id, string from, RelayCommand acceptCommand, RelayCommand declineCommand)
    {
      Id = id;
      From = from;
      AcceptCommand = acceptCommand;
      DeclineCommand = declineCommand;
    }
    public string Id { get; }
    public string From { get; }
    public RelayCommand AcceptCommand { get; }
    public RelayCommand DeclineCommand { get; }
  }
}
