/*
 * Keeps every picture in memory, keyed by the SHA-256 of its JPG bytes, as both the bytes and a
 * Unity texture in two parallel dictionaries. LoadMyFolder reads the player's folder and passes
 * each file through PrepareImage to shrink and re-encode it. It then hashes and stores each
 * picture, and at the end replaces Mine and raises MineChanged. Pictures from other players come
 * in through AddDownloaded, which checks the hash and writes a copy to the cache folder, and
 * TryLoadFromCache later brings such a copy back into memory. Add is the only place a picture
 * enters the dictionaries.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using BepInEx;
using UnityEngine;

namespace CustomPaintings
{
    // What the other players see. Pictures are downsized and re-encoded as JPG before they're shared.
    //
    // A picture is identified by the SHA-256 hash of its JPG bytes, so a picture received from another player can be
    // checked against the hash it was asked for, and the same picture is only kept once.
    internal static class ImageLibrary
    {
        internal static string MyFolder => Path.Combine(Paths.BepInExRootPath, "CustomPaintings");
        internal static string CacheFolder => Path.Combine(Paths.CachePath, "CustomPaintings");

        /// <summary>
        /// True while LoadMyFolder runs; a second call during that time returns at once instead of
        /// starting another load.
        /// </summary>
        internal static bool Loading { get; private set; }
        // Files in the folder that can't be used, listed in Mod Menu.
        internal static string[] Unsupported { get; private set; } = Array.Empty<string>();

        private static bool IsSupported(string file)
        {
            string ext = Path.GetExtension(file);
            return ext.Equals(".png", StringComparison.OrdinalIgnoreCase)
                || ext.Equals(".jpg", StringComparison.OrdinalIgnoreCase)
                || ext.Equals(".jpeg", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Both dictionaries are keyed by the same hash and written together in Add, so a hash that
        /// Has finds also has a texture.
        /// </summary>
        private static readonly Dictionary<string, byte[]> _bytes = new Dictionary<string, byte[]>();
        private static readonly Dictionary<string, Texture2D> _textures = new Dictionary<string, Texture2D>();

        // Hashes of the pictures currently in the folder, in the order of their file names.
        internal static readonly List<string> Mine = new List<string>();
        /// <summary>
        /// Raised at the end of each finished load, after Mine holds the new list.
        /// </summary>
        internal static event Action MineChanged;

        internal static bool Has(string hash) => _bytes.ContainsKey(hash);
        internal static byte[] GetBytes(string hash) => _bytes.TryGetValue(hash, out var bytes) ? bytes : null;
        internal static Texture2D GetTexture(string hash) => _textures.TryGetValue(hash, out var texture) ? texture : null;

        // Reads everything in the folder into memory, one picture per frame.
        internal static IEnumerator LoadMyFolder()
        {
            if (Loading)
                yield break;
            Loading = true;

            Directory.CreateDirectory(MyFolder);
            string[] files = Directory.GetFiles(MyFolder);
            // The files are sorted by name before Take, so when there are more files than the
            // limit, the first names are kept: with the limit at 50 and 60 pictures, the last 10
            // by name are left out.
            string[] supported = files.Where(IsSupported)
                                      .OrderBy(f => f, StringComparer.OrdinalIgnoreCase)
                                      .Take(CustomPaintings.MaxImages.Value)
                                      .ToArray();

            Unsupported = files.Where(f => !IsSupported(f)).Select(Path.GetFileName).ToArray();
            foreach (string file in Unsupported)
                CustomPaintings.Logger.LogWarning("Skipped " + file + ": only PNG and JPG pictures are supported");

            List<string> mine = new List<string>();
            foreach (string file in supported)
            {
                // Yields before each file, so the decode, GPU resize and hash of one picture fall
                // into one frame.
                yield return null;
                try
                {
                    byte[] jpg = PrepareImage(File.ReadAllBytes(file));
                    string hash = Hash(jpg);
                    // Two files that encode to the same bytes give one entry. A picture that is
                    // already in memory, such as one downloaded from someone else, is not decoded
                    // again.
                    if (!mine.Contains(hash))
                    {
                        if (!Has(hash))
                            Add(hash, jpg);
                        mine.Add(hash);
                    }
                }
                catch (Exception e)
                {
                    CustomPaintings.Logger.LogWarning(string.Format("Skipped {0}: {1}", Path.GetFileName(file), e.Message));
                }
            }

            // Mine is swapped in only after every file is done, so anything reading it during the
            // load still sees the previous list.
            Mine.Clear();
            Mine.AddRange(mine);
            Loading = false;
            CustomPaintings.Logger.LogInfo(string.Format("Loaded {0} of my pictures from {1}", Mine.Count, MyFolder));
            MineChanged?.Invoke();
        }

        // A picture for this hash, already in memory or from the download cache.
        internal static bool TryLoadFromCache(string hash)
        {
            if (Has(hash))
                return true;
            try
            {
                string path = CachePath(hash);
                if (!File.Exists(path))
                    return false;
                byte[] bytes = File.ReadAllBytes(path);
                // A cached file whose contents no longer hash to its name is deleted and treated
                // as missing.
                if (Hash(bytes) != hash)
                {
                    File.Delete(path);
                    return false;
                }
                // If the bytes don't decode, Add throws and the catch below returns false.
                Add(hash, bytes);
                return true;
            }
            catch (Exception e)
            {
                CustomPaintings.Logger.LogWarning("Couldn't read cached picture " + Short(hash) + ": " + e.Message);
                return false;
            }
        }

        // Keeps a picture another player shared, and remembers it on disk for the next levels and restarts.
        internal static bool AddDownloaded(string hash, byte[] bytes)
        {
            // Bytes that don't hash to the requested value are refused before anything is written.
            if (Hash(bytes) != hash)
                return false;
            try
            {
                Directory.CreateDirectory(CacheFolder);
                File.WriteAllBytes(CachePath(hash), bytes);
            }
            catch (Exception e)
            {
                // A failed write is only logged; the picture is still kept in memory.
                CustomPaintings.Logger.LogWarning("Couldn't cache picture: " + e.Message);
            }
            // This call sits outside the try, so if the bytes don't decode, Add's exception goes
            // to the caller.
            Add(hash, bytes);
            return true;
        }

        internal static void ClearCache()
        {
            try
            {
                // Deletes only the .jpg files that CachePath names; pictures already in memory
                // stay loaded.
                if (Directory.Exists(CacheFolder))
                    foreach (FileInfo file in new DirectoryInfo(CacheFolder).GetFiles("*.jpg"))
                        file.Delete();
                CustomPaintings.Logger.LogInfo("Deleted downloaded paintings");
            }
            catch (Exception e)
            {
                CustomPaintings.Logger.LogWarning("Couldn't delete downloaded paintings: " + e.Message);
            }
        }

        private static string CachePath(string hash) => Path.Combine(CacheFolder, hash + ".jpg");

        internal static string Short(string hash) => hash.Length <= 8 ? hash : hash.Substring(0, 8);

        private static void Add(string hash, byte[] jpg)
        {
            var texture = new Texture2D(2, 2, TextureFormat.RGB24, true);
            // On a decode failure the empty texture is destroyed before throwing, so neither
            // dictionary is touched.
            if (!texture.LoadImage(jpg))
            {
                UnityEngine.Object.Destroy(texture);
                throw new InvalidDataException("not a valid image");
            }
            texture.name = "CustomPainting_" + Short(hash);
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.anisoLevel = 4;
            _bytes[hash] = jpg;
            _textures[hash] = texture;
        }

        // Shrinks the picture on the GPU and reads it back as a JPG.
        private static byte[] PrepareImage(byte[] original)
        {
            var source = new Texture2D(2, 2);
            if (!source.LoadImage(original))
            {
                UnityEngine.Object.Destroy(source);
                throw new InvalidDataException("not a valid PNG or JPG");
            }

            int max = CustomPaintings.MaxImageSize.Value;
            // The scale only ever shrinks. With the limit at 1024, a 4000x3000 picture gets scale
            // 0.256 and becomes 1024x768, while a 500x300 picture keeps scale 1 and is only
            // re-encoded.
            float scale = Mathf.Min(1f, max / (float)Mathf.Max(source.width, source.height));
            // Max(1, ...) keeps a very thin picture from rounding to zero pixels on its short
            // side.
            int width = Mathf.Max(1, Mathf.RoundToInt(source.width * scale));
            int height = Mathf.Max(1, Mathf.RoundToInt(source.height * scale));

            RenderTexture target = RenderTexture.GetTemporary(width, height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            RenderTexture previous = RenderTexture.active;
            try
            {
                // Blit draws the source stretched over the smaller target, which does the
                // resizing. ReadPixels then copies from the active RenderTexture, which is why
                // active is switched to the target.
                Graphics.Blit(source, target);
                RenderTexture.active = target;
                var output = new Texture2D(width, height, TextureFormat.RGB24, false);
                output.ReadPixels(new Rect(0, 0, width, height), 0, 0);
                output.Apply();
                byte[] jpg = output.EncodeToJPG(CustomPaintings.JpgQuality.Value);
                UnityEngine.Object.Destroy(output);
                return jpg;
            }
            finally
            {
                // These run even if encoding throws: the previously active target is put back, the
                // temporary texture is released and the decoded source is destroyed.
                RenderTexture.active = previous;
                RenderTexture.ReleaseTemporary(target);
                UnityEngine.Object.Destroy(source);
            }
        }

        internal static string Hash(byte[] bytes)
        {
            // BitConverter gives upper-case pairs joined by dashes; stripping the dashes and
            // lowering the case yields 64 lower-case hex characters, which also serve as the cache
            // file name.
            using (SHA256 sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
        }
    }
}
