/*
 * Shared helpers for the tests: a free loopback port, a fresh state directory, notification
 * settings, and the notification channel resolved from the same service registrations the program
 * uses, with a logger that collects exceptions. LoopbackHttp is a small HTTP server on a free
 * port. It answers each request through a handler and records the request line, so tests can
 * assert on the exact sequence of calls.
 */
using System.Net;
using System.Net.Sockets;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using LormeDor.Services.Messages;
using LormeDor.Services.Notifications;

namespace LormeDor.Tests;

/// <summary>What the tests share: a free port, a state directory, and the e-mail channel built as the program builds it.</summary>
internal static class TestSupport
{
    public static int FreePort()
    {
        // Port 0 lets the system choose an unused port; the listener is disposed on return, so the
        // caller can bind that port.
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    /// <summary>
    /// Each call creates a new uniquely named directory under the temp path; nothing here deletes
    /// it.
    /// </summary>
    public static string NewDirectory() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "lormedor-" + Guid.NewGuid())).FullName;

    public static IConfiguration Settings(int smtpPort, bool enabled = true) =>
        new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["Notification:Enabled"] = enabled.ToString(),
            ["Notification:SmtpHost"] = "127.0.0.1",
            ["Notification:SmtpPort"] = smtpPort.ToString(),
            ["Notification:UseSsl"] = "false",
            ["Notification:FromAddress"] = "daemon@home.test",
            ["Notification:ToAddress"] = "owner@home.test",
        }).Build();

    /// <summary>The e-mail channel as AddNotificationChannels registers it; <paramref name="log"/> collects what it logs.</summary>
    public static INotificationService Channel(IConfiguration settings, List<Exception?>? log = null) =>
        new ServiceCollection()
            .AddLogging(logging => logging.AddProvider(new CollectingProvider(log ?? [])))
            .AddMessageCatalog(MessageCatalog.English)
            .AddNotificationChannels(settings)
            .BuildServiceProvider().GetRequiredService<INotificationService>();

    /// <summary>
    /// One object serves as both provider and logger for every category. It stores only each
    /// entry's exception, or null, and drops the level and the message.
    /// </summary>
    private sealed class CollectingProvider(List<Exception?> log) : ILoggerProvider, ILogger
    {
        public ILogger CreateLogger(string categoryName) => this;
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;
        public bool IsEnabled(LogLevel logLevel) => true;
        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception,
            Func<TState, Exception?, string> formatter) => log.Add(exception);
        public void Dispose() { }
    }
}

/// <summary>A loopback HTTP server that answers each request with what the handler returns.</summary>
internal sealed class LoopbackHttp : IDisposable
{
    private readonly HttpListener _listener = new();
    public List<string> Requests { get; } = [];
    /// <summary>
    /// The port is chosen when the object is built, before the prefix is registered.
    /// </summary>
    public int Port { get; } = TestSupport.FreePort();

    public LoopbackHttp(Func<HttpListenerRequest, (int Status, string Body)> handler)
    {
        // HttpListener requires the prefix to end with a slash.
        _listener.Prefixes.Add($"http://127.0.0.1:{Port}/");
        _listener.Start();
        // The request loop runs in the background and is never awaited; it ends once the listener
        // stops listening.
        _ = Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                var context = await _listener.GetContextAsync();
                // Each request is recorded as "METHOD path?query" before the handler runs; tests
                // compare against strings such as "POST /resume".
                lock (Requests) Requests.Add($"{context.Request.HttpMethod} {context.Request.Url!.PathAndQuery}");
                var (status, body) = handler(context.Request);
                context.Response.StatusCode = status;
                await context.Response.OutputStream.WriteAsync(System.Text.Encoding.UTF8.GetBytes(body));
                // Closing the response sends it to the client.
                context.Response.Close();
            }
        });
    }

    public string Address => $"127.0.0.1:{Port}";

    public void Dispose() => _listener.Close();
}
