// Stand-in for the maker's licence and update server: plain HTTP on 127.0.0.1 at the port that it is
// given. It holds no licences and grants no trials, so it refuses every licence request (Expired),
// and it answers the version request with the newest version that it was started with.
// Use: LicenceServer PORT NEWEST_VERSION
using System.Net;
using System.Text;

if (args.Length < 2)
{
    Console.Error.WriteLine("usage: LicenceServer PORT NEWEST_VERSION");
    return 2;
}
using (new LicenceServer(int.Parse(args[0]), args[1]))
{
    Console.WriteLine("licence server on 127.0.0.1:" + args[0] + ", newest version " + args[1]);
    Thread.Sleep(Timeout.Infinite);
}
return 0;

public sealed class LicenceServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly string _newest;

    public LicenceServer(int port, string newestVersion)
    {
        _newest = newestVersion;
        _listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        _listener.Start();
        new Thread(Serve) { IsBackground = true }.Start();
    }

    public void Dispose() => _listener.Close();

    private void Serve()
    {
        while (true)
        {
            try
            {
                HttpListenerContext c = _listener.GetContext();
                string path = c.Request.Url!.AbsolutePath.Trim('/');
                string? body = path == "licence" ? "{\"state\":\"Expired\"}"
                    : path == "version" ? "{\"version\":\"" + _newest + "\"}"
                    : null;
                c.Response.StatusCode = body == null ? 404 : 200;
                c.Response.ContentType = "application/json";
                c.Response.OutputStream.Write(Encoding.UTF8.GetBytes(body ?? ""));
                c.Response.Close();
                Console.WriteLine("licence server: " + c.Request.Url.PathAndQuery + " -> " + c.Response.StatusCode + " " + body);
            }
            // Closing the listener also ends a request it is still answering; a client that
            // hangs up only ends its own request.
            catch (Exception)
            {
                if (!_listener.IsListening)
                {
                    return;
                }
            }
        }
    }
}
