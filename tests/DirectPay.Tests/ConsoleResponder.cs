/*
 * Serves a test's own licence console on a free loopback port and points the app at it as soon as
 * it is made. Each request body is parsed as JSON and kept in Requests, and the reply function is
 * given that request's zero-based index to choose the answer. Dispose closes the listener.
 */
using System.Net;
using System.Text;
using System.Text.Json;

namespace DirectPay.Tests;

/// <summary>A test's own answers to the app's /api/v1/sync, with the requests it received.</summary>
internal sealed class ConsoleResponder : IDisposable
{
    private readonly HttpListener _listener = new();
    public readonly List<JsonElement> Requests = [];

    public ConsoleResponder(Func<int, string> reply)
    {
        var url = AppTest.LoopbackUrl();
        _listener.Prefixes.Add(url);
        _listener.Start();
        AppTest.UseLicenceConsole(url);
        Task.Run(async () =>
        {
            while (true)
            {
                var context = await _listener.GetContextAsync();
                using (var reader = new StreamReader(context.Request.InputStream))
                    lock (Requests) Requests.Add(JsonDocument.Parse(reader.ReadToEnd()).RootElement);
                // The first request gets index 0, the second index 1, so a test can answer each
                // call differently.
                var body = Encoding.UTF8.GetBytes(reply(Requests.Count - 1));
                context.Response.ContentType = "application/json";
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        });
    }

    public void Dispose() => _listener.Close();
}
