/*
 * Sets the mod up on load and then drives it each frame. Awake binds the five settings, applies
 * the Harmony patches, starts the transfer and menu code, and begins reading the player's own
 * pictures in a coroutine. Update then ticks the transfer and the painting assignment, but only
 * once a GameManager exists. The settings sit in static fields that the other classes read
 * directly.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace CustomPaintings
{
    [BepInPlugin("TalteRio.CustomPaintings", "CustomPaintings", "1.0.4")]
    [BepInDependency("TalteRio.ModMenu", "1.0.3")]
    public class CustomPaintings : BaseUnityPlugin
    {
        internal static ConfigEntry<bool> SharePaintings;
        internal static ConfigEntry<bool> ShowOthersPaintings;
        internal static ConfigEntry<int> MaxImages;
        internal static ConfigEntry<int> MaxImageSize;
        internal static ConfigEntry<int> JpgQuality;

        internal static CustomPaintings Instance { get; private set; }
        internal static BepInEx.Logging.ManualLogSource Logger => Instance._logger;
        private BepInEx.Logging.ManualLogSource _logger => base.Logger;
        internal Harmony Harmony { get; set; }

        private void Awake()
        {
            // Set first because the static Logger property reads through Instance, so logging any
            // earlier would hit a null reference.
            Instance = this;

            // ScriptEngine parents everything it loads under its own object, which is switched off most of the time.
            base.gameObject.transform.parent = null;
            base.gameObject.hideFlags = HideFlags.HideAndDontSave;

            // Bound before ModMenuPage.Register and ReloadMyPaintings, since both read these
            // entries; BepInEx holds each value inside the AcceptableValueRange given with it.
            SharePaintings = base.Config.Bind("Sharing", "ShareMyPaintings", true,
                "Send the pictures in your BepInEx/CustomPaintings folder to the players you play with.");
            ShowOthersPaintings = base.Config.Bind("Sharing", "ShowPaintingsFromOthers", true,
                "Download and show the pictures other players share.");
            MaxImages = base.Config.Bind("Pictures", "MaxPictures", 50,
                new ConfigDescription("Maximum number of your own pictures to load.", new AcceptableValueRange<int>(1, 200)));
            MaxImageSize = base.Config.Bind("Pictures", "MaxPictureSize", 1024,
                new ConfigDescription("Your pictures are shrunk so their longest side is at most this many pixels. Smaller = faster downloads for others.", new AcceptableValueRange<int>(128, 2048)));
            JpgQuality = base.Config.Bind("Pictures", "JpgQuality", 85,
                new ConfigDescription("JPG quality of the pictures you send.", new AcceptableValueRange<int>(30, 100)));

            Patch();
            PaintingTransfer.Init();
            ModMenuPage.Register();
            ReloadMyPaintings();
            Logger.LogInfo(string.Format("{0} v{1} has loaded! Put pictures in {2}", base.Info.Metadata.GUID, base.Info.Metadata.Version, ImageLibrary.MyFolder));
        }

        internal void ReloadMyPaintings()
        {
            // The coroutine reads one file per frame, and it returns at once if a load is already
            // running.
            base.StartCoroutine(ImageLibrary.LoadMyFolder());
        }

        internal void Patch()
        {
            // The Harmony instance is made once and reused, so patching again after Unpatch uses
            // the same id, and UnpatchSelf removes only patches made under that id.
            if (Harmony == null)
                Harmony = new Harmony(base.Info.Metadata.GUID);
            Harmony.PatchAll();
        }

        internal void Unpatch()
        {
            Harmony?.UnpatchSelf();
        }

        private void Update()
        {
            // Unity's null check: nothing ticks until the game manager exists, and in each frame
            // the transfer ticks before the painting assignment.
            if (!GameManager.instance)
                return;
            PaintingTransfer.Tick();
            PaintingAssigner.Tick();
        }
    }
}
