// Stand-ins for DirectPay's two outside servers, served on one loopback HttpListener:
// FireApi, a working replacement for the Fire Business API calls the app makes, and
// LicenceConsole, a stand-in for the vendor's licence console that always refuses.
using System.Net;
using System.Text;

namespace DirectPay.Stubs;

public sealed record Reply(int Status, string Body, string ContentType = "application/json");

public sealed class StubServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly FireApi _fire = new(FireData.Load());

    /// <summary>Listens on a prefix such as http://127.0.0.1:5080/.</summary>
    public StubServer(string prefix)
    {
        _listener.Prefixes.Add(prefix);
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) when (!_listener.IsListening) { return; }

            var request = context.Request;
            string body;
            using (var reader = new StreamReader(request.InputStream, Encoding.UTF8)) body = reader.ReadToEnd();
            var reply = request.Url.AbsolutePath.StartsWith("/api/")
                ? LicenceConsole.Handle(request.HttpMethod, request.Url.AbsolutePath)
                : _fire.Handle(request.HttpMethod, request.Url.AbsolutePath, request.Headers["Authorization"], body);

            var bytes = Encoding.UTF8.GetBytes(reply.Body);
            context.Response.StatusCode = reply.Status;
            context.Response.ContentType = reply.ContentType + "; charset=utf-8";
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }
    }

    public void Dispose() => _listener.Close();

    /// <summary>mono Stubs.exe http://127.0.0.1:5080/</summary>
    public static void Main(string[] args)
    {
        var prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:5080/";
        using var server = new StubServer(prefix);
        Console.WriteLine($"Fire API replacement and licence console stand-in on {prefix}");
        Thread.Sleep(Timeout.Infinite);
    }
}
