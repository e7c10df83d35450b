/*
 * Checks the plugin's startup message and its Harmony patch on CanvasAssigner.Start, then how the
 * folder is read. Unsupported extensions, undecodable files and the size, quality and count
 * settings each show up in the library and on the menu page. The last two tests press the folder
 * buttons and check the console output and the cache folder.
 */
using System.IO;
using System.Linq;
using CustomPaintings;
using HarmonyLib;
using UnityEngine;
using Xunit;
using Plugin = CustomPaintings.CustomPaintings;

namespace Tests
{
    // Loading the plugin, reading my folder, and the menu page's buttons.
    public class PluginTests
    {
        [Fact]
        public void PluginLoadsAndPatchesTheFrames()
        {
            Assert.Contains("TalteRio.CustomPaintings v1.0.4 has loaded! Put pictures in " + Game.MyFolder, Game.LoadLog);
            // The patch's owner list holds the plugin's Harmony id, which shows the patch came
            // from this plugin.
            Assert.Contains("TalteRio.CustomPaintings", Harmony.GetPatchInfo(AccessTools.Method(typeof(CanvasAssigner), "Start")).Owners);
        }

        [Fact]
        public void MyPicturesAreShrunkReencodedAndCounted()
        {
            // Three good pictures, one PNG that cannot be decoded, and two files whose extensions
            // are not PNG or JPG.
            string log = Game.Capture(() => Game.Fresh(("b.png", Game.Picture(400, 200, 10)), ("A.jpg", Game.Picture(50, 50, 20, false)),
                ("c.txt", new byte[] { 1 }), ("d.png", new byte[] { 1, 2, 3 }), ("e.jpeg", Game.Picture(30, 60, 30, false)), ("f.gif", new byte[] { 4 })));
            Assert.Contains("Skipped d.png: not a valid PNG or JPG", log);
            // Only files skipped by extension are listed here; the broken d.png is logged instead.
            Assert.Equal(new[] { "c.txt", "f.gif" }, ImageLibrary.Unsupported.OrderBy(f => f));
            // Ordered by file name, A.jpg, b.png, e.jpeg, with widths unchanged since none exceeds
            // 1024.
            Assert.Equal(new[] { 50, 400, 30 }, ImageLibrary.Mine.Select(h => ImageLibrary.GetTexture(h).width));
            Assert.Contains("Mine: 3  -  From others: 0\n<color=#FF8A6B>2 files skipped: only PNG and JPG work</color>", Host.Page.Show());

            // Each picture setting loads the folder again with the new value.
            byte[] before = ImageLibrary.GetBytes(ImageLibrary.Mine[1]);
            Game.Use("Max picture size", "128");
            Texture2D shrunk = ImageLibrary.GetTexture(ImageLibrary.Mine[1]);
            // b.png is 400 x 200, so a 128 limit on the longer side gives 128 x 64 and keeps its
            // 2:1 shape.
            Assert.Equal((128, 64), (shrunk.width, shrunk.height));
            Game.Use("Max picture size", "1024");
            Game.Use("JPG quality", "30");
            // A lower quality gives fewer stored bytes, so even the PNG is kept re-encoded as JPG.
            Assert.True(ImageLibrary.GetBytes(ImageLibrary.Mine[1]).Length < before.Length);
            Game.Use("Max pictures", "2");
            // With a limit of two, only the first two files in name order stay.
            Assert.Equal(new[] { 50, 400 }, ImageLibrary.Mine.Select(h => ImageLibrary.GetTexture(h).width));

            // A reload picks up new files, and says it is loading until it is done.
            File.WriteAllBytes(Path.Combine(Game.MyFolder, "0.png"), Game.Picture(70, 70, 40));
            // Pressed without running frames, so the reload is still under way when the page is
            // shown.
            Host.Page.Use("Reload my paintings");
            Assert.Contains("Loading my paintings...", Host.Page.Show());
            Game.Use("Reload my paintings");
            // The new 0.png sorts first, and the limit of two still holds, so e.jpeg and b.png
            // drop out.
            Assert.Equal(new[] { 70, 50 }, ImageLibrary.Mine.Select(h => ImageLibrary.GetTexture(h).width));
        }

        [Fact]
        public void OpenFolderOpensItsFileUri()
        {
            Game.Fresh();
            // The folder is opened as its absolute file URI, which the host writes to the console.
            Assert.Contains("OpenURL " + new System.Uri(Game.MyFolder).AbsoluteUri, Game.Capture(() => Game.Use("Open my paintings folder")));
        }

        [Fact]
        public void DeleteDownloadedRemovesOnlyCachedPictures()
        {
            Game.Fresh();
            Directory.CreateDirectory(Game.CacheFolder);
            File.WriteAllBytes(Path.Combine(Game.CacheFolder, "x.jpg"), new byte[] { 1 });
            File.WriteAllText(Path.Combine(Game.CacheFolder, "keep.txt"), "");
            Game.Use("Delete downloaded paintings");
            // The picture in the cache is removed, and the text file survives.
            Assert.Equal(new[] { "keep.txt" }, Directory.GetFiles(Game.CacheFolder).Select(Path.GetFileName));
        }
    }
}
