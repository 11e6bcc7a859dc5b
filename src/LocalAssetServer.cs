using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace PlanetaryShapeWars.Desktop;

/// <summary>
/// Serves the files of one folder over HTTP on 127.0.0.1. A TcpListener is used rather than
/// HttpListener because http.sys refuses a 127.0.0.1 prefix to a user without administrator rights.
/// </summary>
internal sealed class LocalAssetServer : IDisposable
{
    private static readonly Dictionary<string, string> ContentTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        [".html"] = "text/html; charset=utf-8",
        [".htm"] = "text/html; charset=utf-8",
        [".js"] = "text/javascript; charset=utf-8",
        [".mjs"] = "text/javascript; charset=utf-8",
        [".css"] = "text/css; charset=utf-8",
        [".json"] = "application/json; charset=utf-8",
        [".png"] = "image/png",
        [".jpg"] = "image/jpeg",
        [".jpeg"] = "image/jpeg",
        [".gif"] = "image/gif",
        [".svg"] = "image/svg+xml",
        [".webp"] = "image/webp",
        [".ico"] = "image/x-icon",
        [".woff"] = "font/woff",
        [".woff2"] = "font/woff2",
        [".ttf"] = "font/ttf",
        [".otf"] = "font/otf",
        [".mp3"] = "audio/mpeg",
        [".ogg"] = "audio/ogg",
        [".wav"] = "audio/wav",
        [".wasm"] = "application/wasm",
    };

    private readonly string _rootFolder;
    private readonly TcpListener _listener;

    public LocalAssetServer(string rootFolder)
    {
        _rootFolder = Path.GetFullPath(rootFolder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;

        // Port 0 lets the system pick a free port; listening starts here so Port and Origin hold
        // from the start.
        _listener = new TcpListener(IPAddress.Loopback, 0);
        _listener.Start();
        Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        Origin = "http://127.0.0.1:" + Port;

        _ = AcceptConnectionsAsync();
    }

    public int Port { get; }

    public string Origin { get; }

    private async Task AcceptConnectionsAsync()
    {
        while (true)
        {
            TcpClient client;
            try
            {
                client = await _listener.AcceptTcpClientAsync().ConfigureAwait(false);
            }
            catch
            {
                // Dispose stopped the listener.
                return;
            }

            // Each connection is answered on its own, so a browser's parallel requests don't wait
            // on each other.
            _ = Task.Run(() => ServeAsync(client));
        }
    }

    private async Task ServeAsync(TcpClient client)
    {
        using (client)
        {
            try
            {
                var stream = client.GetStream();
                var reader = new StreamReader(stream, Encoding.ASCII);
                var requestLine = await reader.ReadLineAsync().ConfigureAwait(false);
                // The headers are read to their end so that closing the connection does not reset
                // it before the client has read the answer.
                string? header;
                do
                {
                    header = await reader.ReadLineAsync().ConfigureAwait(false);
                }
                while (!string.IsNullOrEmpty(header));

                var parts = requestLine?.Split(' ');
                if (parts is null || parts.Length < 2)
                {
                    return;
                }

                var filePath = ResolveFile(parts[1]);
                if (filePath is null)
                {
                    await WriteResponseAsync(stream, "404 Not Found", "text/plain; charset=utf-8", Encoding.UTF8.GetBytes("Not Found")).ConfigureAwait(false);
                    return;
                }

                var contentType = ContentTypes.TryGetValue(Path.GetExtension(filePath), out var type)
                    ? type
                    : "application/octet-stream";
                await WriteResponseAsync(stream, "200 OK", contentType, File.ReadAllBytes(filePath)).ConfigureAwait(false);
            }
            catch
            {
                // A client that drops its connection loses only its own request.
            }
        }
    }

    /// <summary>
    /// Maps a request target to a file under the served folder, or null when there is none.
    /// </summary>
    private string? ResolveFile(string target)
    {
        var queryStart = target.IndexOf('?');
        if (queryStart >= 0)
        {
            target = target.Substring(0, queryStart);
        }

        var relativePath = Uri.UnescapeDataString(target).TrimStart('/', '\\');
        if (relativePath.Length == 0)
        {
            relativePath = "index.html";
        }

        try
        {
            var fullPath = Path.GetFullPath(Path.Combine(_rootFolder, relativePath));
            return fullPath.StartsWith(_rootFolder, StringComparison.Ordinal) && File.Exists(fullPath)
                ? fullPath
                : null;
        }
        catch
        {
            // Characters that cannot stand in a path name no file.
            return null;
        }
    }

    private static async Task WriteResponseAsync(Stream stream, string status, string contentType, byte[] body)
    {
        var head = Encoding.ASCII.GetBytes(
            $"HTTP/1.1 {status}\r\n" +
            $"Content-Type: {contentType}\r\n" +
            $"Content-Length: {body.Length}\r\n" +
            "Connection: close\r\n\r\n");
        await stream.WriteAsync(head, 0, head.Length).ConfigureAwait(false);
        await stream.WriteAsync(body, 0, body.Length).ConfigureAwait(false);
    }

    public void Dispose()
    {
        // After Stop the port refuses connections and the accept loop ends.
        _listener.Stop();
    }
}
