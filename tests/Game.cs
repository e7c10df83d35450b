/*
 * Starts the game host once, from the static constructor, before any test touches these members,
 * and records the console output of that load. Each test then calls Fresh to reset the plugin's
 * static state: its settings, the other players, the folder on disk and the recorded network
 * sends. Use drives the menu page and runs frames until loading finishes, Capture collects console
 * text around a call, and Picture builds encoded test images.
 */
using System;
using System.IO;
using System.Linq;
using CustomPaintings;
using Photon.Pun;
using Photon.Realtime;
using StbImageWriteSharp;
using Xunit;
using Plugin = CustomPaintings.CustomPaintings;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    // The game as the example starts it, once for all tests, since the plugin's state is static.
    internal static class Game
    {
        /// <summary>
        /// The process id keeps separate test runs from sharing a folder.
        /// </summary>
        internal static readonly string Folder = Path.Combine(Path.GetTempPath(), "custompaintings-tests-" + Environment.ProcessId);
        internal static readonly string MyFolder = Path.Combine(Folder, "CustomPaintings");
        /// <summary>
        /// The cache sits under Folder, so the delete in Fresh clears downloaded pictures too.
        /// </summary>
        internal static readonly string CacheFolder = Path.Combine(Folder, "cache", "CustomPaintings");
        internal static readonly string LoadLog;

        static Game()
        {
            // Set before Host.Load runs on the next line, so the load sees it.
            Environment.SetEnvironmentVariable("PHOTON_RELAY_PORT", "5059");
            LoadLog = Capture(() => Host.Load(Folder));
        }

        /// <summary>
        /// Swaps the console writer for a StringWriter and returns all text written during the
        /// action; the finally restores the old writer even if the action throws.
        /// </summary>
        internal static string Capture(Action action)
        {
            TextWriter console = Console.Out;
            StringWriter log = new StringWriter();
            Console.SetOut(log);
            try { action(); } finally { Console.SetOut(console); }
            return log.ToString();
        }

        // The settings at their defaults, no other players, nothing cached, and just these files in my folder, loaded.
        internal static void Fresh(params (string name, byte[] bytes)[] files)
        {
            Plugin.SharePaintings.Value = Plugin.ShowOthersPaintings.Value = true;
            Plugin.MaxImages.Value = 50;
            Plugin.MaxImageSize.Value = 1024;
            Plugin.JpgQuality.Value = 85;
            foreach (Player player in PhotonNetwork.PlayerListOthers)
                PhotonNetwork.Leave(player.ActorNumber);
            if (Directory.Exists(Folder))
                Directory.Delete(Folder, true);
            Directory.CreateDirectory(MyFolder);
            foreach ((string name, byte[] bytes) in files)
                File.WriteAllBytes(Path.Combine(MyFolder, name), bytes);
            // Reloading makes the library match exactly these files; clearing Sent afterwards
            // keeps the reload's own sends out of each test's assertions.
            Use("Reload my paintings");
            PhotonNetwork.Sent.Clear();
        }

        // Presses a button or sets a setting on the menu page, then runs frames until any load is done.
        internal static void Use(string label, string value = null)
        {
            Assert.True(Host.Page.Use(label, value));
            // Always runs at least one frame, so a load that starts on the press is seen before
            // Loading is checked.
            do Host.Frames(1); while (ImageLibrary.Loading);
            Host.Frames(2);
        }

        internal static byte[] Picture(int width, int height, byte shade, bool png = true)
        {
            // Each channel mixes the shade, the channel index times 40 and the column; for shade
            // 10 and width 4, the bytes start 10, 50, 90, then 11 for the next pixel's red; the
            // byte cast wraps larger sums.
            byte[] pixels = Enumerable.Range(0, width * height * 3).Select(i => (byte)(shade + i % 3 * 40 + i / 3 % width)).ToArray();
            MemoryStream stream = new MemoryStream();
            if (png)
                new ImageWriter().WritePng(pixels, width, height, ColorComponents.RedGreenBlue, stream);
            else
                new ImageWriter().WriteJpg(pixels, width, height, ColorComponents.RedGreenBlue, stream, 90);
            return stream.ToArray();
        }
    }
}
