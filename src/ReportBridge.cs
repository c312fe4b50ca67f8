using System.Diagnostics;
using System.Globalization;
using System.IO.Pipes;
using System.Management;
using System.Runtime.Versioning;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Jalnonia.Grader;

/// Where the report behind a Desktop session was found: its `definition` folder,
/// whether Desktop has unsaved changes (when known), and which way it was found.
public sealed record ReportLocation(string? Definition, bool? UnsavedChanges, string? Via);

public static class DesktopBridge
{
    /// The report Desktop has loaded, and whether there are unsaved changes.
    public sealed record State(string? FilePath, bool HasUnsavedChanges);

    /// `application.state.get/v1` returns the report Desktop has *actually loaded* and
    /// whether there are unsaved changes. Null when the bridge doesn't answer.
    public static State? GetState(int desktopPid, int timeoutMs = 2000)
    {
        // Any failure returns null rather than throwing: no pipe, timeout, a broken reply or a
        // wrongly typed value.
        try
        {
            var r = Call(desktopPid, "application.state.get/v1", new JsonObject(), timeoutMs);
            if (r is null) return null;
            var path = r["currentFilePath"]?.GetValue<string>();
            // An empty path becomes null. A missing unsaved flag is taken as false.
            return new(path is { Length: > 0 } ? path : null,
                       r["hasUnsavedChanges"]?.GetValue<bool>() ?? false);
        }
        catch (Exception) { return null; }
    }

    /// One JSON-RPC request over the Desktop's named pipe, framed with a
    /// `Content-Length` header. Returns the reply's `result`, or null.
    public static JsonNode? Call(int desktopPid, string method, JsonObject args, int timeoutMs = 2000)
    {
        // The pipe name embeds the pid, e.g. 4312 gives "pbi-desktop-bridge-4312". Connect throws
        // on timeout, and Call itself doesn't catch it.
        using var pipe = new NamedPipeClientStream(".", $"pbi-desktop-bridge-{desktopPid}",
                                                   PipeDirection.InOut);
        pipe.Connect(timeoutMs);

        var request = new JsonObject
        {
            ["jsonrpc"] = "2.0", ["id"] = 1, ["method"] = method,
            ["params"] = new JsonObject { ["client"] = "jalnonia", ["args"] = args }
        };
        // Content-Length counts UTF-8 bytes, not characters.
        var body = Encoding.UTF8.GetBytes(request.ToJsonString());
        pipe.Write(Encoding.ASCII.GetBytes($"Content-Length: {body.Length}\r\n\r\n"));
        pipe.Write(body);
        pipe.Flush();

        // And read it back the same way.
        var head = new StringBuilder();
        // The header is read byte by byte so no body bytes are consumed. The 1024 cap stops a
        // stream that never sends the blank line.
        while (!head.ToString().EndsWith("\r\n\r\n", StringComparison.Ordinal))
        {
            var b = pipe.ReadByte();
            if (b < 0 || head.Length > 1024) return null;
            head.Append((char)b);
        }
        var m = Regex.Match(head.ToString(), @"Content-Length:\s*(\d+)", RegexOptions.IgnoreCase);
        if (!m.Success) return null;
        var buf = new byte[int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture)];
        // Read may return fewer bytes than asked for, so loop until the buffer is full.
        for (var got = 0; got < buf.Length;)
        {
            var n = pipe.Read(buf, got, buf.Length - got);
            // End of stream before the full body gives null.
            if (n <= 0) return null;
            got += n;
        }
        // Only "result" is returned, so an error reply gives null.
        return JsonNode.Parse(buf)?["result"];
    }
}

public static class ReportLocator
{
    /// The `.pbip` (a pointer to a folder), or the `definition` folder itself.
    public static string? FromPath(string path)
    {
        // This strips quotes left on a pasted path.
        path = Path.GetFullPath(path.Trim().Trim('"'));
        if (File.Exists(path) && path.EndsWith(".pbip", StringComparison.OrdinalIgnoreCase))
        {
            var meta = JsonNode.Parse(File.ReadAllText(path));
            var rel = meta?["artifacts"]?.AsArray().Select(a => a?["report"]?["path"]?.GetValue<string>())
                          .FirstOrDefault(p => p is not null);
            // The artifact path is relative to the .pbip's folder. The first artifact with a
            // report path wins.
            return rel is null ? null : FromPath(Path.Combine(Path.GetDirectoryName(path)!, rel));
        }
        // This accepts either the report folder or its definition folder.
        if (Directory.Exists(Path.Combine(path, "definition", "pages"))) return Path.Combine(path, "definition");
        if (Directory.Exists(Path.Combine(path, "pages"))) return path;
        return null;
    }

    /// The `definition` folder of the report behind a local Analysis Services endpoint.
    public static string? FromServer(string server) => Locate(server).Definition;

    /// The .pbip the Desktop process was started with, from its command line.
    [SupportedOSPlatform("windows")]
    static string? FromCommandLine(string parent)
    {
        var cmd = Wmi($"SELECT CommandLine FROM Win32_Process WHERE ProcessId = {parent}", "CommandLine");
        // A quoted path is tried first, since it may contain spaces. Otherwise the first unquoted
        // token ending in .pbip is used.
        var match = cmd is null ? null : Regex.Match(cmd, @"""([^""]+\.pbip)""|(\S+\.pbip)", RegexOptions.IgnoreCase);
        return match is { Success: true } ? FromPath(match.Groups[1].Success ? match.Groups[1].Value : match.Groups[2].Value) : null;
    }

    public static ReportLocation Locate(string server)
    {
        try
        {
            // The server must end in ":port", e.g. "localhost:54321" gives 54321. Off Windows,
            // everything is null.
            var m = Regex.Match(server, @":(\d+)$");
            if (!m.Success || !OperatingSystem.IsWindows()) return new(null, null, null);

            var pid = ListeningPid(int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture));
            if (pid is null) return new(null, null, null);
            // The bridge is asked under the pid of the listener's parent process.
            var parent = Wmi($"SELECT ParentProcessId FROM Win32_Process WHERE ProcessId = {pid}", "ParentProcessId");
            if (parent is null) return new(null, null, null);

            // One ask, and it answers the two questions any of this turns on:
            // which report Desktop has loaded, and whether there are unsaved changes.
            var state = DesktopBridge.GetState(int.Parse(parent, CultureInfo.InvariantCulture));

            // Only a .pbip path is used. Any other file falls through to the command line.
            var dir = state?.FilePath is { } p && p.EndsWith(".pbip", StringComparison.OrdinalIgnoreCase)
                ? FromPath(p)
                : null;
            // state is non-null here, since dir was derived from it.
            if (dir is not null) return new(dir, state!.HasUnsavedChanges, "Desktop Bridge");

            // The bridge is absent, or it has answered without a usable path. Ask the
            // process instead: what it was *started with*. The bridge's unsaved-changes
            // answer, if there was one, is still passed on.
            var fromCmd = FromCommandLine(parent);
            // Definition may be null. UnsavedChanges is null only when the bridge gave no answer.
            return new(fromCmd, state?.HasUnsavedChanges, "Desktop command line");
        }
        catch (Exception) { return new(null, null, null); }
    }

    static int? ListeningPid(int port)
    {
        // Output is read to the end before waiting, so a full output buffer cannot stall the
        // process. Only IPv4 loopback LISTENING lines match.
        var psi = new ProcessStartInfo("netstat", "-ano -p TCP") { RedirectStandardOutput = true, UseShellExecute = false, CreateNoWindow = true };
        using var p = Process.Start(psi)!;
        var output = p.StandardOutput.ReadToEnd();
        p.WaitForExit(5000);
        var m = Regex.Match(output, $@"TCP\s+127\.0\.0\.1:{port}\s+\S+\s+LISTENING\s+(\d+)");
        return m.Success ? int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture) : null;
    }

    [SupportedOSPlatform("windows")]
    static string? Wmi(string query, string property)
    {
        using var s = new ManagementObjectSearcher(query);
        // Only the first result is used. With no result, the value is null.
        foreach (var o in s.Get()) return o[property]?.ToString();
        return null;
    }
}
