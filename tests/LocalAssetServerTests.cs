using System.IO;
using System.Net.Sockets;
using System.Text;
using Xunit;

namespace PlanetaryShapeWars.Desktop.Tests;

public sealed class LocalAssetServerTests
{
    [Fact]
    public void ServesFilesOfItsFolderAndNothingElse()
    {
        // A random folder keeps runs apart; secret.txt sits one level above the served folder.
        var root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()));
        var webFolder = root.CreateSubdirectory("web");
        try
        {
            File.WriteAllText(Path.Combine(webFolder.FullName, "index.html"), "<title>game</title>");
            File.WriteAllText(Path.Combine(webFolder.FullName, "main game.js"), "start();");
            File.WriteAllText(Path.Combine(root.FullName, "secret.txt"), "outside");

            using var server = new LocalAssetServer(webFolder.FullName);

            // The query must be ignored and the empty path must map to index.html.
            var index = Get(server, "/?test=1");
            Assert.StartsWith("HTTP/1.1 200 OK\r\n", index);
            Assert.Contains("Content-Type: text/html", index);
            Assert.EndsWith("\r\n\r\n<title>game</title>", index);

            // The space in the name checks that the target is unescaped.
            Assert.Contains("Content-Type: text/javascript", Get(server, "/main%20game.js"));
            Assert.StartsWith("HTTP/1.1 404 Not Found\r\n", Get(server, "/missing.png"));
            // Escaped dots must still be caught by the containment check.
            Assert.StartsWith("HTTP/1.1 404 Not Found\r\n", Get(server, "/%2E%2E/secret.txt"));
        }
        finally
        {
            root.Delete(recursive: true);
        }
    }

    private static string Get(LocalAssetServer server, string target)
    {
        using var client = new TcpClient("127.0.0.1", server.Port);
        var stream = client.GetStream();
        var request = Encoding.ASCII.GetBytes($"GET {target} HTTP/1.1\r\nHost: 127.0.0.1:{server.Port}\r\n\r\n");
        stream.Write(request, 0, request.Length);
        // ReadToEnd returns because the server closes the connection after each answer.
        return new StreamReader(stream, Encoding.UTF8).ReadToEnd();
    }
}
