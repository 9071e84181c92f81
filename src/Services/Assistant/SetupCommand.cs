using Microsoft.Extensions.Configuration;
using LormeDor.Configuration;
using LormeDor.Services.Messages;

namespace LormeDor.Services.Assistant;

/// <summary>
/// The setup as run from a terminal: asks the e-mail step's questions on the console, then writes
/// appsettings.json once the user confirms, keeping the old file beside it.
/// </summary>
public static class SetupCommand
{
    public static async Task<int> RunAsync(string path)
    {
        var fileExists = File.Exists(path);
        AppSettingsDocument document;
        try
        {
            document = AppSettingsDocument.Load(path);
        }
        catch (Exception ex)
        {
            Console.WriteLine(MessageCatalog.English.SetupFileUnreadable(path, ex.Message));
            return 1;
        }

        var messages = MessageCatalog.From(new ConfigurationBuilder().AddInMemoryCollection(
            [new(MessageCatalog.ConfigurationKey, document.GetString(MessageCatalog.ConfigurationKey))]).Build());
        var console = new TerminalConsole(messages);
        console.WriteLine(messages.SetupTitle(AppIdentity.GetCleanVersion()));
        console.WriteLine(messages.SetupIntro(path, fileExists));
        console.WriteLine(messages.SetupStep(1, 1, messages.SetupStepEmail));

        var prompts = new SetupPrompts(console.Ask, console.AskSecret, console.AskYesNo, console.AskNumber,
            (target, key, value) => target.Set(key, value),
            key => document.GetString("SecretFile") is { Length: > 0 } secretFile
                && AppSettingsDocument.Load(Path.Combine(Path.GetDirectoryName(path)!, secretFile)).Get(key) is not null);
        await EmailSetupStep.RunAsync(console, messages, document, prompts);

        if (!console.AskYesNo(messages.SetupConfirmWrite(path), true))
        {
            console.WriteLine(messages.SetupAborted);
            return 0;
        }

        var backup = fileExists ? path + ".bak" : string.Empty;
        if (fileExists)
        {
            File.Copy(path, backup, overwrite: true);
        }

        document.Save(path);
        console.WriteLine(messages.SetupWritten(path, backup));
        return 0;
    }

    /// <summary>The console the setup talks through, with the prompts' answers read from the keyboard.</summary>
    private sealed class TerminalConsole : IAssistantConsole
    {
        private readonly MessageCatalog _messages;

        public TerminalConsole(MessageCatalog messages)
        {
            _messages = messages;
        }

        public void Report(CheckLevel level, string text) => Console.WriteLine(level switch
        {
            CheckLevel.Ok => "[ok] ",
            CheckLevel.Info => "[i]  ",
            CheckLevel.Warning => "[!]  ",
            _ => "[x]  ",
        } + text);

        public void WriteLine(string text) => Console.WriteLine(text);

        /// <summary>Enter, or the end of the input, keeps the default.</summary>
        public string Ask(string question, string defaultValue)
        {
            Console.Write($"{question} [{defaultValue}] ({_messages.KeepDefaultHint}): ");
            return Console.ReadLine() is { Length: > 0 } answer ? answer.Trim() : defaultValue;
        }

        public string AskSecret(string question)
        {
            Console.Write($"{question}: ");
            if (Console.IsInputRedirected)
            {
                return Console.ReadLine() ?? string.Empty;
            }

            var secret = new System.Text.StringBuilder();
            for (var key = Console.ReadKey(intercept: true); key.Key != ConsoleKey.Enter; key = Console.ReadKey(intercept: true))
            {
                if (key.Key == ConsoleKey.Backspace)
                {
                    secret.Length = Math.Max(0, secret.Length - 1);
                }
                else if (!char.IsControl(key.KeyChar))
                {
                    secret.Append(key.KeyChar);
                }
            }

            Console.WriteLine();
            return secret.ToString();
        }

        /// <summary>Asks again until the answer is a yes, a no or empty.</summary>
        public bool AskYesNo(string question, bool defaultValue)
        {
            while (true)
            {
                Console.Write($"{question} {_messages.YesNoHint} [{(defaultValue ? _messages.YesWord : _messages.NoWord)}]: ");
                var answer = Console.ReadLine();
                if (string.IsNullOrWhiteSpace(answer))
                {
                    return defaultValue;
                }

                if (MessageCatalog.IsYes(answer) || MessageCatalog.IsNo(answer))
                {
                    return MessageCatalog.IsYes(answer);
                }
            }
        }

        /// <summary>Asks again until the answer is empty or a whole number from min to max.</summary>
        public int AskNumber(string question, int defaultValue, int min, int max)
        {
            while (true)
            {
                Console.Write($"{question} [{defaultValue}] ({_messages.KeepDefaultHint}): ");
                var answer = Console.ReadLine();
                if (string.IsNullOrWhiteSpace(answer))
                {
                    return defaultValue;
                }

                if (int.TryParse(answer.Trim(), out var number) && number >= min && number <= max)
                {
                    return number;
                }

                Console.WriteLine(_messages.SetupInvalidNumber(min, max));
            }
        }
    }
}
