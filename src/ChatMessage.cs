/*
 * Plain data for one chat message: sender id and name, chat, text, optional recipient, and a
 * timestamp that ChatMessageViewModel reads as Unix milliseconds.
 */
using System.Text.Json.Serialization;

namespace DalleFen
{
  public class ChatMessage
  {
    public string Id { get; set; } = string.Empty;
    public string SenderId { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Chat { get; set; } = string.Empty;
    public string Text { get; set; } = string.Empty;
    public string? To { get; set; }
    public long Ts { get; set; }
  }
}
