/*
 * Stand-in for the game's network library, Photon PUN: what PaintingTransfer calls, plus JoinRoom
 * and LeaveRoom for the host. The players of this machine meet in one room through a small relay on
 * the localhost TCP port PHOTON_RELAY_PORT (default 5058), opened by the first process that finds
 * none; it hands out actor numbers and tells who joins and leaves. Received events wait in a queue
 * until the handler behaviour hands them to EventReceived on the frame loop. For tests, Join,
 * Receive and Leave let another player join, send an event and leave in-process, and Sent lists
 * what was sent.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using ExitGames.Client.Photon;
using Photon.Realtime;
using UnityEngine;

namespace ExitGames.Client.Photon
{
    public class EventData
    {
        public byte Code;
        public object CustomData;
        public int Sender;
    }

    public struct SendOptions
    {
        /// <summary>
        /// The options passed to RaiseEvent are ignored here, and there is no unreliable sending,
        /// which Photon offers.
        /// </summary>
        public static readonly SendOptions SendReliable = new SendOptions();
    }
}

namespace Photon.Realtime
{
    public class Player
    {
        public int ActorNumber { get; internal set; }
    }

    public enum ReceiverGroup { Others }

    public class RaiseEventOptions
    {
        public ReceiverGroup Receivers;
        public int[] TargetActors;
    }

    public class LoadBalancingClient
    {
        public event Action<EventData> EventReceived;
        internal void OnEvent(EventData data) => EventReceived?.Invoke(data);
    }
}

namespace Photon.Pun
{
    public static class PhotonNetwork
    {
        private const byte Joined = 1, Left = 2, Event = 3;
        private static readonly ConcurrentQueue<(byte kind, int actor, byte code, object content)> _inbox = new ConcurrentQueue<(byte, int, byte, object)>();
        private static readonly List<Player> _others = new List<Player>();
        private static TcpClient _relay;
        private static BinaryWriter _writer;

        public static bool InRoom => LocalPlayer != null;
        public static Player LocalPlayer { get; private set; }
        public static Player[] PlayerListOthers => _others.ToArray();
        public static LoadBalancingClient NetworkingClient { get; } = new LoadBalancingClient();
        public static readonly List<(byte code, object content, RaiseEventOptions options)> Sent = new List<(byte, object, RaiseEventOptions)>();

        /// <summary>
        /// This takes no room name and blocks until the relay gives out an actor number, whereas
        /// Photon's JoinRoom needs a room name and completes later through callbacks.
        /// </summary>
        public static void JoinRoom()
        {
            int port = int.Parse(Environment.GetEnvironmentVariable("PHOTON_RELAY_PORT") ?? "5058");
            while (_relay == null)
                try
                {
                    _relay = new TcpClient("127.0.0.1", port);
                }
                catch (SocketException)
                {
                    try { Relay.Open(port); } catch (SocketException) { }
                }
            _writer = new BinaryWriter(_relay.GetStream());
            BinaryReader reader = new BinaryReader(_relay.GetStream());
            LocalPlayer = new Player { ActorNumber = reader.ReadInt32() };
            new Thread(() => Listen(reader)) { IsBackground = true }.Start();
            new GameObject("PhotonMono").AddComponent<PhotonHandler>();
        }

        public static void LeaveRoom()
        {
            _relay?.Close();
            _relay = null;
            LocalPlayer = null;
            _others.Clear();
        }

        // No TargetActors means all the others.
        public static bool RaiseEvent(byte eventCode, object eventContent, RaiseEventOptions raiseEventOptions, SendOptions sendOptions)
        {
            if (!InRoom)
                return false;
            Sent.Add((eventCode, eventContent, raiseEventOptions));
            int[] targets = raiseEventOptions.TargetActors ?? new int[0];
            lock (_writer)
            {
                _writer.Write(targets.Length);
                foreach (int target in targets)
                    _writer.Write(target);
                _writer.Write(eventCode);
                byte[] content = Serialize(eventContent);
                _writer.Write(content.Length);
                _writer.Write(content);
                _writer.Flush();
            }
            return true;
        }

        public static void Join(int actor) => _inbox.Enqueue((Joined, actor, 0, null));
        public static void Leave(int actor) => _inbox.Enqueue((Left, actor, 0, null));
        public static void Receive(int sender, byte code, object content) => _inbox.Enqueue((Event, sender, code, content));

        private static void Listen(BinaryReader reader)
        {
            try
            {
                while (true)
                {
                    byte kind = reader.ReadByte();
                    int actor = reader.ReadInt32();
                    if (kind == Event)
                        Receive(actor, reader.ReadByte(), Deserialize(new BinaryReader(new MemoryStream(reader.ReadBytes(reader.ReadInt32())))));
                    else
                        _inbox.Enqueue((kind, actor, 0, null));
                }
            }
            catch (Exception)
            {
                // The relay is gone, and the room with it.
                Leave(0);
            }
        }

        internal static void Dispatch()
        {
            while (_inbox.TryDequeue(out var message))
                if (message.kind == Joined)
                    _others.Add(new Player { ActorNumber = message.actor });
                else if (message.kind == Left)
                {
                    _others.RemoveAll(p => message.actor == 0 || p.ActorNumber == message.actor);
                    if (message.actor == 0)
                        LocalPlayer = null;
                }
                else
                    NetworkingClient.OnEvent(new EventData { Code = message.code, CustomData = message.content, Sender = message.actor });
        }

        // The content types PaintingTransfer sends: strings, byte arrays, and arrays of these.
        private static byte[] Serialize(object content)
        {
            MemoryStream stream = new MemoryStream();
            Write(new BinaryWriter(stream), content);
            return stream.ToArray();
        }

        private static void Write(BinaryWriter writer, object content)
        {
            if (content is string text)
            {
                writer.Write('s');
                writer.Write(text);
            }
            else if (content is byte[] bytes)
            {
                writer.Write('b');
                writer.Write(bytes.Length);
                writer.Write(bytes);
            }
            else if (content is Array array)
            {
                writer.Write(content is string[] ? 'S' : 'o');
                writer.Write(array.Length);
                foreach (object item in array)
                    Write(writer, item);
            }
            else
                writer.Write('n');
        }

        private static object Deserialize(BinaryReader reader)
        {
            switch (reader.ReadChar())
            {
                case 's': return reader.ReadString();
                case 'b': return reader.ReadBytes(reader.ReadInt32());
                case 'S': return Enumerable.Range(0, reader.ReadInt32()).Select(i => (string)Deserialize(reader)).ToArray();
                case 'o': return Enumerable.Range(0, reader.ReadInt32()).Select(i => Deserialize(reader)).ToArray();
                default: return null;
            }
        }

        // Passes each event on to its targets, or to all the others.
        private static class Relay
        {
            private static readonly Dictionary<int, BinaryWriter> _players = new Dictionary<int, BinaryWriter>();
            private static int _lastActor;

            internal static void Open(int port)
            {
                TcpListener listener = new TcpListener(IPAddress.Loopback, port);
                listener.Start();
                new Thread(() =>
                {
                    while (true)
                    {
                        TcpClient client = listener.AcceptTcpClient();
                        new Thread(() => Serve(client)) { IsBackground = true }.Start();
                    }
                }) { IsBackground = true }.Start();
            }

            private static void Serve(TcpClient client)
            {
                BinaryReader reader = new BinaryReader(client.GetStream());
                BinaryWriter writer = new BinaryWriter(client.GetStream());
                int actor;
                lock (_players)
                {
                    actor = ++_lastActor;
                    writer.Write(actor);
                    foreach (var player in _players)
                    {
                        Send(player.Value, Joined, actor);
                        Send(writer, Joined, player.Key);
                    }
                    _players[actor] = writer;
                }
                try
                {
                    while (true)
                    {
                        int[] targets = Enumerable.Range(0, reader.ReadInt32()).Select(i => reader.ReadInt32()).ToArray();
                        byte code = reader.ReadByte();
                        byte[] content = reader.ReadBytes(reader.ReadInt32());
                        lock (_players)
                            foreach (var player in _players.Where(p => p.Key != actor && (targets.Length == 0 || targets.Contains(p.Key))))
                                Send(player.Value, Event, actor, code, content);
                    }
                }
                catch (Exception) { }
                lock (_players)
                {
                    _players.Remove(actor);
                    foreach (BinaryWriter other in _players.Values)
                        Send(other, Left, actor);
                }
            }

            private static void Send(BinaryWriter writer, byte kind, int actor, byte code = 0, byte[] content = null)
            {
                try
                {
                    writer.Write(kind);
                    writer.Write(actor);
                    if (content != null)
                    {
                        writer.Write(code);
                        writer.Write(content.Length);
                        writer.Write(content);
                    }
                    writer.Flush();
                }
                catch (IOException) { }
            }
        }
    }

    // Hands the received events on, once a frame, as the library's own handler object does.
    public class PhotonHandler : MonoBehaviour
    {
        private void Update() => PhotonNetwork.Dispatch();
    }
}
