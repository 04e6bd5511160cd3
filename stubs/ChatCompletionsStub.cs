// Stand-in for an OpenAI-compatible chat-completions provider, which can't be reached here.
// A small HTTP server on 127.0.0.1: it reads the posted JSON, refuses any bearer key but the one
// it was started with (401), and streams the user message's words back as "data:" delta frames,
// then "data: [DONE]".
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace Cyrifen.Stubs;

public sealed class ChatCompletionsStub : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly string _apiKey;

    /// <summary>Base URL to put in AiSettings.Endpoint.</summary>
    public string Endpoint { get; }

    /// <summary>The last request body the server received.</summary>
    public string LastBody { get; private set; } = "";

    /// <summary>The text of the last reply streamed, all frames joined.</summary>
    public string LastReply { get; private set; } = "";

    public ChatCompletionsStub(string apiKey)
    {
        _apiKey = apiKey;
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Endpoint = $"http://127.0.0.1:{port}/v1";
        _listener.Prefixes.Add(Endpoint + "/");
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await _listener.GetContextAsync(); } catch { return; }
            using var response = ctx.Response;
            LastBody = await new StreamReader(ctx.Request.InputStream).ReadToEndAsync();
            if (ctx.Request.Headers["Authorization"] != $"Bearer {_apiKey}")
            {
                response.StatusCode = 401;
                await WriteAsync(response, "{\"error\":\"invalid api key\"}");
                continue;
            }

            using var doc = JsonDocument.Parse(LastBody);
            var user = doc.RootElement.GetProperty("messages").EnumerateArray()
                .Last(m => m.GetProperty("role").GetString() == "user").GetProperty("content").GetString() ?? "";
            response.ContentType = "text/event-stream";
            response.SendChunked = true;
            var words = user.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            LastReply = string.Join(' ', words);
            for (var i = 0; i < words.Length; i++)
            {
                var delta = new { choices = new[] { new { delta = new { content = (i == 0 ? "" : " ") + words[i] } } } };
                await WriteAsync(response, "data: " + JsonSerializer.Serialize(delta) + "\n\n");
            }

            await WriteAsync(response, "data: [DONE]\n\n");
        }
    }

    private static async Task WriteAsync(HttpListenerResponse response, string text)
    {
        var bytes = Encoding.UTF8.GetBytes(text);
        await response.OutputStream.WriteAsync(bytes);
        await response.OutputStream.FlushAsync();
    }

    public void Dispose() => _listener.Close();
}
