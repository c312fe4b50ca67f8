// Stands in for Power BI Desktop's bridge, which can't run here: a named pipe server under
// "pbi-desktop-bridge-<pid>" that reads JSON-RPC requests framed with Content-Length and answers
// application.state.get/v1 from the values it was started with, and any other method with an error.
using System.Globalization;
using System.IO.Pipes;
using System.Text;
using System.Text.Json.Nodes;

namespace Jalnonia.Grader.Stubs;

public sealed class DesktopBridgeStandIn : IDisposable
{
    private readonly CancellationTokenSource _stop = new();
    private readonly JsonObject _state;
    private readonly string _name;
    private readonly Task _serving;

    public DesktopBridgeStandIn(int desktopPid, string currentFilePath, bool hasUnsavedChanges)
    {
        _name = $"pbi-desktop-bridge-{desktopPid}";
        _state = new() { ["currentFilePath"] = currentFilePath, ["hasUnsavedChanges"] = hasUnsavedChanges };
        // The first server is made here, so a client that asks at once finds the pipe.
        var first = NewServer();
        _serving = Task.Run(() => Serve(first));
    }

    private NamedPipeServerStream NewServer() =>
        new(_name, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
            PipeTransmissionMode.Byte, PipeOptions.Asynchronous);

    private async Task Serve(NamedPipeServerStream pipe)
    {
        while (true)
        {
            try { await pipe.WaitForConnectionAsync(_stop.Token); }
            catch (OperationCanceledException)
            {
                await pipe.DisposeAsync();
                return;
            }
            // The next server listens before this one closes, so a client that asks meanwhile is kept.
            var next = NewServer();
            try
            {
                while (Read(pipe) is { } request) Write(pipe, Answer(request));
            }
            catch (Exception) { /* the client went away */ }
            await pipe.DisposeAsync();
            pipe = next;
        }
    }

    private JsonObject Answer(JsonNode request)
    {
        var reply = new JsonObject { ["jsonrpc"] = "2.0", ["id"] = request["id"]?.DeepClone() };
        if (request["method"]?.GetValue<string>() == "application.state.get/v1")
            reply["result"] = _state.DeepClone();
        else
            reply["error"] = new JsonObject { ["code"] = -32601, ["message"] = "Method not found" };
        return reply;
    }

    /// <summary>One framed message, or null at the end of the stream.</summary>
    private static JsonNode? Read(Stream pipe)
    {
        var head = new StringBuilder();
        while (!head.ToString().EndsWith("\r\n\r\n", StringComparison.Ordinal))
        {
            var b = pipe.ReadByte();
            if (b < 0) return null;
            head.Append((char)b);
        }
        var length = head.ToString().Split("\r\n").Select(l => l.Split(':', 2))
            .First(p => p[0].Trim().Equals("Content-Length", StringComparison.OrdinalIgnoreCase))[1];
        var body = new byte[int.Parse(length.Trim(), CultureInfo.InvariantCulture)];
        pipe.ReadExactly(body);
        return JsonNode.Parse(body);
    }

    private static void Write(Stream pipe, JsonObject message)
    {
        var body = Encoding.UTF8.GetBytes(message.ToJsonString());
        pipe.Write(Encoding.ASCII.GetBytes($"Content-Length: {body.Length}\r\n\r\n"));
        pipe.Write(body);
        pipe.Flush();
    }

    /// <summary>Stops and waits until the pipe is gone, so the name is free again.</summary>
    public void Dispose()
    {
        _stop.Cancel();
        _serving.Wait();
    }
}
