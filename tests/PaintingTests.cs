/*
 * Builds a level through Host, runs frames, and reads back which textures, scales and offsets the
 * plugin put on the painting renderers. Slots gives a fixed order per renderer name, so results
 * can be compared between levels and builds. The tests cover cropping, a repeatable deal of the
 * built-in artworks when no pictures are loaded, and a painting added after the first scan.
 */
using System.Linq;
using CustomPaintings;
using UnityEngine;
using Xunit;

namespace Tests
{
    // The pool dealt over a level's paintings, the same way on every machine.
    public class PaintingTests
    {
        /// <summary>
        /// Sorting by x position gives the slots a fixed order, and only the first material is
        /// read, since that is the one the tests expect to carry the picture.
        /// </summary>
        private static Material[] Slots(string renderer) =>
            Host.Paintings.Where(r => r.name == renderer).OrderBy(r => r.transform.position.x).Select(r => r.sharedMaterials[0]).ToArray();

        [Fact]
        public void PicturesHangCroppedOnEveryPainting()
        {
            // Six 2:1 pictures, each with its own shade, so they yield distinct pictures.
            Game.Fresh(Enumerable.Range(0, 6).Select(i => ("p" + i + ".png", Game.Picture(200, 100, (byte)(i * 30)))).ToArray());
            string log = Game.Capture(() => { Host.BuildLevel("Level - Manor"); Host.Frames(30); });
            Assert.Contains("3 CanvasAssigner frames registered", log);
            Assert.All(new[] { "painting", "Wall Picture", "Canvas Frame" }.SelectMany(Slots), m => Assert.StartsWith("CustomPainting_", m.mainTexture.name));
            Assert.StartsWith("CustomPainting_", Slots("Poster")[0].GetTexture("_EmissionMap").name);
            // 2:1 pictures in a 1.5:1 painting and square frames; the gilded frame keeps its wood.
            Vector2 scale = Slots("painting")[0].GetTextureScale("_MainTex"), offset = Slots("painting")[0].GetTextureOffset("_MainTex");
            // Cropping a 2:1 picture to a 1.5:1 painting keeps 1.5 / 2 = 0.75 of its width and
            // centres it with an offset of (1 - 0.75) / 2 = 0.125; the height is untouched.
            Assert.Equal((0.75f, 1f, 0.125f, 0f), (scale.x, scale.y, offset.x, offset.y));
            // In a square frame the same picture keeps 1 / 2 = 0.5 of its width, at offset (1 -
            // 0.5) / 2 = 0.25.
            Assert.Equal((0.5f, 0.25f), (Slots("Canvas Frame")[0].GetTextureScale("_MainTex").x, Slots("Canvas Frame")[0].GetTextureOffset("_MainTex").x));
            Assert.Equal("Gilded Wood", Host.Paintings.Single(r => r.name == "painting").sharedMaterials[1].mainTexture.name);
        }

        [Fact]
        public void WithoutPicturesTheFramesAreDealtTheSameEverywhere()
        {
            Game.Fresh();
            Host.BuildLevel("Level - Manor");
            Host.Frames(30);
            Assert.Equal("Canvas Cloth", Slots("painting")[0].mainTexture.name);
            string[] artworks = PaintingAssigner.Artworks().Select(t => t.name).ToArray();
            string[] dealt = Slots("Canvas Frame").Select(m => m.mainTexture.name).ToArray();
            // The dealt artworks must be consecutive in the Artworks list and wrap round its end;
            // with 5 artworks and start 4 they are indices 4, 0 and 1.
            int start = System.Array.IndexOf(artworks, dealt[0]);
            Assert.Equal(Enumerable.Range(start, 3).Select(i => artworks[i % artworks.Length]), dealt);
            // CanvasAssigner picks at random again, and the deal puts the same artworks back.
            Host.BuildLevel("Level - Manor");
            Host.Frames(30);
            Assert.Equal(dealt, Slots("Canvas Frame").Select(m => m.mainTexture.name));
        }

        [Fact]
        public void APaintingThatAppearsLateIsFoundByTheFollowUpScan()
        {
            Game.Fresh(("late.png", Game.Picture(100, 100, 200)));
            Host.BuildLevel("Level - Manor");
            Host.Frames(60);
            // Added 60 frames after the build, so it cannot have been found by the scan at load
            // time.
            Host.Painting("late", new Vector3(9f, 1f, 0f), new Vector3(1f, 1f, 0.02f), Host.Surface("painting late", "_MainTex", new Texture2D(8, 8) { name = "A late canvas" }));
            Host.Frames(60);
            // 60 frames later it still has its own canvas, and it is replaced only within the 90
            // frames that follow.
            Assert.Equal("A late canvas", Slots("late")[0].mainTexture.name);
            Host.Frames(90);
            Assert.StartsWith("CustomPainting_", Slots("late")[0].mainTexture.name);
        }
    }
}
