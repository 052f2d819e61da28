// Stand-in for one WiZ light: it answers the WiZ local protocol (JSON over UDP port 38899) on the
// loopback address that it is given, from a light state that it keeps.
// Use: WizBulb ADDRESS MODULE MAC, such as WizBulb 127.0.0.2 ESP01_SHRGB1C_31 a8bb50000002
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;

// Serves one light until the process is killed: a background thread answers each UDP datagram on
// the given address and port 38899, giving registration, getPilot, setPilot and getSystemConfig a
// JSON reply, any other method an error, and unparsable or non-object datagrams no reply. setPilot
// checks every range before it changes anything, and keeps one colour mode by clearing the others.
// Requests counts the replies sent, so a test can see that polling has stopped.
if (args.Length < 3)
{
    Console.Error.WriteLine("usage: WizBulb ADDRESS MODULE MAC");
    return 2;
}
using (new WizBulb(args[0], args[1], args[2]))
{
    Console.WriteLine("light " + args[2] + " (" + args[1] + ") on " + args[0] + ":" + WizBulb.Port);
    Thread.Sleep(Timeout.Infinite);
}
return 0;

public sealed class WizBulb : IDisposable
{
    public const int Port = 38899;

    private readonly UdpClient _udp;
    private readonly string _module;
    private readonly string _mac;
    private readonly object _lock = new();
    private int _requests;

    // One colour mode at a time: temp, or r/g/b, or a scene.
    private bool _on = true;
    private int _dimming = 100;
    private int _temp = 2700;
    private int[]? _rgb;
    private int _scene;

    public WizBulb(string address, string module, string mac)
    {
        _module = module;
        _mac = mac;
        _udp = new UdpClient(new IPEndPoint(IPAddress.Parse(address), Port));
        new Thread(Serve) { IsBackground = true }.Start();
    }

    // Requests answered so far.
    public int Requests => Volatile.Read(ref _requests);

    public void Dispose() => _udp.Dispose();

    private void Serve()
    {
        while (true)
        {
            IPEndPoint from = new(IPAddress.Any, 0);
            byte[] data;
            try { data = _udp.Receive(ref from); }
            catch (Exception) { return; }

            JsonObject? request;
            try { request = JsonNode.Parse(data) as JsonObject; }
            catch (Exception) { continue; }
            if (request == null) continue;

            string method = request["method"]?.GetValue<string>() ?? "";
            JsonObject reply = new() { ["method"] = method, ["env"] = "pro" };
            lock (_lock) Answer(method, request["params"] as JsonObject ?? new JsonObject(), reply);
            string text = reply.ToJsonString();
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            try { _udp.Send(bytes, bytes.Length, from); }
            catch (Exception) { return; }
            Interlocked.Increment(ref _requests);
            Console.WriteLine(_mac + " to " + from + ": " + text);
        }
    }

    private void Answer(string method, JsonObject p, JsonObject reply)
    {
        switch (method)
        {
            case "registration":
                reply["result"] = new JsonObject { ["mac"] = _mac, ["success"] = true };
                break;
            case "getPilot":
                JsonObject pilot = new() { ["mac"] = _mac, ["rssi"] = -55, ["state"] = _on, ["sceneId"] = _scene, ["dimming"] = _dimming };
                if (_temp > 0) pilot["temp"] = _temp;
                if (_rgb != null) { pilot["r"] = _rgb[0]; pilot["g"] = _rgb[1]; pilot["b"] = _rgb[2]; }
                reply["result"] = pilot;
                break;
            case "setPilot":
                string? bad = OutOfRange(p, "dimming", 10, 100) ?? OutOfRange(p, "temp", 2200, 6500)
                    ?? OutOfRange(p, "r", 0, 255) ?? OutOfRange(p, "g", 0, 255) ?? OutOfRange(p, "b", 0, 255);
                if (bad != null)
                {
                    reply["error"] = new JsonObject { ["code"] = -32602, ["message"] = bad };
                    break;
                }
                if (p["state"] != null) _on = p["state"]!.GetValue<bool>();
                if (p["dimming"] != null) _dimming = (int)p["dimming"]!;
                if (p["temp"] != null) { _temp = (int)p["temp"]!; _rgb = null; _scene = 0; }
                if (p["r"] != null || p["g"] != null || p["b"] != null)
                {
                    int[] old = _rgb ?? new int[3];
                    _rgb = new[] { (int?)p["r"] ?? old[0], (int?)p["g"] ?? old[1], (int?)p["b"] ?? old[2] };
                    _temp = 0;
                    _scene = 0;
                }
                if (p["sceneId"] != null) { _scene = (int)p["sceneId"]!; _temp = 0; _rgb = null; }
                reply["result"] = new JsonObject { ["success"] = true };
                break;
            case "getSystemConfig":
                reply["result"] = new JsonObject { ["mac"] = _mac, ["moduleName"] = _module };
                break;
            default:
                reply["error"] = new JsonObject { ["code"] = -32601, ["message"] = "Method not found" };
                break;
        }
    }

    private static string? OutOfRange(JsonObject p, string key, int low, int high)
    {
        int? v = (int?)p[key];
        return v < low || v > high ? key + " " + v + " is out of range " + low + " to " + high : null;
    }
}
