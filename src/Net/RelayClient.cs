using System;
using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using UnityEngine;

namespace Enterprise.Net
{
    /// <summary>The relay's answer to the hello message.</summary>
    [Serializable]
    internal class RelayReply
    {
        /// <summary>
        /// "ok" means accepted. Anything else fails the connection, using msg as the reason if one
        /// was sent.
        /// </summary>
        public string t;
        public string room;
        public int id;
        public string msg;
    }

    /// <summary>
    /// Connection to the relay, seen from the ship.
    ///
    /// Background threads: one to connect, then one reading and one writing.
    /// Once connected the game thread only touches the queues, so nothing that
    /// happens on the wire blocks a frame — and a dead connection reaches the
    /// game the same way every time, as a closing message in the queue.
    /// </summary>
    public class RelayClient
    {
        /// <summary>
        /// Written by the background threads and polled by the game thread.
        /// </summary>
        public volatile RelayState State;
        public string Error;
        public string RoomCode;
        /// <summary>
        /// Stays -1 until a successful handshake.
        /// </summary>
        public int MyId = -1;

        /// <summary>
        /// Fills both peer bytes of a Data header: 0xFFFF goes out as FF FF.
        /// </summary>
        public const int All = 0xFFFF;

        /// <summary>
        /// Close calls CompleteAdding on this queue, which wakes the write thread and makes later
        /// adds throw.
        /// </summary>
        readonly BlockingCollection<byte[]> outQ = new BlockingCollection<byte[]>();
        readonly ConcurrentQueue<RelayIncoming> inQ = new ConcurrentQueue<RelayIncoming>();

        TcpClient tcp;
        NetworkStream stream;
        /// <summary>
        /// Written by the connect thread before State becomes Handshake. The game thread reads it
        /// only after seeing that state.
        /// </summary>
        string replyJson;
        volatile bool running;
        /// <summary>
        /// Stops the read thread from reporting a lost connection when the game closed it on
        /// purpose.
        /// </summary>
        volatile bool intentionalClose;

        // ---- Connecting ----------------------------------------------------

        public void Connect(string host, int port, string helloJson)
        {
            // Set before the thread starts, so the caller sees Connecting straight away.
            State = RelayState.Connecting;
            Error = null;
            var t = new Thread(() => ConnectWorker(host, port, helloJson));
            t.IsBackground = true;
            t.Start();
        }

        void ConnectWorker(string host, int port, string helloJson)
        {
            try
            {
                tcp = new TcpClient();
                // Frames are small and sent often, so they go out at once instead of being held
                // back to batch.
                tcp.NoDelay = true;

                // A machine that isn't there shouldn't hang the menu for the
                // length of the operating system's patience.
                var result = tcp.BeginConnect(host, port, null, null);
                if (!result.AsyncWaitHandle.WaitOne(6000))
                    throw new Exception("Could not reach the relay (timed out). Check the address and that the relay is running.");
                tcp.EndConnect(result);

                stream = tcp.GetStream();
                // The hello reply must arrive within 10 s, or the read throws and the connection
                // fails.
                stream.ReadTimeout = 10000;

                // Sent and answered on this thread before any read or write thread exists, so
                // nothing else touches the stream yet.
                WriteFrame(Encoding.UTF8.GetBytes(helloJson));
                var reply = ReadFrame();
                replyJson = Encoding.UTF8.GetString(reply);
                State = RelayState.Handshake;
                // Unity types live on the main thread, so parse there.
            }
            catch (Exception e)
            {
                Error = e.Message;
                CloseSockets();
                State = RelayState.Failed;
            }
        }

        /// <summary>Called from the game thread once the handshake reply has arrived.</summary>
        public void FinishHandshake()
        {
            // Does nothing unless the reply is waiting, so polling it every frame is harmless.
            if (State != RelayState.Handshake) return;
            try
            {
                var reply = JsonUtility.FromJson<RelayReply>(replyJson);
                if (reply == null || reply.t != "ok")
                {
                    Error = reply != null && !string.IsNullOrEmpty(reply.msg)
                        ? reply.msg : "The relay refused the connection.";
                    CloseSockets();
                    State = RelayState.Failed;
                    return;
                }
                RoomCode = reply.room;
                MyId = reply.id;

                // From here the reads block for as long as the game is open.
                // No timeout: a quiet bridge is not a dead connection, and
                // writes keep it honest (see the keepalive in WriteLoop).
                stream.ReadTimeout = System.Threading.Timeout.Infinite;
                // Must be set before the threads start, or both loops would exit at once.
                running = true;

                var r = new Thread(ReadLoop); r.IsBackground = true; r.Start();
                var w = new Thread(WriteLoop); w.IsBackground = true; w.Start();
                // SendData drops everything until this point.
                State = RelayState.Connected;
            }
            catch (Exception e)
            {
                Error = e.Message;
                CloseSockets();
                State = RelayState.Failed;
            }
        }

        // ---- Frames --------------------------------------------------------

        void WriteFrame(byte[] payload)
        {
            // Framing is a 4-byte big-endian length, then the payload. For example, 300 bytes
            // gives the header 00 00 01 2C.
            byte[] frame = new byte[4 + payload.Length];
            frame[0] = (byte)(payload.Length >> 24);
            frame[1] = (byte)(payload.Length >> 16);
            frame[2] = (byte)(payload.Length >> 8);
            frame[3] = (byte)payload.Length;
            Buffer.BlockCopy(payload, 0, frame, 4, payload.Length);
            // Header and payload go in a single write. Only one thread writes at a time: the
            // connect thread before the handshake, the write thread after it.
            stream.Write(frame, 0, frame.Length);
        }

        void ReadExact(byte[] buf, int count)
        {
            int got = 0;
            while (got < count)
            {
                // Read may return fewer bytes than asked for, so it loops. Zero means the other
                // side closed.
                int n = stream.Read(buf, got, count - got);
                if (n <= 0) throw new Exception("The relay closed the connection.");
                got += n;
            }
        }

        byte[] ReadFrame()
        {
            byte[] head = new byte[4];
            ReadExact(head, 4);
            int len = (head[0] << 24) | (head[1] << 16) | (head[2] << 8) | head[3];
            // A length of zero, a negative one (top bit set), or one over 1 MiB is refused. The
            // read thread treats that as a lost connection.
            if (len <= 0 || len > 1048576) throw new Exception("Bad message from the relay.");
            byte[] buf = new byte[len];
            ReadExact(buf, len);
            return buf;
        }

        // ---- Threads -------------------------------------------------------

        void ReadLoop()
        {
            try
            {
                while (running)
                {
                    byte[] f = ReadFrame();
                    // The first byte is the kind. Data and PeerJoined then carry a two-byte
                    // big-endian peer and a payload.
                    var kind = (RelayKind)f[0];
                    var inc = new RelayIncoming { kind = kind };
                    switch (kind)
                    {
                        case RelayKind.Data:
                            // A Data frame too short to hold a peer is dropped.
                            if (f.Length < 3) continue;
                            inc.peer = (f[1] << 8) | f[2];
                            inc.data = new byte[f.Length - 3];
                            Buffer.BlockCopy(f, 3, inc.data, 0, inc.data.Length);
                            break;
                        case RelayKind.PeerJoined:
                            inc.peer = (f[1] << 8) | f[2];
                            inc.data = new byte[f.Length - 3];
                            Buffer.BlockCopy(f, 3, inc.data, 0, inc.data.Length);
                            break;
                        case RelayKind.PeerLeft:
                            inc.peer = (f[1] << 8) | f[2];
                            break;
                        case RelayKind.RoomClosed:
                            // The reason text follows the kind byte.
                            inc.data = new byte[f.Length - 1];
                            Buffer.BlockCopy(f, 1, inc.data, 0, inc.data.Length);
                            break;
                        // Unknown kinds, pings included, are dropped.
                        default: continue;
                    }
                    inQ.Enqueue(inc);
                }
            }
            catch (Exception)
            {
                // The socket died. The game finds out on its next read from the
                // queue and turns it into "connection lost" — a quit is the
                // same to it as a timeout would be.
                if (!intentionalClose)
                    inQ.Enqueue(new RelayIncoming { kind = RelayKind.RoomClosed,
                        data = Encoding.UTF8.GetBytes("Connection to the relay was lost.") });
            }
            finally { running = false; }
        }

        void WriteLoop()
        {
            try
            {
                while (running)
                {
                    // After 20 s with nothing to send, a one-byte ping goes out instead. A dead
                    // socket therefore shows up as a failed write.
                    if (outQ.TryTake(out var payload, 20000))
                        WriteFrame(payload);
                    else
                        WriteFrame(new byte[] { (byte)RelayKind.Ping });
                }
            }
            catch (Exception) { /* the read thread carries the news */ }
        }

        // ---- Sending -------------------------------------------------------

        /// <summary>Send a game message. <paramref name="peer"/> is <see cref="All"/>, or who it is for.</summary>
        public void SendData(int peer, byte[] data)
        {
            // Silently dropped unless connected.
            if (State != RelayState.Connected) return;
            byte[] b = new byte[3 + data.Length];
            b[0] = (byte)RelayKind.Data;
            // Only the low 16 bits of peer are sent.
            b[1] = (byte)(peer >> 8);
            b[2] = (byte)peer;
            Buffer.BlockCopy(data, 0, b, 3, data.Length);
            // After Close the queue refuses adds. That exception is swallowed here.
            try { outQ.Add(b); }
            catch (Exception) { /* closing */ }
        }

        public bool TryDequeue(out RelayIncoming inc) { return inQ.TryDequeue(out inc); }

        // ---- Teardown ------------------------------------------------------

        void CloseSockets()
        {
            // Each close is guarded on its own, so a failure in one still lets the other run.
            try { if (stream != null) stream.Close(); } catch (Exception) { }
            try { if (tcp != null) tcp.Close(); } catch (Exception) { }
        }

        public void Close()
        {
            // Set before the sockets close. The blocked read then throws without queueing a
            // "connection lost" message.
            intentionalClose = true;
            running = false;
            // Releases the write thread if it is waiting on an empty queue.
            try { outQ.CompleteAdding(); } catch (Exception) { }
            CloseSockets();
            State = RelayState.Closed;
        }
    }
}
