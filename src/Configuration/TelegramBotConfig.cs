namespace LormeDor.Configuration;

/// <summary>
/// One entry of <c>Telegram:Bots</c>: a bot and the chats it writes to.
/// </summary>
public class TelegramBotConfig
{
    public string Name { get; set; } = string.Empty;
    public string BotToken { get; set; } = string.Empty;
    public List<string> ChatIds { get; set; } = new();

    /// <summary>
    /// Null inherits the top-level <see cref="TelegramConfig.CommandsEnabled"/>.
    /// </summary>
    public bool? CommandsEnabled { get; set; }
}
