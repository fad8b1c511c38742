/*
 * Serves a loopback HTTP endpoint, started on the first Wrap call, that fetches the URL given in
 * its u parameter through Site.Raw and returns the result. URLs outside Site.Base get a 403.
 * Playlist responses are rewritten so their key URIs and vod_pl.php links loop back through the
 * same endpoint.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace MideTro;

/// <summary>
/// Boucle locale qui relaie vers le site les playlists et les clés de
/// déchiffrement que VLC ne sait pas demander lui-même.
/// </summary>
public static class KeyProxy
{
    static TcpListener? _server;
    static int _port;

    /// <summary>
    /// Encodes the whole target URL so its own query string survives as the single u value.
    /// </summary>
    public static string Wrap(string url)
    {
        Start();
        return $"http://127.0.0.1:{_port}/p?u={Uri.EscapeDataString(url)}";
    }

    static void Start()
    {
        if (_server != null) return;
        // Port 0 makes the OS choose a free port, which is read back from the bound endpoint.
        _server = new TcpListener(IPAddress.Loopback, 0);
        _server.Start();
        _port = ((IPEndPoint)_server.LocalEndpoint).Port;
        _ = Task.Run(async () =>
        {
            while (true)
            {
                var client = await _server.AcceptTcpClientAsync();
                _ = Task.Run(() => Serve(client));
            }
        });
    }

    static async Task Serve(TcpClient client)
    {
        using var _ = client;
        await using var stream = client.GetStream();
        try
        {
            using var r = new StreamReader(stream, Encoding.ASCII, true, -1, true);
            string line = await r.ReadLineAsync() ?? "";
            // Headers are read and discarded up to the blank line that ends the request.
            while (!string.IsNullOrEmpty(await r.ReadLineAsync())) { }
            var target = line.Split(' ').ElementAtOrDefault(1) ?? "";
            int i = target.IndexOf("?u=", StringComparison.Ordinal);
            // A missing u parameter yields an empty URL, which then fails the prefix check.
            string url = i < 0 ? "" : Uri.UnescapeDataString(target[(i + 3)..]);
            // The trailing slash stops a host that merely begins with Site.Base from passing.
            if (!url.StartsWith(Site.Base + "/", StringComparison.Ordinal))
            {
                await Reply(stream, 403, Array.Empty<byte>(), "text/plain");
                return;
            }
            var (status, body, type) = await Site.Raw(url);
            // Only successful bodies that start with #EXTM3U are treated as playlists.
            if (status == 200 && Encoding.ASCII.GetString(body, 0, Math.Min(7, body.Length)) == "#EXTM3U")
                body = Encoding.UTF8.GetBytes(Rewrite(Encoding.UTF8.GetString(body), url));
            await Reply(stream, status, body, type);
        }
        catch (Exception e) { Ui.Log("relais: " + e.Message); }
    }

    static string Rewrite(string playlist, string source)
    {
        var baseUri = new Uri(source);
        return string.Join('\n', playlist.Split('\n').Select(raw =>
        {
            string line = raw.TrimEnd('\r');
            if (line.StartsWith("#EXT-X-KEY", StringComparison.Ordinal))
            {
                // The quoted key URI is resolved against the playlist URL and replaced by its
                // wrapped form.
                var m = Regex.Match(line, "URI=\"([^\"]*)\"");
                return m.Success
                    ? line.Replace(m.Groups[1].Value, Wrap(new Uri(baseUri, m.Groups[1].Value).ToString()))
                    : line;
            }
            if (line.Length == 0 || line[0] == '#') return line;
            string absolute = new Uri(baseUri, line).ToString();
            // Other entries are made absolute, and only vod_pl.php links are wrapped back through
            // the relay.
            return absolute.Contains("vod_pl.php", StringComparison.Ordinal) ? Wrap(absolute) : absolute;
        }));
    }

    static async Task Reply(Stream stream, int status, byte[] body, string type)
    {
        string head = $"HTTP/1.1 {status} OK\r\nContent-Type: {type}\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n";
        await stream.WriteAsync(Encoding.ASCII.GetBytes(head));
        await stream.WriteAsync(body);
    }
}
