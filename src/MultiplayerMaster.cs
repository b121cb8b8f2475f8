namespace JalsaNex;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;

/// <summary>
/// The game's master server and the status query: “\name\value” pairs over UDP,
/// and a TCP list request answered with six bytes per server.
/// </summary>
public static class GameSpy
{
    public const string GameName = "projectigi2r";
    public const string GameKey = "j4F9cY";
    public const int MaxServers = 2048;

    private const int MaxListBytes = 256 * 1024; // ~43,000 servers
    /// <summary>
    /// At most this many status queries wait for an answer at once; the rest go out as earlier ones
    /// finish or time out.
    /// </summary>
    private const int MaxInFlight = 32;

    // Without this, a query to a silent port makes the socket report an
    // unreachable host on the *next* read, and Poll treats that as a wakeup on the
    // socket itself, which then fails with the same error.
    private const int SioUdpConnReset = unchecked((int)0x9800000C);

    /// <summary>Waits up to `timeoutMs` for each step of fetching the master server's list.</summary>
    public static List<IPEndPoint> RequestServerList(string host, int port, int timeoutMs)
    {
        using var tcp = new TcpClient(AddressFamily.InterNetwork);
        // Connect, every write and every read each get their own timeoutMs, so the whole fetch can
        // take several times that.
        var connect = tcp.BeginConnect(host, port, null, null);
        if (!connect.AsyncWaitHandle.WaitOne(timeoutMs))
        {
            throw new TimeoutException("no answer from " + host + ":" + port);
        }
        tcp.EndConnect(connect);

        var stream = tcp.GetStream();
        // A read that runs past this throws IOException instead of returning 0.
        stream.ReadTimeout = timeoutMs;
        stream.WriteTimeout = timeoutMs;

        string challenge = ReadChallenge(stream);
        // The game name is sent twice: once with the validate answer, once with the `\list\cmp`
        // request whose answer ParseServerList reads as six-byte records.
        string request = "\\gamename\\" + GameName + "\\validate\\" +
                         Validate(challenge, GameKey) + "\\final\\\\list\\cmp" +
                         "\\gamename\\" + GameName + "\\final\\";
        byte[] bytes = Encoding.ASCII.GetBytes(request);
        stream.Write(bytes, 0, bytes.Length);

        // A reply longer than the buffer is cut at MaxListBytes and parsed as far as it goes.
        var packet = new byte[MaxListBytes];
        int got = 0;
        // Stops at the `\final\` trailer, at the end of the stream, or when the buffer is full. A
        // list without its trailer is still parsed.
        while (got < packet.Length && !EndsWithFinal(packet, got))
        {
            int n = stream.Read(packet, got, packet.Length - got);
            if (n <= 0)
            {
                break;
            }
            got += n;
        }
        // Only an empty reply is an error.
        if (got == 0)
        {
            throw new InvalidDataException(host + " refused the list request");
        }
        return ParseServerList(packet, got);
    }

    /// <summary>
    /// Reads build up and the whole text is searched again each time, because `\secure\` and its
    /// six characters may arrive split across packets. 8 is the length of `\secure\`.
    /// </summary>
    private static string ReadChallenge(NetworkStream stream)
    {
        var buffer = new byte[512];
        int got = 0;
        while (got < buffer.Length)
        {
            int n = stream.Read(buffer, got, buffer.Length - got);
            if (n <= 0)
            {
                break;
            }
            got += n;
            string text = Encoding.ASCII.GetString(buffer, 0, got);
            int at = text.IndexOf("\\secure\\", StringComparison.Ordinal);
            if (at >= 0 && text.Length >= at + 8 + 6)
            {
                return text.Substring(at + 8, 6);
            }
        }
        throw new InvalidDataException("the master server sent no challenge");
    }

    /// <summary>The validate string the master server demands for its challenge.</summary>
    public static string Validate(string challenge, string key)
    {
        // The table starts as 0..255 in order. The key and then each challenge byte reorder it, so
        // the same challenge and key always give the same answer.
        var table = new byte[256];
        for (int i = 0; i < 256; i++)
        {
            table[i] = (byte)i;
        }

        // Mixing the key into the table.
        int j = 0;
        for (int i = 0; i < 256; i++)
        {
            int index = (j + table[i] + key[i % key.Length]) & 0xff;
            (table[i], table[index]) = (table[index], table[i]);
            j = index;
        }

        byte[] input = Encoding.ASCII.GetBytes(challenge);
        // Rounded up to a multiple of three so Base64 adds no `=`. A six-character challenge gives
        // six bytes and eight Base64 characters.
        var output = new byte[(input.Length + 2) / 3 * 3];
        int a = 0;
        j = 0;
        for (int i = 0; i < input.Length; i++)
        {
            j = (j + input[i] + 1) & 0xff;
            int x = table[j];
            a = (a + x) & 0xff;
            int y = table[a];
            table[a] = (byte)x;
            table[j] = (byte)y;
            output[i] = (byte)(input[i] ^ table[(x + y) & 0xff]);
        }
        return Convert.ToBase64String(output);
    }

    private static bool IsFinal(byte[] data, int at, int length)
    {
        if (length - at < "\\final\\".Length)
        {
            return false;
        }
        for (int i = 0; i < "\\final\\".Length; i++)
        {
            if (data[at + i] != "\\final\\"[i])
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Only a trailer on a six-byte boundary counts, because address and port bytes can hold the
    /// same seven bytes by chance. Five servers then `\final\` is 30 + 7 = 37 bytes, and (37 − 7) %
    /// 6 == 0.
    /// </summary>
    private static bool EndsWithFinal(byte[] data, int length)
    {
        return length >= "\\final\\".Length &&
               (length - "\\final\\".Length) % 6 == 0 &&
               IsFinal(data, length - "\\final\\".Length, length);
    }

    /// <summary>Six bytes per server, then `\final\`.</summary>
    public static List<IPEndPoint> ParseServerList(byte[] data, int length)
    {
        var results = new List<IPEndPoint>();
        var seen = new HashSet<long>();
        // A trailing fragment shorter than six bytes is ignored.
        for (int at = 0; at + 6 <= length; at += 6)
        {
            if (IsFinal(data, at, length))
            {
                break;
            }
            // The port is big-endian: bytes 0x1B, 0x58 give 7000.
            int port = (data[at + 4] << 8) | data[at + 5];
            if (port == 0 || !IsPublicAddress(data[at], data[at + 1]))
            {
                continue;
            }
            // The address fills the upper 32 bits and the port the low 16, so each address and
            // port pair has its own key. Repeats in the list are dropped.
            long key = ((long)BitConverter.ToUInt32(data, at)) << 16 | (uint)port;
            if (!seen.Add(key))
            {
                continue;
            }
            results.Add(new IPEndPoint(
                new IPAddress(new[] { data[at], data[at + 1], data[at + 2], data[at + 3] }),
                port));
            // Only kept entries count toward MaxServers.
            if (results.Count == MaxServers)
            {
                break;
            }
        }
        return results;
    }

    /// <summary>A server that claims loopback or local space is not one.</summary>
    private static bool IsPublicAddress(byte a, byte b)
    {
        // Rejects 0/8, 10/8, 127/8, 224 and up, 169.254/16, 172.16/12, 192.168/16 and 100.64/10.
        if (a == 0 || a >= 224 || a == 10 || a == 127)
        {
            return false;
        }
        return !(a == 169 && b == 254) &&
               !(a == 172 && b >= 16 && b <= 31) &&
               !(a == 192 && b == 168) &&
               !(a == 100 && b >= 64 && b <= 127);
    }

    /// <summary>
    /// Asks every address for its status, keeping up to MaxInFlight out at once,
    /// then asks once more of those that did not answer.
    /// </summary>
    public static void QueryServers(
        IList<IPEndPoint> servers, int timeoutMs, Action<ServerInfo> answered)
    {
        // An address leaves this set only when its reply reached `answered`. Invalid, rejected or
        // timed-out replies keep it here for the second round. Duplicates in `servers` collapse to
        // one.
        var missing = new HashSet<IPEndPoint>(servers);
        QueryRound(servers, timeoutMs, info =>
        {
            missing.Remove(info.QueryAddress);
            answered(info);
        });
        if (missing.Count > 0)
        {
            // The second round reports straight to `answered`. Whatever is still silent after it
            // is given up.
            QueryRound(new List<IPEndPoint>(missing), timeoutMs, answered);
        }
    }

    /// <summary>One solicitation of each address, each waited on for at most `timeoutMs`.</summary>
    private static void QueryRound(IList<IPEndPoint> servers, int timeoutMs,
        Action<ServerInfo> answered)
    {
        byte[] query = Encoding.ASCII.GetBytes("\\status\\");
        var buffer = new byte[2048];
        var pending = new Dictionary<IPEndPoint, PendingReply>();
        var timer = Stopwatch.StartNew();
        int next = 0;

        using (var udp = new Socket(AddressFamily.InterNetwork, SocketType.Dgram,
            ProtocolType.Udp))
        {
            // Bound once so every reply of this round comes back to the same port.
            udp.Bind(new IPEndPoint(IPAddress.Any, 0));
            try { udp.IOControl(SioUdpConnReset, new byte[] { 0, 0, 0, 0 }, null); } catch (SocketException) { }

            // Runs until every address has been sent and none is still pending.
            while (next < servers.Count || pending.Count > 0)
            {
                // Fill the window before waiting for replies.
                while (next < servers.Count && pending.Count < MaxInFlight)
                {
                    var to = servers[next++];
                    // An address listed twice while its first query is still out is skipped, not
                    // sent again.
                    if (!pending.ContainsKey(to))
                    {
                        try
                        {
                            udp.SendTo(query, to);
                            // The send time is kept per address, so each one gets its own full
                            // timeoutMs.
                            pending.Add(to, new PendingReply(timer.ElapsedMilliseconds));
                        }
                        catch (SocketException)
                        {
                            // An unreachable target never counts against the window.
                        }
                    }
                }

                // Poll for 20 ms at most, so late replies are checked on every pass.
                if (udp.Poll(20 * 1000, SelectMode.SelectRead))
                {
                    EndPoint from = new IPEndPoint(IPAddress.Any, 0);
                    int got;
                    try
                    {
                        got = udp.ReceiveFrom(buffer, ref from);
                    }
                    catch (SocketException)
                    {
                        // A failed receive goes straight to the next pass.
                        continue;
                    }
                    var sender = (IPEndPoint)from;
                    // Replies from addresses not pending are dropped, including those that arrive
                    // after their timeout.
                    if (pending.TryGetValue(sender, out var reply))
                    {
                        switch (reply.Add(Text.GetString(buffer, 0, got),
                                          timer.ElapsedMilliseconds))
                        {
                            case PendingReply.Result.Complete:
                                pending.Remove(sender);
                                ServerInfo info = ServerInfo.FromStatus(
                                    sender, reply.Pairs(), reply.Ping);
                                // A reply FromStatus rejects is not reported, so its address stays
                                // missing.
                                if (info != null)
                                {
                                    answered(info);
                                }
                                break;
                            case PendingReply.Result.Invalid:
                                pending.Remove(sender);
                                break;
                        }
                    }
                }

                long now = timer.ElapsedMilliseconds;
                // Timed-out addresses are collected first and removed afterwards, because the
                // dictionary cannot change while it is being enumerated.
                var late = new List<IPEndPoint>();
                foreach (var kv in pending)
                {
                    if (now - kv.Value.Sent > timeoutMs)
                    {
                        late.Add(kv.Key);
                    }
                }
                foreach (var address in late)
                {
                    pending.Remove(address);
                }
            }
        }
    }

    /// <summary>“\key\value\key\value”, starting at the leading backslash.</summary>
    public static List<KeyValuePair<string, string>> ParsePairs(string packet)
    {
        var result = new List<KeyValuePair<string, string>>();
        // Trailing NULs go first. `\final\` splits into "", "final", "" and gives one pair (final,
        // ""). A key with no value after it is dropped.
        string[] parts = packet.TrimEnd('\0').Split('\\');
        for (int i = 1; i + 1 < parts.Length; i += 2)
        {
            result.Add(new KeyValuePair<string, string>(parts[i], parts[i + 1]));
        }
        return result;
    }

    /// <summary>The encoding the status replies are read with: Windows-1252.</summary>
    public static readonly Encoding Text = Encoding.GetEncoding(1252);
}

/// <summary>
/// One server's reply, which the protocol spends several datagrams on. There
/// is no byte count and no length prefix: the last part is the one carrying
/// `\final\`, and its packet number is the total.
/// </summary>
public sealed class PendingReply
{
    public enum Result { Waiting, Complete, Invalid }

    /// <summary>The most parts one reply may have.</summary>
    private const int MaxParts = 32;

    /// <summary>
    /// Sorted by part number, so Pairs returns the parts in order whatever order they arrived in.
    /// </summary>
    private readonly SortedDictionary<int, List<KeyValuePair<string, string>>> parts =
        new SortedDictionary<int, List<KeyValuePair<string, string>>>();
    /// <summary>
    /// Set by the first accepted datagram. Every later one must carry the same id.
    /// </summary>
    private string queryId;
    /// <summary>
    /// Stays 0 until the part carrying `\final\` arrives.
    /// </summary>
    private int lastPart;

    /// <summary>Time from the query to the first part's arrival.</summary>
    public int Ping = -1;

    public readonly long Sent;

    public PendingReply(long sent)
    {
        this.Sent = sent;
    }

    /// <summary>
    /// Takes one datagram. Invalid means the rest of this reply must be
    /// dropped.
    /// </summary>
    public Result Add(string packet, long now)
    {
        var fields = GameSpy.ParsePairs(packet);
        // A datagram without `queryid` counts as part 1 with an empty id.
        int index = 1;
        bool final = false;
        string id = "";
        foreach (var kv in fields)
        {
            if (kv.Key.Equals("final", StringComparison.OrdinalIgnoreCase))
            {
                final = true;
            }
            else if (kv.Key.Equals("queryid", StringComparison.OrdinalIgnoreCase))
            {
                // `\queryid\12.3` means id 12, part 3. The part number must be 1..MaxParts.
                int dot = kv.Value.IndexOf('.');
                if (dot < 0 || !int.TryParse(kv.Value.Substring(dot + 1), out index) ||
                    index < 1 || index > MaxParts)
                {
                    return Result.Invalid;
                }
                id = kv.Value.Substring(0, dot);
            }
        }
        if (queryId != null && id != queryId)
        {
            return Result.Invalid;
        }
        queryId = id;

        // Timed by the first part to arrive.
        if (Ping < 0)
        {
            // A datagram rejected for a foreign id never sets Ping.
            Ping = (int)(now - Sent);
        }

        // The resend check comes before the final check, so a resent final part is not taken for a
        // second one.
        if (parts.ContainsKey(index))
        {
            return Result.Waiting; // A resend; keep the first copy.
        }
        if (final)
        {
            if (lastPart != 0)
            {
                return Result.Invalid;
            }
            // A final part numbered below one already held cannot be the last.
            foreach (int seen in parts.Keys)
            {
                if (seen > index)
                {
                    return Result.Invalid;
                }
            }
            lastPart = index;
        }
        else if (lastPart != 0 && index > lastPart)
        {
            return Result.Invalid;
        }

        parts.Add(index, fields);
        // Keys are unique and all lie in 1..lastPart, so Count == lastPart means every part is
        // here. A final part 3 that arrives first waits for 1 and 2.
        return lastPart != 0 && parts.Count == lastPart ? Result.Complete : Result.Waiting;
    }

    /// <summary>The parts' pairs in part-number order.</summary>
    public List<KeyValuePair<string, string>> Pairs()
    {
        var all = new List<KeyValuePair<string, string>>();
        foreach (var fields in parts.Values)
        {
            all.AddRange(fields);
        }
        return all;
    }
}
