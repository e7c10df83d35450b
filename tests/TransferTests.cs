/*
 * Drives the picture exchange through the test PhotonNetwork: Join and Leave add and remove a
 * player, Receive delivers an incoming event, and Sent records every outgoing event with its
 * options. A player gets an announce of hashes, may request a hash, and a reply carries the hash
 * with its bytes. The tests check who gets what while sharing and showing are on or off, that each
 * hash is requested only once, and that cached or received bytes which fail the hash or cannot be
 * decoded are dropped.
 */
using System.IO;
using System.Linq;
using CustomPaintings;
using Photon.Pun;
using Xunit;

namespace Tests
{
    // Pictures shared with the other players over the game's network events.
    public class TransferTests
    {
        /// <summary>
        /// Only sends aimed at this actor count; a broadcast has null TargetActors, so the
        /// null-conditional yields null, which is not true, and it is left out.
        /// </summary>
        private static object[] SentTo(int actor, byte code) =>
            PhotonNetwork.Sent.Where(s => s.code == code && s.options.TargetActors?.Contains(actor) == true).Select(s => s.content).ToArray();

        private static void Receive(int sender, byte code, object content)
        {
            // The two frames that follow give the plugin time to handle the event before the test
            // looks.
            PhotonNetwork.Receive(sender, code, content);
            Host.Frames(2);
        }

        [Fact]
        public void MyPicturesGoToWhoAsksWhileSharing()
        {
            Game.Fresh(("mine.png", Game.Picture(40, 30, 50)));
            string mine = ImageLibrary.Mine[0];
            // Joining makes the plugin announce the hashes of my pictures to the new player only.
            PhotonNetwork.Join(200);
            Host.Frames(2);
            Assert.Equal(new[] { mine }, (string[])SentTo(200, PaintingTransfer.AnnounceCode).Single());
            Receive(200, PaintingTransfer.RequestCode, mine);
            Receive(200, PaintingTransfer.RequestCode, "not mine");
            object[] reply = (object[])SentTo(200, PaintingTransfer.ReplyCode).Single();
            // A reply is the pair of the hash and the stored bytes for it.
            Assert.Equal(new object[] { mine, ImageLibrary.GetBytes(mine) }, reply);

            // Sharing off withdraws my pictures from everyone and leaves requests unanswered.
            PhotonNetwork.Sent.Clear();
            Game.Use("Share my paintings", "false");
            // Turning sharing off sends an empty announce to everyone, with null TargetActors, so
            // others drop my pictures.
            Assert.Empty((string[])PhotonNetwork.Sent.Single(s => s.code == PaintingTransfer.AnnounceCode && s.options.TargetActors == null).content);
            Receive(200, PaintingTransfer.RequestCode, mine);
            Assert.Empty(SentTo(200, PaintingTransfer.ReplyCode));
        }

        [Fact]
        public void OthersPicturesAreAskedForOnceKeptAndShown()
        {
            Game.Fresh(("mine.png", Game.Picture(40, 30, 60)));
            byte[] bytes = Game.Picture(60, 40, 70, false);
            // A picture is known by the hash of its bytes.
            string theirs = ImageLibrary.Hash(bytes);
            PhotonNetwork.Join(201);
            Receive(201, PaintingTransfer.AnnounceCode, new[] { theirs });
            // The same hash announced twice still makes only one request.
            Receive(201, PaintingTransfer.AnnounceCode, new[] { theirs });
            Assert.Equal(new object[] { theirs }, SentTo(201, PaintingTransfer.RequestCode));
            Assert.Contains("Downloading 1", Host.Page.Show());
            // An announced picture joins the pool before its bytes arrive.
            Assert.Contains(theirs, PaintingTransfer.Pool);

            string log = Game.Capture(() => { Host.BuildLevel("Level - Arctic"); Host.Frames(30); });
            // A level built while a picture is still downloading logs that the picture is still
            // downloading.
            Assert.Contains("still downloading", log);
            log = Game.Capture(() => Receive(201, PaintingTransfer.ReplyCode, new object[] { theirs, bytes }));
            Assert.Contains("picture " + ImageLibrary.Short(theirs), log);
            // A received picture is written to the cache as its hash plus .jpg.
            Assert.True(File.Exists(Path.Combine(Game.CacheFolder, theirs + ".jpg")));
            Assert.Contains("Mine: 1  -  From others: 1", Host.Page.Show());

            Game.Use("Show paintings from others", "false");
            // With showing off, the pool holds only my own pictures.
            Assert.Equal(ImageLibrary.Mine, PaintingTransfer.Pool);
            Game.Use("Show paintings from others", "true");
            PhotonNetwork.Leave(201);
            Host.Frames(2);
            // When the player leaves, their picture leaves the pool and the count.
            Assert.Equal(ImageLibrary.Mine, PaintingTransfer.Pool);
            Assert.Contains("From others: 0", Host.Page.Show());
        }

        [Fact]
        public void CachedPicturesAreUsedAndWrongOnesDropped()
        {
            Game.Fresh();
            byte[][] pictures = Enumerable.Range(0, 4).Select(i => Game.Picture(20, 20, (byte)(90 + i), false)).ToArray();
            string[] hashes = pictures.Select(ImageLibrary.Hash).ToArray();
            byte[] garbage = { 9, 9, 9 };
            Directory.CreateDirectory(Game.CacheFolder);
            File.WriteAllBytes(Path.Combine(Game.CacheFolder, hashes[0] + ".jpg"), pictures[0]);
            // This cached file holds another picture's bytes, so it fails its hash.
            File.WriteAllBytes(Path.Combine(Game.CacheFolder, hashes[1] + ".jpg"), pictures[2]);
            PhotonNetwork.Join(202);
            // Announces the four hashes plus the hash of bytes that are not an image.
            Receive(202, PaintingTransfer.AnnounceCode, hashes.Append(ImageLibrary.Hash(garbage)).ToArray());

            // A good cached copy needs no request; a corrupt one is deleted and asked for.
            Assert.True(ImageLibrary.Has(hashes[0]));
            Assert.False(File.Exists(Path.Combine(Game.CacheFolder, hashes[1] + ".jpg")));
            // hashes[0] is served from its good cached copy; the rest, including the corrupt
            // cached one, are requested.
            Assert.Equal(hashes.Skip(1).Append(ImageLibrary.Hash(garbage)), SentTo(202, PaintingTransfer.RequestCode));

            // A reply that wasn't asked for is ignored; wrong or undecodable bytes are dropped and not asked for again.
            string log = Game.Capture(() =>
            {
                // A hash that was never requested is ignored.
                Receive(202, PaintingTransfer.ReplyCode, new object[] { "unasked", pictures[3] });
                Receive(202, PaintingTransfer.ReplyCode, new object[] { hashes[1], pictures[2] });
                Receive(202, PaintingTransfer.ReplyCode, new object[] { ImageLibrary.Hash(garbage), garbage });
                // Setting this again must not make the plugin request the dropped pictures again.
                Game.Use("Show paintings from others", "true");
            });
            Assert.Contains("Dropped picture " + ImageLibrary.Short(hashes[1]) + ": its bytes don't match its hash", log);
            Assert.Contains("Dropped picture " + ImageLibrary.Short(ImageLibrary.Hash(garbage)) + ": not a valid image", log);
            Assert.False(ImageLibrary.Has(hashes[1]) || ImageLibrary.Has("unasked"));
            // Still the four requests from the announce, so nothing was requested a second time.
            Assert.Equal(4, SentTo(202, PaintingTransfer.RequestCode).Length);
        }
    }
}
