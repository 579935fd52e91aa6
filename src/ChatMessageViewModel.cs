/*
 * Wraps a ChatMessage for display, passing name and text through to it. IsMine is fixed at
 * construction, and Ts is read as Unix milliseconds and shown as local 24-hour HH:mm.
 */
using System;

namespace DalleFen
{
  public class ChatMessageViewModel
  {
    private readonly ChatMessage _message;

    public ChatMessageViewModel(ChatMessage message, bool isMine)
    {
      _message = message;
      IsMine = isMine;
    }
    public string Name => _message.Name;
    /// <summary>
    /// Setting Text writes into the wrapped message, so any cached list holding that same
    /// ChatMessage sees the new text.
    /// </summary>
    public string Text { get => _message.Text; set => _message.Text = value; }
    public bool IsMine { get; }
    public DateTimeOffset Timestamp => DateTimeOffset.FromUnixTimeMilliseconds(_message.Ts).ToLocalTime();
    public string TimeDisplay => Timestamp.ToString("HH:mm");
  }
}
