/*
 * Talks to WiZ lights with JSON datagrams on UDP port 38899, built and read through MiniJson. Call
 * sends one request per attempt from a fresh ephemeral socket and waits for a result or an error.
 * GetPilot, GetModuleName and SetPilot wrap Call, and ParsePilot turns a result into a WizState.
 * Discover broadcasts a registration message. ScanHosts unicasts getPilot to a host list that
 * ExpandRanges or OwnNetworkHosts can produce, and both key the answers by the MAC from
 * NormalizeMac and record counts in the static diagnostic fields. Request ids come from one shared
 * counter.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace GalroRen
{
    /// <summary>
    /// The WiZ local protocol. Plain JSON commands and answers over UDP port 38899 on the local network.
    /// </summary>
    internal static class WizProtocol
    {
        /// <summary>
        /// Every request, broadcast or unicast, is sent to this port. Answers return to the
        /// ephemeral port of the socket that sent it.
        /// </summary>
        public const int Port = 38899;

        /// <summary>
        /// Shared by every request; it starts at 100, so the first id handed out is 101.
        /// </summary>
        private static int _id = 100;
        /// <summary>
        /// Interlocked keeps ids unique even when several threads build requests at once.
        /// </summary>
        private static int NextId() { return Interlocked.Increment(ref _id); }

        /// <summary>
        /// One command: <c>{"method":...,"params":{...}}</c>. The answer is a <c>result</c> object,
        /// or a <c>error</c> object when the light refuses (<see cref="WizException"/>).
        ///
        /// A wait without an answer, or a refusal, is retried once before giving up.
        /// </summary>
        public static Dictionary<string, object> Call(string ip, string method, Dictionary<string, object> parameters, int timeoutMs)
        {
            // The id and method are always present. The params key is left out when parameters is
            // null, rather than sent as an empty object.
            Dictionary<string, object> message = new Dictionary<string, object>();
            message["id"] = NextId();
            message["method"] = method;
            if (parameters != null) message["params"] = parameters;

            byte[] datagram = Encoding.UTF8.GetBytes(MiniJson.Write(message));

            IPAddress address;
            // Only a literal address is accepted; a host name is not resolved, and the call fails
            // before any datagram is sent.
            if (!IPAddress.TryParse(ip, out address)) throw new WizException("bad address " + ip);

            // This is replaced whenever a light refuses. After two failed attempts the caller
            // therefore sees the latest refusal, or the no-answer error if no light refused.
            WizException last = new WizException("no answer from " + ip);
            // Two attempts, each with its own socket and its own deadline window of timeoutMs.
            for (int attempt = 0; attempt < 2; attempt++)
            {
                // Binds to any local address on a port the system picks, and is disposed after
                // each attempt.
                using (UdpClient client = new UdpClient(new IPEndPoint(IPAddress.Any, 0)))
                {
                    client.Client.ReceiveTimeout = timeoutMs;
                    client.Send(datagram, datagram.Length, new IPEndPoint(address, Port));

                    // A reply that does not parse to an object is skipped, so the loop keeps
                    // listening until this deadline instead of returning on the first datagram.
                    DateTime deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
                    while (DateTime.UtcNow < deadline)
                    {
                        IPEndPoint from = new IPEndPoint(IPAddress.Any, 0);
                        byte[] reply;
                        // A receive timeout surfaces as SocketException and ends this attempt.
                        try { reply = client.Receive(ref from); }
                        catch (SocketException) { break; }

                        Dictionary<string, object> parsed = MiniJson.AsObject(MiniJson.Parse(Encoding.UTF8.GetString(reply)));
                        if (parsed == null) continue;

                        object error = MiniJson.Get(parsed, "error");
                        // An error answer ends this attempt at once and moves on to the retry.
                        if (error != null) { last = new WizException("light refused: " + MiniJson.Write(error)); break; }

                        // A reply without a result object still counts as success and yields an
                        // empty dictionary, never null.
                        return MiniJson.AsObject(MiniJson.Get(parsed, "result")) ?? new Dictionary<string, object>();
                    }
                }
            }

            // Reached only after both attempts have failed.
            throw last;
        }

        /// <summary>The light's current state - power, dimming, colour temperature and colour.</summary>
        public static WizState GetPilot(string ip)
        {
            // Sends an empty params object rather than omitting it, with 1200 ms per attempt.
            return ParsePilot(Call(ip, "getPilot", new Dictionary<string, object>(), 1200));
        }

        /// <summary>The module name, or empty when the light does not answer.</summary>
        public static string GetModuleName(string ip)
        {
            // Any failure, including a bad address or a refusal, becomes an empty string, so a
            // silent light looks the same as one with no module name.
            try { return MiniJson.GetString(Call(ip, "getSystemConfig", new Dictionary<string, object>(), 1200), "moduleName") ?? ""; }
            catch (Exception) { return ""; }
        }

        /// <summary>
        /// Set some of the light's settings. Only the keys named in <paramref name="parameters"/> are
        /// changed.
        /// </summary>
        public static void SetPilot(string ip, Dictionary<string, object> parameters)
        {
            // Uses a longer 1500 ms window per attempt than the read calls.
            Dictionary<string, object> result = Call(ip, "setPilot", parameters, 1500);
            // A missing success key counts as accepted; only an explicit false throws.
            if (result.ContainsKey("success") && !MiniJson.GetBool(result, "success", true))
                throw new WizException("light did not accept the command");
        }

        /// <summary>
        /// Null input returns a fresh WizState untouched. Missing keys fall back to defaults:
        /// dimming to 100, temp, scene and rssi to 0, and mac to empty.
        /// </summary>
        internal static WizState ParsePilot(Dictionary<string, object> r)
        {
            WizState s = new WizState();
            if (r == null) return s;
            s.On = MiniJson.GetBool(r, "state", false);
            s.Dimming = MiniJson.GetInt(r, "dimming", 100);
            s.Temp = MiniJson.GetInt(r, "temp", 0);
            s.SceneId = MiniJson.GetInt(r, "sceneId", 0);
            s.Rssi = MiniJson.GetInt(r, "rssi", 0);
            s.Mac = MiniJson.GetString(r, "mac") ?? "";
            // HasRgb is set when any one channel key is present, and absent channels then read as
            // 0, so {"r":255} gives 255, 0, 0.
            if (r.ContainsKey("r") || r.ContainsKey("g") || r.ContainsKey("b"))
            {
                s.HasRgb = true;
                s.R = MiniJson.GetInt(r, "r", 0);
                s.G = MiniJson.GetInt(r, "g", 0);
                s.B = MiniJson.GetInt(r, "b", 0);
            }
            return s;
        }

        /// <summary>
        /// Builds a map from alternating key and value arguments: Params("a", 1, "b", true) gives
        /// a→1 and b→true. An odd trailing argument is ignored, a repeated key keeps its last
        /// value, and a key that is not a string throws InvalidCastException.
        /// </summary>
        internal static Dictionary<string, object> Params(params object[] pairs)
        {
            Dictionary<string, object> map = new Dictionary<string, object>();
            for (int i = 0; i + 1 < pairs.Length; i += 2) map[(string)pairs[i]] = pairs[i + 1];
            return map;
        }

        /// <summary>
        /// The limited broadcast plus the directed broadcast of every IPv4 network this processor is on,
        /// computed from each adapter's own address and mask.
        /// </summary>
        private static List<IPAddress> BroadcastTargets()
        {
            List<IPAddress> targets = new List<IPAddress>();
            targets.Add(IPAddress.Broadcast);
            // If reading the adapters fails, the targets gathered so far are kept, and the list
            // always holds at least the limited broadcast.
            try
            {
                foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
                {
                    // Adapters that are down, and loopback adapters, are skipped.
                    if (nic.OperationalStatus != OperationalStatus.Up || nic.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                    foreach (UnicastIPAddressInformation ua in nic.GetIPProperties().UnicastAddresses)
                    {
                        if (ua.Address.AddressFamily != AddressFamily.InterNetwork || ua.IPv4Mask == null) continue;
                        byte[] ip = ua.Address.GetAddressBytes();
                        byte[] mask = ua.IPv4Mask.GetAddressBytes();
                        byte[] bcast = new byte[4];
                        for (int i = 0; i < 4; i++) bcast[i] = (byte)(ip[i] | (mask[i] ^ 255));
                        IPAddress candidate = new IPAddress(bcast);
                        // Two addresses on one subnet give the same broadcast, so it is added only
                        // once.
                        if (!targets.Contains(candidate)) targets.Add(candidate);
                    }
                }
            }
            catch (Exception) { }
            return targets;
        }

        /// <summary>
        /// Find the lights that answer a registration message sent to every broadcast address of
        /// this processor's networks and to each address in <paramref name="extra"/>. Every answer
        /// that carries a MAC is kept, one entry per light.
        /// </summary>
        public static List<WizFound> Discover(List<string> extra, int waitMs)
        {
            // Keyed by normalized MAC. A light that answers several targets, or both bursts, is
            // kept once, with the address of its latest answer.
            Dictionary<string, WizFound> found = new Dictionary<string, WizFound>();

            Dictionary<string, object> subscribe = new Dictionary<string, object>();
            subscribe["method"] = "registration";
            subscribe["id"] = NextId();
            // Fixed parameter values; only the MAC in the reply and the reply's sender address are
            // used.
            subscribe["params"] = Params(
                "phoneMac", "AAAAAAAAAAAA",
                "register", false,
                "phoneIp", "1.2.3.4",
                "id", "1"
            );
            byte[] datagram = Encoding.UTF8.GetBytes(MiniJson.Write(subscribe));

            try
            {
                // One socket both sends and receives, so answers come back to its ephemeral port.
                using (UdpClient client = new UdpClient(new IPEndPoint(IPAddress.Any, 0)))
                {
                    // Needed before sending to a broadcast address. Without it, those sends fail
                    // and the catch below silently drops them.
                    client.EnableBroadcast = true;

                    // Aim at every broadcast address of every IPv4 network this processor is on,
                    // and at the extra addresses too. The datagram goes out twice, in case the
                    // first copy is lost.
                    for (int burst = 0; burst < 2; burst++)
                    {
                        // Targets are recomputed on each burst. A failed send to one target is
                        // ignored, so the rest still go out.
                        foreach (IPAddress target in BroadcastTargets())
                        {
                            try { client.Send(datagram, datagram.Length, new IPEndPoint(target, Port)); }
                            catch (Exception) { }
                        }

                        // Extra entries that are not literal addresses are skipped without error.
                        foreach (string one in extra)
                        {
                            IPAddress address;
                            if (IPAddress.TryParse(one, out address))
                            {
                                try { client.Send(datagram, datagram.Length, new IPEndPoint(address, Port)); }
                                catch (Exception) { }
                            }
                        }

                        // Only the gap between the two bursts sleeps; replies arriving during it
                        // wait in the socket buffer.
                        if (burst == 0) Thread.Sleep(400);
                    }

                    // The listening window starts after both bursts, so the whole call takes
                    // roughly 400 ms plus waitMs.
                    DateTime deadline = DateTime.UtcNow.AddMilliseconds(waitMs);
                    while (true)
                    {
                        // The receive timeout is reset to the remaining time on each pass, so the
                        // last receive ends near the deadline. The loop stops at zero or less,
                        // because a ReceiveTimeout of 0 would wait with no limit.
                        int left = (int)(deadline - DateTime.UtcNow).TotalMilliseconds;
                        if (left <= 0) break;
                        client.Client.ReceiveTimeout = left;

                        IPEndPoint from = new IPEndPoint(IPAddress.Any, 0);
                        byte[] reply;
                        try { reply = client.Receive(ref from); }
                        catch (SocketException) { break; }

                        try
                        {
                            // A malformed reply is dropped by the catch below, and one whose
                            // result has no mac is skipped.
                            Dictionary<string, object> top = MiniJson.AsObject(MiniJson.Parse(Encoding.UTF8.GetString(reply)));
                            Dictionary<string, object> result = MiniJson.AsObject(MiniJson.Get(top, "result"));
                            string mac = MiniJson.GetString(result, "mac");
                            if (string.IsNullOrEmpty(mac)) continue;
                            WizFound f = new WizFound();
                            // The address comes from the datagram's sender, not from the payload.
                            f.Ip = from.Address.ToString();
                            f.Mac = NormalizeMac(mac);
                            found[f.Mac] = f;
                        }
                        catch (Exception) { }
                    }
                }
            }
            catch (Exception) { }

            // Recorded even when the search failed and found nothing.
            LastBroadcastFound = found.Count;
            return new List<WizFound>(found.Values);
        }

        internal static string DescribeNetworks()
        {
            StringBuilder sb = new StringBuilder();
            try
            {
                foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (nic.OperationalStatus != OperationalStatus.Up || nic.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                    foreach (UnicastIPAddressInformation ua in nic.GetIPProperties().UnicastAddresses)
                    {
                        if (ua.Address.AddressFamily != AddressFamily.InterNetwork || ua.IPv4Mask == null) continue;
                        byte[] mask = ua.IPv4Mask.GetAddressBytes();
                        int bits = 0;
                        // Counts the set bits across all four bytes, so the prefix length is the
                        // total number of ones.
                        foreach (byte b in mask) for (int i = 7; i >= 0; i--) if ((b & (1 << i)) != 0) bits++;
                        if (sb.Length > 0) sb.Append(", ");
                        sb.Append(ua.Address + "/" + bits);
                    }
                }
            }
            catch (Exception) { }
            // Returns "none reported" when no address qualified or reading the adapters failed
            // before any was added.
            return sb.Length > 0 ? sb.ToString() : "none reported";
        }

        /// <summary>
        /// Ask every address in <paramref name="hosts"/> for its state, in two passes, and return the
        /// lights that answered, one per MAC. An address that already answered is not asked again in
        /// the second pass.
        /// </summary>
        public static List<WizFound> ScanHosts(List<string> hosts, int waitMs)
        {
            // Results are keyed by normalized MAC, as in Discover. asked holds the addresses that
            // have already answered.
            Dictionary<string, WizFound> found = new Dictionary<string, WizFound>();
            HashSet<string> asked = new HashSet<string>();
            // Recorded before any work, so it shows the list size even when nothing is sent; null
            // counts as 0.
            LastScanned = hosts == null ? 0 : hosts.Count;
            if (hosts == null || hosts.Count == 0) { LastScanFound = 0; return new List<WizFound>(); }

            Dictionary<string, object> query = new Dictionary<string, object>();
            query["method"] = "getPilot";
            query["id"] = NextId();
            query["params"] = new Dictionary<string, object>();
            byte[] datagram = Encoding.UTF8.GetBytes(MiniJson.Write(query));

            try
            {
                using (UdpClient client = new UdpClient(new IPEndPoint(IPAddress.Any, 0)))
                {
                    // A 256 KiB receive buffer lets replies to a long run of sends queue up while
                    // sending continues.
                    client.Client.ReceiveBufferSize = 262144;
                    for (int pass = 0; pass < 2; pass++)
                    {
                        int sent = 0;
                        foreach (string text in hosts)
                        {
                            IPAddress target;
                            // Skips hosts that answered in the first pass, and any entry that is
                            // not a literal address. The match is on the text against the sender's
                            // address string.
                            if (asked.Contains(text) || !IPAddress.TryParse(text, out target)) continue;
                            try { client.Send(datagram, datagram.Length, new IPEndPoint(target, Port)); }
                            catch (Exception) { }
                            // Pauses 15 ms after every 40 datagrams. A list of 254 hosts gets six
                            // pauses, about 90 ms in all.
                            if (++sent % 40 == 0) Thread.Sleep(15);
                        }

                        // Splits waitMs into two fifths for the first pass and the rest for the
                        // second. 1000 gives 400 then 600 ms, and the integer split always sums to
                        // waitMs.
                        int wait = pass == 0 ? waitMs * 2 / 5 : waitMs - waitMs * 2 / 5;
                        DateTime deadline = DateTime.UtcNow.AddMilliseconds(wait);
                        while (true)
                        {
                            // Same remaining-time handling as in Discover, so a zero timeout is
                            // never set.
                            int left = (int)(deadline - DateTime.UtcNow).TotalMilliseconds;
                            if (left <= 0) break;
                            client.Client.ReceiveTimeout = left;
                            IPEndPoint from = new IPEndPoint(IPAddress.Any, 0);
                            byte[] reply;
                            try { reply = client.Receive(ref from); }
                            catch (SocketException) { break; }

                            try
                            {
                                Dictionary<string, object> top = MiniJson.AsObject(MiniJson.Parse(Encoding.UTF8.GetString(reply)));
                                Dictionary<string, object> r = MiniJson.AsObject(MiniJson.Get(top, "result"));
                                string mac = MiniJson.GetString(r, "mac");
                                if (string.IsNullOrEmpty(mac)) continue;
                                WizFound f = new WizFound();
                                f.Ip = from.Address.ToString();
                                f.Mac = NormalizeMac(mac);
                                // An answer to a first-pass request that arrives during the second
                                // pass is still counted.
                                found[f.Mac] = f;
                                // Records the sender so the second pass does not ask it again.
                                asked.Add(f.Ip);
                            }
                            catch (Exception) { }
                        }
                    }
                }
            }
            catch (Exception) { }

            LastScanFound = found.Count;
            return new List<WizFound>(found.Values);
        }

        private static uint ToUint(IPAddress a)
        {
            byte[] b = a.GetAddressBytes();
            return ((uint)b[0] << 24) | ((uint)b[1] << 16) | ((uint)b[2] << 8) | b[3];
        }

        /// <summary>
        /// The inverse of ToUint, giving dotted decimal text.
        /// </summary>
        private static string FromUint(uint v)
        {
            return ((v >> 24) & 255) + "." + ((v >> 16) & 255) + "." + ((v >> 8) & 255) + "." + (v & 255);
        }

        /// <summary>Append every host of an inclusive numeric span, without duplicates and up to the cap.</summary>
        private static void AddSpan(List<string> hosts, HashSet<string> seen, uint first, uint last, int max)
        {
            // Stops once the list reaches max, even partway through a span. Addresses already in
            // seen are skipped, but the walk still advances past them.
            for (uint v = first; v <= last && hosts.Count < max; v++)
            {
                string h = FromUint(v);
                if (seen.Add(h)) hosts.Add(h);
                // Without this check, v++ at the top address would wrap to 0 and the loop would
                // not end.
                if (v == uint.MaxValue) break;
            }
        }

        /// <summary>
        /// Expand the searched-range text into hosts, at most <paramref name="max"/> of them.
        ///
        /// A range is one of <c>w.x.y.z/bits</c> (CIDR, /16 to /32), <c>w.x.y.z-end</c> or
        /// <c>…-fourthoctet</c> (at most 4096 addresses apart), or a single address, and several may
        /// share one line, separated by spaces, commas, semicolons, tabs or line endings. A range that
        /// does not parse expands to nothing. A CIDR range leaves out its network and broadcast
        /// addresses unless it is /31 or /32.
        /// </summary>
        public static List<string> ExpandRanges(string text, int max)
        {
            List<string> hosts = new List<string>();
            HashSet<string> seen = new HashSet<string>();

            // Null text is treated as empty and yields an empty list.
            string[] parts = (text ?? "").Split(new char[] { ',', ';', ' ', '\r', '\n', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string part in parts)
            {
                IPAddress address;
                int slash = part.IndexOf('/');
                // A slash at index 0 is not treated as CIDR. Such a part falls through to the dash
                // and single-address checks instead.
                if (slash > 0)
                {
                    if (!IPAddress.TryParse(part.Substring(0, slash), out address) || address.AddressFamily != AddressFamily.InterNetwork) continue;
                    int bits;
                    // /16 is the widest prefix accepted, which caps one range at 65534 hosts.
                    if (!int.TryParse(part.Substring(slash + 1), out bits) || bits < 16 || bits > 32) continue;
                    uint mask = uint.MaxValue << (32 - bits);
                    uint network = ToUint(address) & mask;
                    uint broadcast = network | ~mask;
                    // /31 and /32 keep every address: /31 gives both addresses and /32 gives the
                    // one address.
                    AddSpan(hosts, seen, bits >= 31 ? network : network + 1, bits >= 31 ? broadcast : broadcast - 1, max);
                }
                else
                {
                    int dash = part.IndexOf('-');
                    if (dash > 0)
                    {
                        string first = part.Substring(0, dash);
                        if (!IPAddress.TryParse(first, out address) || address.AddressFamily != AddressFamily.InterNetwork) continue;
                        uint start = ToUint(address);
                        string tail = part.Substring(dash + 1);
                        uint end;
                        int octet;
                        if (tail.IndexOf('.') < 0 && int.TryParse(tail, out octet) && octet >= 0 && octet <= 255)
                            end = (start & 0xFFFFFF00) | (uint)octet;
                        else if (IPAddress.TryParse(tail, out address) && address.AddressFamily == AddressFamily.InterNetwork)
                            end = ToUint(address);
                        else continue;
                        // Reversed spans, and spans more than 4096 apart, are dropped whole rather
                        // than truncated.
                        if (end < start || end - start > 4096) continue;
                        AddSpan(hosts, seen, start, end, max);
                    }
                    else if (IPAddress.TryParse(part, out address) && address.AddressFamily == AddressFamily.InterNetwork && seen.Add(part))
                    {
                        // The condition above has already recorded the text in seen, so a repeated
                        // single address is added only once.
                        hosts.Add(part);
                    }
                }
                // Parts after the cap is reached are ignored.
                if (hosts.Count >= max) break;
            }
            return hosts;
        }

        /// <summary>
        /// Every host of the IPv4 networks this processor is on, taken from each adapter's address
        /// and mask, at most <paramref name="max"/> of them. Loopback and link-local addresses are
        /// skipped.
        /// </summary>
        public static List<string> OwnNetworkHosts(int max)
        {
            List<string> hosts = new List<string>();
            HashSet<string> seen = new HashSet<string>();
            try
            {
                foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (nic.OperationalStatus != OperationalStatus.Up || nic.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                    foreach (UnicastIPAddressInformation ua in nic.GetIPProperties().UnicastAddresses)
                    {
                        if (ua.Address.AddressFamily != AddressFamily.InterNetwork || ua.IPv4Mask == null) continue;
                        uint ip = ToUint(ua.Address);
                        uint mask = ToUint(ua.IPv4Mask);
                        // Skips 127.x.x.x and 169.254.x.x addresses.
                        if ((ip >> 24) == 127 || (ip >> 16) == 0xA9FE) continue;
                        // A network wider than /22 is swept as the /24 around this address only.
                        if (mask < 0xFFFFFC00) mask = 0xFFFFFF00;
                        uint network = ip & mask;
                        uint broadcast = network | ~mask;
                        AddSpan(hosts, seen, network + 1, broadcast - 1, max);
                    }
                }
            }
            catch (Exception) { }
            return hosts;
        }

        /// <summary>
        /// Keeps only hex digits, lowercased, so "0A-1B:2C" and "0a1b2c" key the same light; null
        /// gives an empty string.
        /// </summary>
        internal static string NormalizeMac(string mac)
        {
            StringBuilder sb = new StringBuilder();
            string raw = mac ?? "";
            for (int i = 0; i < raw.Length; i++)
            {
                char c = raw[i];
                if (Uri.IsHexDigit(c)) sb.Append(char.ToLowerInvariant(c));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Counts from the last broadcast discovery and the last host scan, kept apart so the logs can
        /// tell which one found the lights. These are diagnostics only.
        /// </summary>
        internal static volatile int LastBroadcastFound;
        internal static volatile int LastScanFound;
        /// <summary>
        /// The size of the host list handed to the latest ScanHosts, or 0 for null.
        /// </summary>
        internal static volatile int LastScanned;

        /// <summary>The last search, as text, kept for diagnostics.</summary>
        internal static volatile string LastSearch = "";
    }
}
