/*
 * Writes the client's Server.dat listing one group that holds one server, with the given name,
 * host and port and fixed group, hint and picture entries. The name and host are checked first.
 * The text is joined with CRLF, written as ASCII to a side file and moved over any existing
 * Server.dat.
 */
using System.Text;

namespace Conquer.Launcher;

/// <summary>Generates the stock .NET client's Server.dat selector contract.</summary>
public static class ServerDatFile
{
    public static async Task WriteAsync(
        string clientDirectory,
        string serverName,
        string host,
        ushort port,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(clientDirectory);
        ValidateSingleLineValue(serverName, nameof(serverName));
        ValidateSingleLineValue(host, nameof(host));

        var lines = new[]
        {
            "[Header]",
            "GroupAmount=1",
            "Group1=Group11.swf",
            "GroupHint1=",
            "",
            "[Group1]",
            "ServerAmount=1",
            "",
            "Server1=" + serverName,
            "Ip1=" + host,
            $"Port1={port}",
            "ServerName1=" + serverName,
            "HintWord1=Classic Conquer Online 2.0",
            "Pic1=Group3/server2.swf"
        };
        // Every line, including the last, ends in CRLF.
        var content = string.Join("\r\n", lines) + "\r\n";
        var destination = Path.Combine(clientDirectory, "Server.dat");
        var temporary = destination + ".new";
        // Encoding.ASCII replaces any non-ASCII character, for example in the server name, with
        // '?'.
        await File.WriteAllTextAsync(temporary, content, Encoding.ASCII, cancellationToken);
        File.Move(temporary, destination, overwrite: true);
    }

    private static void ValidateSingleLineValue(string value, string parameterName)
    {
        // Rejecting line breaks and '=' stops a value from starting a new line or key in the
        // generated file.
        if (string.IsNullOrWhiteSpace(value) ||
            value.Contains('\r') ||
            value.Contains('\n') ||
            value.Contains('='))
        {
            throw new ArgumentException(
                "The value must be a non-empty Server.dat field.",
                parameterName);
        }
    }
}
