/*
 * Replaces the game's built-in paintings with pictures from the shared pool and puts the originals
 * back where no picture can be shown. Tick runs every frame but works only when _dirty is set. If
 * _scanned was cleared, it first does a full scan: it restores everything, re-deals the registered
 * frames' artworks and collects every material slot. Apply then maps each distinct artwork to one
 * pool hash. A new level clears the slots and schedules one extra scan after the first. All
 * choices rest on ordinal sorts, positions rounded to decimetres and a stable level hash, so
 * players with the same pool get the same paintings.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace CustomPaintings
{
    // Every player deals the shared pool over the level's paintings the same way: the built-in artworks sorted by name,
    // each given a picture of the pool, starting at a place the level picks.
    internal static class PaintingAssigner
    {
        /// <summary>
        /// Seconds of unscaled time between a level's first scan and its one follow-up scan.
        /// </summary>
        private const float RescanDelay = 3f;
        /// <summary>
        /// Cached result of the Resources load; _artworkSet holds the same textures as a set and is
        /// dropped whenever this array is reloaded.
        /// </summary>
        private static Texture2D[] _artworks;
        private static HashSet<Texture> _artworkSet;
        private static LevelGenerator _level;
        private static bool _scanned;
        private static bool _dirty;
        /// <summary>
        /// Zero means no follow-up scan is scheduled yet for this level.
        /// </summary>
        private static float _rescanAt;
        private static bool _rescanDone;
        /// <summary>
        /// These counts come from the last FindArtworkSlots and are used only in the log.
        /// </summary>
        private static int _renderersChecked;
        private static int _inactiveRenderers;

        internal static void Register(Renderer renderer)
        {
            _frames.Add(renderer);
            // A new frame means the level has to be scanned again on the next Tick.
            if (_scanned)
                _scanReason = "new painting frame";
            // The reason above changes only if a scan had already run, so frames that register
            // during a level's first load keep "level loaded".
            _scanned = false;
            _dirty = true;
        }

        // A picture was added, removed or downloaded.
        internal static void ImagesChanged()
        {
            _dirty = true;
        }

        /// <summary>
        /// Unity's null check comes first, so a destroyed or missing texture never counts as an
        /// artwork.
        /// </summary>
        internal static bool IsArtwork(Texture texture) => texture && ArtworkSet().Contains(texture);

        internal static void Tick()
        {
            LevelGenerator level = LevelGenerator.Instance;
            // Any change of LevelGenerator.Instance, including to or from null, counts as a new
            // level: everything is rescanned and a follow-up scan is armed.
            if (level != _level)
            {
                _level = level;
                // the old level's slots went with it
                _slots.Clear();
                _scanned = false;
                _dirty = true;
                // Scan once more a little after the level has loaded.
                _rescanAt = 0f;
                _rescanDone = false;
                _scanReason = "level loaded";
            }
            if (!RunManager.instance || !RunManager.instance.levelCurrent || !SemiFunc.RunIsLevel())
                return;
            // Wait until the level has been generated.
            if (level && !level.Generated)
                return;
            // The second scan, RescanDelay seconds after the first.
            if (!_rescanDone && _rescanAt > 0f && Time.unscaledTime >= _rescanAt)
            {
                // Set first, so that neither this block nor the scheduling below runs again for
                // this level, which gives exactly one follow-up scan. For example, a first scan at
                // unscaled time 100 schedules 103, and the first Tick at or after 103 lands here.
                _rescanDone = true;
                _scanned = false;
                _dirty = true;
                _scanReason = string.Format("{0:0} s after level load", RescanDelay);
            }
            if (!_dirty)
                return;
            // Cleared before the work, so a failure inside is logged once rather than every frame;
            // a later Register or ImagesChanged sets it again.
            _dirty = false;
            try
            {
                if (!_scanned)
                {
                    _scanned = true;
                    // Only a level's first scan arms the follow-up, and only when a LevelGenerator
                    // exists.
                    if (level && !_rescanDone && _rescanAt <= 0f)
                        _rescanAt = Time.unscaledTime + RescanDelay;

                    // The order matters. Restoring first puts the built-in artworks back, so
                    // FindArtworkSlots can recognise them by texture. Re-dealing the frames before
                    // the search makes each slot record the artwork that every player now shares.
                    RestoreAll();
                    _frames.RemoveAll(f => !f);
                    MakeFramesMatchForEveryone();
                    FindArtworkSlots();
                }
                // Details are logged only when a level generator exists or some slots were found.
                Apply(level || _slots.Count > 0);
            }
            catch (System.Exception e)
            {
                CustomPaintings.Logger.LogWarning(string.Format("Couldn't update paintings: {0}", e));
            }
        }

        // CanvasAssigner picks each frame's artwork on every machine by itself. Deal them out the same way everywhere:
        // frames sorted by position, artworks in order, starting at a place the level picks.
        private static void MakeFramesMatchForEveryone()
        {
            Texture2D[] artworks = Artworks();
            if (artworks.Length == 0)
                return;
            // For example, with 12 artworks and a level hash that leaves remainder 5, the first
            // frame by position gets artwork 5 and the eighth wraps round to artwork 0.
            int startAt = (int)(StableHash(LevelKey()) % (uint)artworks.Length);
            // PositionKey rounds each coordinate to tenths and pads it to eight digits: x = 1.234
            // becomes 12 and is written as 00000012. The three parts are joined with "|" and
            // compared ordinally.
            List<Renderer> frames = _frames.OrderBy(f => PositionKey(f.transform.position), System.StringComparer.Ordinal).ToList();
            // .material gives each frame its own material instance, so setting one frame's texture
            // leaves the other frames unchanged.
            for (int i = 0; i < frames.Count; i++)
                frames[i].material.mainTexture = artworks[(i + startAt) % artworks.Length];
        }

        // Every material in the scene that shows a built-in artwork or is a painting's surface.
        private static void FindArtworkSlots()
        {
            _slots.Clear();
            _renderersChecked = 0;
            _inactiveRenderers = 0;
            HashSet<Texture> artworks = ArtworkSet();
            HashSet<Renderer> frames = new HashSet<Renderer>(_frames);
            // The true argument includes inactive objects, so paintings in parts of the level not
            // yet switched on are found too.
            foreach (Renderer renderer in Object.FindObjectsOfType<Renderer>(true))
            {
                _renderersChecked++;
                if (!renderer.gameObject.activeInHierarchy)
                    _inactiveRenderers++;
                // Shared materials are checked first, so only renderers that actually hold a
                // painting have their materials instanced below.
                if (!renderer.sharedMaterials.Any(m => ArtworkProperty(renderer, m, artworks) != null))
                    continue;
                // The renderer's own material instances, so changing one painting leaves the others that share its material alone.
                foreach (Material material in renderer.materials)
                {
                    string property = ArtworkProperty(renderer, material, artworks);
                    if (property == null)
                        continue;
                    _slots.Add(new Slot
                    {
                        Renderer = renderer,
                        Material = material,
                        Property = property,
                        Artwork = material.GetTexture(property),
                        Scale = material.GetTextureScale(property),
                        Offset = material.GetTextureOffset(property),
                        IsFrame = frames.Contains(renderer),
                        Aspect = HangingAspect(renderer, material.GetTexture(property)),
                    });
                }
            }
        }

        private static void Apply(bool logDetails)
        {
            // Slots whose material was destroyed since the scan are dropped before dealing.
            _slots.RemoveAll(s => !s.Material);
            string[] pool = PaintingTransfer.Pool;
            // An empty pool gives zero, which avoids a modulo by zero; the key is the same level
            // key the frames use, so every player agrees.
            int startAt = pool.Length == 0 ? 0 : (int)(StableHash(LevelKey()) % (uint)pool.Length);

            // Each built-in artwork, sorted by name, gets one picture of the pool, so every painting that shows the same
            // artwork shows the same picture.
            List<Texture> artworks = _slots.Select(s => s.Artwork).Distinct().OrderBy(t => t.name, System.StringComparer.Ordinal).ToList();
            Dictionary<Texture, string> assigned = new Dictionary<Texture, string>();
            // For example, with artworks A, B and C sorted by name, a pool of 5 and startAt 3, A
            // gets pool[3], B gets pool[4] and C gets pool[0]. With a pool of 2, only A and B get
            // pictures and C stays as it is.
            for (int i = 0; i < artworks.Count && i < pool.Length; i++)
                assigned[artworks[i]] = pool[(i + startAt) % pool.Length];

            StringBuilder log = new StringBuilder();
            log.AppendLine(string.Format("Paintings in {0} ({1}): {2} CanvasAssigner frames registered, ", DescribeLevel(), _scanReason, _frames.Count)
                + string.Format("{0} built-in Canvas artworks, {1} renderers checked ({2} inactive), ", Artworks().Length, _renderersChecked, _inactiveRenderers)
                + string.Format("{0} painting slots found; pool {1} pictures ({2} mine, ", _slots.Count, pool.Length, ImageLibrary.Mine.Count)
                + string.Format("{0} from others, {1} still downloading)", PaintingTransfer.FromOthers, PaintingTransfer.Downloading));
            int applied = 0;
            // Sorted by position only so the log reads the same on every machine; which picture a
            // slot gets depends on its artwork alone.
            foreach (Slot slot in _slots.OrderBy(s => PositionKey(s.Renderer ? s.Renderer.transform.position : Vector3.zero), System.StringComparer.Ordinal))
            {
                string hash = assigned.TryGetValue(slot.Artwork, out string h) ? h : null;
                Texture2D picture = hash != null ? ImageLibrary.GetTexture(hash) : null;
                string action;
                // A hash without a texture means the picture is assigned but not yet in memory, so
                // the slot shows its artwork until a later Apply.
                if (picture != null)
                {
                    ShowPicture(slot, picture);
                    applied++;
                    action = "picture " + ImageLibrary.Short(hash);
                }
                else
                {
                    Restore(slot);
                    action = hash != null ? "kept normal (picture " + ImageLibrary.Short(hash) + " still downloading)"
                           : pool.Length == 0 ? "kept normal (no pictures in the pool)"
                           : "kept normal (no picture left)";
                }
                string location = slot.Renderer ? Format(slot.Renderer.transform.position) + " " + ShortPath(slot.Renderer.transform) : "(destroyed)";
                log.AppendLine("  " + (slot.IsFrame ? "frame" : "fixed") + " \"" + (slot.Renderer ? slot.Renderer.name : "?") + "\" at " + location + " "
                    + string.Format("[{0}] artwork \"{1}\" ({2:0.00}:1) -> {3}", slot.Property, slot.Artwork.name, slot.Aspect, action));
            }
            if (_slots.Count == 0)
                log.AppendLine("  No painting slots found: no \"painting\" mesh or painting material in the level.");
            log.Append(string.Format("{0} of {1} artworks get a custom picture ({2} of {3} paintings, {4} pictures available)",
                assigned.Count, artworks.Count, applied, _slots.Count, pool.Length));
            if (logDetails)
                CustomPaintings.Logger.LogInfo(log.ToString());
        }

        // The picture keeps its proportions and fills the frame; what sticks out is cut off evenly on both sides.
        private static void ShowPicture(Slot slot, Texture2D picture)
        {
            float frame = slot.Aspect;
            float aspect = (float)picture.width / picture.height;
            Vector2 scale = Vector2.one;
            Vector2 offset = Vector2.zero;
            // When the picture is wider than the frame, a narrower horizontal slice is shown: a
            // 2:1 picture in a 1.5:1 frame gets scale.x 0.75 and offset.x 0.125, cutting an eighth
            // off each side. Otherwise the same happens vertically, so a square picture in that
            // frame shows the middle two-thirds of its height.
            if (aspect > frame)
            {
                scale.x = frame / aspect;
                offset.x = (1f - scale.x) / 2f;
            }
            else
            {
                scale.y = aspect / frame;
                offset.y = (1f - scale.y) / 2f;
            }
            slot.Material.SetTexture(slot.Property, picture);
            slot.Material.SetTextureScale(slot.Property, scale);
            slot.Material.SetTextureOffset(slot.Property, offset);
        }

        private static void Restore(Slot slot)
        {
            // Puts back the texture, scale and offset recorded when the slot was found.
            slot.Material.SetTexture(slot.Property, slot.Artwork);
            slot.Material.SetTextureScale(slot.Property, slot.Scale);
            slot.Material.SetTextureOffset(slot.Property, slot.Offset);
        }

        private static void RestoreAll()
        {
            // Destroyed materials are skipped because there is nothing left to restore on them.
            foreach (Slot slot in _slots)
                if (slot.Material)
                    Restore(slot);
            _slots.Clear();
        }

        // The game's built-in paintings, from Resources/Canvas.
        internal static Texture2D[] Artworks()
        {
            // Reloaded when never loaded, when empty, or when any cached texture has been
            // destroyed; the set is cleared so ArtworkSet rebuilds it from the new array.
            if (_artworks == null || _artworks.Length == 0 || _artworks.Any(t => !t))
            {
                _artworks = Resources.LoadAll<Texture2D>("Canvas").Where(t => t).OrderBy(t => t.name, System.StringComparer.Ordinal).ToArray();
                _artworkSet = null;
            }
            return _artworks;
        }

        private static HashSet<Texture> ArtworkSet()
        {
            // Artworks() is called first, so a reload there clears _artworkSet before it is
            // checked.
            Texture2D[] artworks = Artworks();
            return _artworkSet ?? (_artworkSet = new HashSet<Texture>(artworks));
        }

        // '_MainTex' on a painting's surface, else the first texture property that holds a built-in artwork.
        private static string ArtworkProperty(Renderer renderer, Material material, HashSet<Texture> artworks)
        {
            if (!material)
                return null;
            // A painting surface uses _MainTex even when its texture isn't one of the built-in
            // artworks.
            if (IsPaintingSurface(renderer, material))
                return "_MainTex";
            foreach (string property in material.GetTexturePropertyNames())
            {
                Texture texture = material.GetTexture(property);
                if (texture && artworks.Contains(texture))
                    return property;
            }
            return null;
        }

        // A textured material that isn't a frame, on a renderer called 'painting' or itself called 'painting ...'.
        private static bool IsPaintingSurface(Renderer renderer, Material material)
        {
            if (!material.HasProperty("_MainTex") || !material.mainTexture)
                return false;
            string materialName = material.name;
            // For example, a material named "Painting Frame" is rejected here, while "painting
            // oak", or any material on a renderer named "Painting", passes.
            if (materialName.IndexOf("frame", System.StringComparison.OrdinalIgnoreCase) >= 0)
                return false;
            return renderer.name.Equals("painting", System.StringComparison.OrdinalIgnoreCase)
                || materialName.StartsWith("painting ", System.StringComparison.OrdinalIgnoreCase);
        }

        // The geometry says how wide the hung picture is; the artwork only if there's none.
        private static float HangingAspect(Renderer renderer, Texture artwork)
        {
            Vector3 size = renderer.bounds.size;
            // Takes the larger horizontal extent, since a painting may face along either world
            // axis: bounds of 1.2 x 0.8 x 0.02 give 1.2 / 0.8 = 1.5.
            float width = Mathf.Max(size.x, size.z);
            // Very flat or tiny bounds, 0.05 or less, fall back to the artwork's pixel ratio.
            if (size.y > 0.05f && width > 0.05f)
                return width / size.y;
            return (float)artwork.width / artwork.height;
        }

        // FNV-1a: the same on every machine, unlike string.GetHashCode().
        private static uint StableHash(string text)
        {
            // unchecked lets the multiply wrap around in 32 bits; each UTF-16 char is XORed in and
            // then multiplied.
            unchecked
            {
                uint hash = 2166136261;
                foreach (char c in text)
                    hash = (hash ^ c) * 16777619;
                return hash;
            }
        }

        // The run, level and which visit: a fresh pick every level, the same pick for everyone inside one.
        private static string LevelKey()
        {
            RunManager run = RunManager.instance;
            if (!run || !run.levelCurrent)
                return "";
            // The level's name plus the count of completed levels; with no run or no current level
            // it is empty.
            return run.levelCurrent.name + "#" + run.levelsCompleted;
        }

        private static string DescribeLevel()
        {
            string key = LevelKey();
            return key.Length > 0 ? key : "(no level)";
        }

        // Scene position, to the decimetre, as a key for sorting that comes out the same on every machine.
        private static string PositionKey(Vector3 p) =>
            string.Format("{0:D8}|{1:D8}|{2:D8}", Mathf.RoundToInt(p.x * 10f), Mathf.RoundToInt(p.y * 10f), Mathf.RoundToInt(p.z * 10f));

        private static string Format(Vector3 v) => string.Format("({0:0.00}, {1:0.00}, {2:0.00})", v.x, v.y, v.z);

        private static string ShortPath(Transform transform, int depth = 4)
        {
            List<string> names = new List<string>();
            Transform current = transform;
            // Walks up at most depth names and reverses them into root-first order; ".../" marks
            // that more ancestors were left out, so E under A/B/C/D gives .../B/C/D/E.
            while (current && names.Count < depth)
            {
                names.Add(current.name);
                current = current.parent;
            }
            names.Reverse();
            return (current ? ".../" : "") + string.Join("/", names);
        }

        /// <summary>
        /// Frame renderers handed to Register; destroyed ones are removed at each scan.
        /// </summary>
        private static readonly List<Renderer> _frames = new List<Renderer>();
        private static readonly List<Slot> _slots = new List<Slot>();
        /// <summary>
        /// Why the last scan happened, shown only in the log.
        /// </summary>
        private static string _scanReason = "";

        // One material showing a painting, with what it showed before.
        private sealed class Slot
        {
            public Renderer Renderer;
            public Material Material;
            public string Property = "";
            public Texture Artwork;
            public Vector2 Scale;
            public Vector2 Offset;
            /// <summary>
            /// Only used to label the slot in the log.
            /// </summary>
            public bool IsFrame;
            /// <summary>
            /// Width over height of the surface, worked out once when the slot is found.
            /// </summary>
            public float Aspect;
        }
    }

    // The game's CanvasAssigner has just given its frame an artwork: the frame is registered so it is dealt the same way everywhere.
    [HarmonyPatch(typeof(CanvasAssigner), "Start")]
    internal static class CanvasAssignerPatch
    {
        private static void Postfix(CanvasAssigner __instance)
        {
            foreach (Renderer renderer in __instance.GetComponentsInChildren<Renderer>())
                if (renderer.sharedMaterials.Any(m => m && PaintingAssigner.IsArtwork(m.mainTexture)))
                    PaintingAssigner.Register(renderer);
        }
    }
}
