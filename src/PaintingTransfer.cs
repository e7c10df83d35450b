/*
 * Shares pictures with the other players in the room through the game's network events. Each
 * player announces the hashes of their own pictures; a player who shows others' pictures takes
 * each missing one from the download cache or asks the announcing player once for its bytes, one
 * picture per reply. Pool is what PaintingAssigner deals out: my hashes and, when showing others'
 * pictures, everything the others announce, sorted so every player gets the same deal. Tick notices
 * players joining and leaving; every change of Pool and every arriving picture reaches the paintings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;

namespace CustomPaintings
{
    internal static class PaintingTransfer
    {
        internal const byte AnnounceCode = 171;
        internal const byte RequestCode = 172;
        internal const byte ReplyCode = 173;

        // Each other player's announced hashes, by actor number.
        private static readonly Dictionary<int, string[]> _announced = new Dictionary<int, string[]>();
        // Hashes asked for and not arrived yet, with the actor asked.
        private static readonly Dictionary<string, int> _requested = new Dictionary<string, int>();
        // Hashes whose bytes came wrong; they are not asked for again.
        private static readonly HashSet<string> _refused = new HashSet<string>();
        private static int[] _others = new int[0];

        internal static string[] Pool { get; private set; } = new string[0];
        internal static int FromOthers => _announced.Values.SelectMany(h => h).Distinct().Count(h => ImageLibrary.Has(h) && !ImageLibrary.Mine.Contains(h));
        internal static int Downloading => _requested.Count;

        internal static void Init()
        {
            ImageLibrary.MineChanged += MineChanged;
            PhotonNetwork.NetworkingClient.EventReceived += OnEvent;
        }

        internal static void Tick()
        {
            int[] others = PhotonNetwork.InRoom ? PhotonNetwork.PlayerListOthers.Select(p => p.ActorNumber).ToArray() : new int[0];
            int[] joined = others.Except(_others).ToArray();
            bool left = _others.Except(others).Any();
            _others = others;
            if (joined.Length > 0)
                Announce(joined);
            if (!left)
                return;
            // A player who left takes their hashes and open requests along; what someone else
            // also has is asked of them.
            foreach (int actor in _announced.Keys.Except(others).ToList())
                _announced.Remove(actor);
            foreach (string hash in _requested.Where(r => !others.Contains(r.Value)).Select(r => r.Key).ToList())
                _requested.Remove(hash);
            Fetch();
            UpdatePool();
        }

        internal static void SettingsChanged()
        {
            Announce(null);
            Fetch();
            UpdatePool();
        }

        private static void MineChanged()
        {
            Announce(null);
            UpdatePool();
        }

        // To the given players, or all of them; with sharing off the list is empty, which withdraws mine.
        private static void Announce(int[] actors)
        {
            string[] hashes = CustomPaintings.SharePaintings.Value ? ImageLibrary.Mine.ToArray() : new string[0];
            Send(AnnounceCode, hashes, actors);
        }

        private static void Send(byte code, object content, int[] actors)
        {
            if (!PhotonNetwork.InRoom)
                return;
            RaiseEventOptions options = actors == null ? new RaiseEventOptions { Receivers = ReceiverGroup.Others } : new RaiseEventOptions { TargetActors = actors };
            PhotonNetwork.RaiseEvent(code, content, options, SendOptions.SendReliable);
        }

        private static void OnEvent(EventData data)
        {
            if (data.Code == AnnounceCode)
            {
                _announced[data.Sender] = (string[])data.CustomData;
                Fetch();
                UpdatePool();
            }
            else if (data.Code == RequestCode)
            {
                string hash = (string)data.CustomData;
                // Only my own pictures, and only while sharing them.
                if (CustomPaintings.SharePaintings.Value && ImageLibrary.Mine.Contains(hash))
                    Send(ReplyCode, new object[] { hash, ImageLibrary.GetBytes(hash) }, new[] { data.Sender });
            }
            else if (data.Code == ReplyCode)
            {
                object[] reply = (object[])data.CustomData;
                Arrived((string)reply[0], (byte[])reply[1]);
            }
        }

        // Each announced picture not in memory comes from the cache, or is asked once of a player who has it.
        private static void Fetch()
        {
            if (!CustomPaintings.ShowOthersPaintings.Value)
                return;
            bool loaded = false;
            foreach (KeyValuePair<int, string[]> announced in _announced)
                foreach (string hash in announced.Value)
                {
                    if (ImageLibrary.Has(hash) || _requested.ContainsKey(hash) || _refused.Contains(hash))
                        continue;
                    if (ImageLibrary.TryLoadFromCache(hash))
                        loaded = true;
                    else
                    {
                        _requested[hash] = announced.Key;
                        Send(RequestCode, hash, new[] { announced.Key });
                    }
                }
            if (loaded)
                PaintingAssigner.ImagesChanged();
        }

        private static void Arrived(string hash, byte[] bytes)
        {
            if (!_requested.Remove(hash))
                return;
            try
            {
                if (ImageLibrary.AddDownloaded(hash, bytes))
                {
                    PaintingAssigner.ImagesChanged();
                    return;
                }
                CustomPaintings.Logger.LogWarning("Dropped picture " + ImageLibrary.Short(hash) + ": its bytes don't match its hash");
            }
            catch (Exception e)
            {
                CustomPaintings.Logger.LogWarning("Dropped picture " + ImageLibrary.Short(hash) + ": " + e.Message);
            }
            _refused.Add(hash);
        }

        private static void UpdatePool()
        {
            IEnumerable<string> pool = ImageLibrary.Mine;
            if (CustomPaintings.ShowOthersPaintings.Value)
                pool = pool.Concat(_announced.Values.SelectMany(h => h));
            string[] sorted = pool.Distinct().OrderBy(h => h, StringComparer.Ordinal).ToArray();
            if (sorted.SequenceEqual(Pool))
                return;
            Pool = sorted;
            PaintingAssigner.ImagesChanged();
        }
    }
}
