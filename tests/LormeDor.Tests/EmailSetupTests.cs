/*
 * Runs the setup's e-mail step against a local netDumbster SMTP server, using a console that
 * records reports and prompts that answer from a script. The test then checks what was sent and
 * what was written to the settings document. In the first test the test send succeeds, so the step
 * must write the host, port, recipient and Enabled=true. In the second test the port has no
 * listener, so the step must report exactly one problem and leave Enabled as the file had it.
 */
using netDumbster.smtp;
using LormeDor.Services.Assistant;
using LormeDor.Services.Messages;
using static LormeDor.Tests.TestSupport;

namespace LormeDor.Tests;

/// <summary>The setup's e-mail step with scripted answers and the real test send.</summary>
public sealed class EmailSetupTests
{
    /// <summary>
    /// Keeps every report with its level so the tests can pick out the Problem lines; plain output
    /// lines are dropped.
    /// </summary>
    private sealed class ScriptedConsole : IAssistantConsole
    {
        public List<(CheckLevel Level, string Text)> Reports { get; } = [];
        public void Report(CheckLevel level, string text) => Reports.Add((level, text));
        public void WriteLine(string text) { }
    }

    /// <summary>Answers the questions in turn; yes/no questions take their answers from <paramref name="yesNo"/>.</summary>
    private static SetupPrompts Prompts(int port, params bool[] yesNo)
    {
        // The yes/no answers are used in the order the step asks for them; asking for one more
        // than supplied makes Dequeue throw, which fails the test.
        var answers = new Queue<bool>(yesNo);
        return new SetupPrompts(
            (question, _) => question == MessageCatalog.English.SetupEmailHost ? "127.0.0.1"
                : question == MessageCatalog.English.SetupEmailTo ? "owner@home.test" : "daemon@home.test",
            _ => string.Empty,
            (_, _) => answers.Dequeue(),
            (_, _, _, _) => port,
            (document, key, value) => document.Set(key, value),
            _ => false);
    }

    [Fact]
    public async Task PassingTestSendSwitchesEmailOn()
    {
        // The server listens on a port that FreePort just found unused, and disposing the server
        // stops it at the end of the test.
        using var server = SimpleSmtpServer.Start(FreePort());
        var document = AppSettingsDocument.Load(Path.Combine(NewDirectory(), "appsettings.json"));

        // The two scripted answers, true then false, are consumed by the step's yes/no questions
        // in the order it asks them.
        await EmailSetupStep.RunAsync(new ScriptedConsole(), MessageCatalog.English, document,
            Prompts(server.Configuration.Port, true, false));

        Assert.Equal(MessageCatalog.English.SetupEmailTestSubject, Assert.Single(server.ReceivedEmail).Subject);
        Assert.Equal("true", document.GetString("Notification:Enabled"));
        Assert.Equal("127.0.0.1", document.GetString("Notification:SmtpHost"));
        Assert.Equal(server.Configuration.Port.ToString(), document.GetString("Notification:SmtpPort"));
        Assert.Equal("owner@home.test", document.GetString("Notification:ToAddress"));
    }

    [Fact]
    public async Task UnreachableServerIsReportedAndLeavesEmailAsItWas()
    {
        var path = Path.Combine(NewDirectory(), "appsettings.json");
        File.WriteAllText(path, """{ "Notification": { "Enabled": false } }""");
        var document = AppSettingsDocument.Load(path);
        var console = new ScriptedConsole();

        // FreePort is used here with no server started, so the test send cannot connect; this path
        // asks four yes/no questions.
        await EmailSetupStep.RunAsync(console, MessageCatalog.English, document, Prompts(FreePort(), true, false, false, false));

        // The report up to where the exception's message goes.
        var report = MessageCatalog.English.SetupEmailTestFailed(MessageCatalog.English.SetupEmailFailure(EmailFailure.Unreachable, "\u0001"));
        // Assert.Single with a predicate requires exactly one report at Problem level, and its
        // text must begin with the catalog wording before the marker.
        Assert.StartsWith(report[..report.IndexOf('\u0001')], Assert.Single(console.Reports, line => line.Level == CheckLevel.Problem).Text);
        // The file set Enabled to false, and it must still read "false" after the failed send.
        Assert.Equal("false", document.GetString("Notification:Enabled"));
    }
}
