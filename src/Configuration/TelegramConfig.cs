using Microsoft.Extensions.Logging;

namespace LormeDor.Configuration;

public sealed record TelegramTarget(string BotName, string BotToken, string ChatId, bool CommandsEnabled = false);

/// <summary>
/// Telegram bot configuration. Supports several bots (each a number of
/// chats) via the <c>Bots</c> section; the legacy single-bot keys
/// (<c>BotToken</c> + <c>ChatId</c>) still work and are used as a bot
/// named <c>default</c> when no bot entry yields a target.
/// </summary>
public class TelegramConfig
{
    public const string Section = "Telegram";
    private const string LegacyBotName = "default";

    public bool Enabled { get; set; }
    public bool CommandsEnabled { get; set; }
    /// <summary>
    /// Each call re-resolves all targets, so this reflects the current Bots and legacy keys, not a
    /// cached result.
    /// </summary>
    public bool AnyCommandsEnabled => ResolveTargets().Any(target => target.CommandsEnabled);

    /// <summary>
    /// All enabled token + chat id pairs, in configuration order.
    /// Entries without a token or without ids are skipped.
    /// </summary>
    public IReadOnlyList<TelegramTarget> ResolveTargets(ILogger? logger = null)
    {
        var targets = new List<TelegramTarget>();

        for (var index = 0; index < Bots.Count; index++)
        {
            var bot = Bots[index];
            // Unnamed bots get a 1-based positional name, e.g. the third entry becomes "bot#3",
            // used in warnings and targets.
            var name = string.IsNullOrWhiteSpace(bot.Name) ? $"bot#{index + 1}" : bot.Name.Trim();

            // A fully empty entry is skipped silently: no warning, no target.
            if (string.IsNullOrWhiteSpace(bot.Name)
                && string.IsNullOrWhiteSpace(bot.BotToken)
                && bot.ChatIds.All(string.IsNullOrWhiteSpace))
            {
                continue;
            }

            if (string.IsNullOrWhiteSpace(bot.BotToken))
            {
                logger?.LogWarning("Telegram bot {BotName} ignored: no bot token configured", name);
                continue;
            }

            var chatIds = bot.ChatIds
                .Where(id => !string.IsNullOrWhiteSpace(id))
                .Select(id => id.Trim())
                .ToList();

            if (chatIds.Count == 0)
            {
                logger?.LogWarning("Telegram bot {BotName} ignored: no chat id configured", name);
                continue;
            }

            // A per-bot value of null inherits the top-level CommandsEnabled; true or false
            // overrides it.
            var commands = bot.CommandsEnabled ?? CommandsEnabled;
            // One target per chat id, so a bot with three ids yields three targets sharing its
            // name and trimmed token.
            targets.AddRange(chatIds.Select(id => new TelegramTarget(name, bot.BotToken.Trim(), id, commands)));
        }

        // The legacy keys are consulted only when no bot entry produced a target, so mixing both
        // never sends twice.
        if (targets.Count > 0)
        {
            return targets;
        }

        if (string.IsNullOrWhiteSpace(BotToken))
        {
            return Array.Empty<TelegramTarget>();
        }

        // Legacy ChatId may list several ids separated by ';', e.g. "1; 2;" gives two targets;
        // blank pieces are dropped.
        return ChatId
            .Split(';', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
            .Select(id => new TelegramTarget(LegacyBotName, BotToken.Trim(), id, CommandsEnabled))
            .ToList();
    }

    public string BotToken { get; set; } = string.Empty;
    public string ChatId { get; set; } = string.Empty;
    public List<TelegramBotConfig> Bots { get; set; } = new();
    /// <summary>
    /// Default is 15 minutes.
    /// </summary>
    public int RateLimitMinutes { get; set; } = 15;
}
