// Stands in for the game's relay server (Relay/relay.py in src/Net/NetSession.cs, not in this repository): rooms of a host
// and its clients on this machine, speaking what src/Net/RelayClient.cs expects. Usage: Relay [--port N] (default 7777).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;

static class Program
{
    // Frame kinds after the handshake (src/Net/RelayWire.cs): [kind][peer hi][peer lo][payload].
    const byte Data = 0, PeerJoined = 1, PeerLeft = 2, RoomClosed = 3;
    const int All = 0xFFFF, MaxFrame = 1048576;
    const string CodeChars = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";   // the lobby's code box takes letters and digits, six at most

    class Room { public string Code, Pw; public readonly SortedDictionary<int, Peer> Peers = new SortedDictionary<int, Peer>(); }
    class Peer { public TcpClient Tcp; public NetworkStream S; public Room Room; public int Id; public string Name; }

    static readonly Dictionary<string, Room> rooms = new Dictionary<string, Room>();
    static readonly object gate = new object();

    static int Main(string[] args)
    {
        int port = 7777;
        for (int i = 0; i < args.Length; i++)
            if (args[i] == "--port" && i + 1 < args.Length && int.TryParse(args[++i], out int p) && p > 0 && p < 65536) port = p;
            else { Console.Error.WriteLine("usage: Relay [--port N]"); return 2; }
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        Log("listening on 127.0.0.1:" + port);
        while (true)
        {
            var tcp = listener.AcceptTcpClient();
            new Thread(() => Serve(tcp)) { IsBackground = true }.Start();
        }
    }

    static void Log(string s) { Console.WriteLine("[relay] " + s); }

    static void Serve(TcpClient tcp)
    {
        var me = new Peer { Tcp = tcp, S = tcp.GetStream(), Id = -1 };
        try
        {
            tcp.NoDelay = true;
            me.S.ReadTimeout = 10000;
            me.S.WriteTimeout = 10000;
            if (!Handshake(me)) { tcp.Close(); return; }
            me.S.ReadTimeout = Timeout.Infinite;   // a quiet room is not a dead one; the clients ping every 20 s of silence
            while (true)
            {
                byte[] f = ReadFrame(me.S);
                if (f.Length < 3 || f[0] != Data) continue;   // Ping, or anything else a client has no business sending
                int target = (f[1] << 8) | f[2];
                f[1] = (byte)(me.Id >> 8); f[2] = (byte)me.Id;   // the receiver sees the true sender
                Peer[] to;
                lock (gate) to = me.Room.Peers.Values.Where(p => p != me && (target == All || p.Id == target)).ToArray();
                foreach (var p in to) Send(p, f);
            }
        }
        catch (Exception) { }
        Leave(me);
        tcp.Close();
    }

    // The first frame each way: {"t":"host"|"join","room","name","pw"} answered by {"t":"ok","room","id"} or {"t":"error","msg"}.
    static bool Handshake(Peer me)
    {
        string t, room, name, pw;
        try
        {
            var hello = JsonDocument.Parse(ReadFrame(me.S)).RootElement;
            t = Str(hello, "t"); room = Str(hello, "room").Trim().ToUpperInvariant(); name = Str(hello, "name"); pw = Str(hello, "pw");
        }
        catch (JsonException) { t = room = name = pw = ""; }
        me.Name = name;
        string refuse = null;
        lock (me)
        {
            lock (gate)
            {
                if (t == "host")
                {
                    do room = new string(Enumerable.Range(0, 6).Select(_ => CodeChars[Random.Shared.Next(CodeChars.Length)]).ToArray());
                    while (rooms.ContainsKey(room));
                    me.Room = rooms[room] = new Room { Code = room, Pw = pw };
                    me.Id = 0;
                }
                else if (t != "join") refuse = "The relay expected a host or join message.";
                else if (!rooms.TryGetValue(room, out me.Room)) refuse = "No game with the code " + room + ". Check the code with the host.";
                else if (me.Room.Pw != pw) refuse = "Wrong password for game " + room + ".";
                else if ((me.Id = Enumerable.Range(1, 65534).FirstOrDefault(i => !me.Room.Peers.ContainsKey(i))) == 0) refuse = "Game " + room + " is full.";
                if (refuse == null) me.Room.Peers[me.Id] = me;
            }
            // Written before anyone else can reach this peer: the lock on it holds back frames for it.
            WriteFrame(me.S, Encoding.UTF8.GetBytes(refuse == null
                ? JsonSerializer.Serialize(new { t = "ok", room, id = me.Id })
                : JsonSerializer.Serialize(new { t = "error", msg = refuse })));
        }
        if (refuse != null) { Log("refused " + name + ": " + refuse); return false; }
        if (me.Id == 0) { Log("room " + room + " opened by " + name + " (peer 0)"); return true; }
        Log(name + " joined room " + room + " as peer " + me.Id);
        Peer host;
        lock (gate) me.Room.Peers.TryGetValue(0, out host);
        if (host != null) Send(host, Frame(PeerJoined, me.Id, Encoding.UTF8.GetBytes(name)));
        return true;
    }

    static void Leave(Peer me)
    {
        if (me.Room == null) return;
        Peer[] others; Peer host;
        lock (gate)
        {
            if (!me.Room.Peers.TryGetValue(me.Id, out var p) || p != me) return;   // already gone with its room
            me.Room.Peers.Remove(me.Id);
            others = me.Room.Peers.Values.ToArray();
            me.Room.Peers.TryGetValue(0, out host);
            if (me.Id == 0) { rooms.Remove(me.Room.Code); me.Room.Peers.Clear(); }
        }
        if (me.Id != 0)
        {
            Log(me.Name + " (peer " + me.Id + ") left room " + me.Room.Code);
            if (host != null) Send(host, Frame(PeerLeft, me.Id, new byte[0]));
            return;
        }
        Log("room " + me.Room.Code + " closed: its host " + me.Name + " left");
        byte[] closed = Encoding.UTF8.GetBytes("The host left the game.");
        foreach (var c in others)
        {
            var f = new byte[1 + closed.Length];
            f[0] = RoomClosed;
            Buffer.BlockCopy(closed, 0, f, 1, closed.Length);
            Send(c, f);
            try { c.Tcp.Client.Shutdown(SocketShutdown.Send); } catch (Exception) { }
        }
    }

    static byte[] Frame(byte kind, int peer, byte[] payload)
    {
        var f = new byte[3 + payload.Length];
        f[0] = kind; f[1] = (byte)(peer >> 8); f[2] = (byte)peer;
        Buffer.BlockCopy(payload, 0, f, 3, payload.Length);
        return f;
    }

    // A peer that can't take a frame is dropped; its own thread then sees the closed socket and cleans up.
    static void Send(Peer p, byte[] payload)
    {
        try { lock (p) WriteFrame(p.S, payload); }
        catch (Exception) { p.Tcp.Close(); }
    }

    static void WriteFrame(Stream s, byte[] payload)
    {
        var frame = new byte[4 + payload.Length];
        frame[0] = (byte)(payload.Length >> 24); frame[1] = (byte)(payload.Length >> 16);
        frame[2] = (byte)(payload.Length >> 8); frame[3] = (byte)payload.Length;
        Buffer.BlockCopy(payload, 0, frame, 4, payload.Length);
        s.Write(frame, 0, frame.Length);
    }

    static byte[] ReadFrame(Stream s)
    {
        byte[] head = new byte[4];
        s.ReadExactly(head, 0, 4);
        int len = (head[0] << 24) | (head[1] << 16) | (head[2] << 8) | head[3];
        if (len <= 0 || len > MaxFrame) throw new IOException("bad frame length " + len);
        byte[] buf = new byte[len];
        s.ReadExactly(buf, 0, len);
        return buf;
    }

    static string Str(JsonElement e, string key)
    {
        return e.ValueKind == JsonValueKind.Object && e.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : "";
    }
}
