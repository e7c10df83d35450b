/*
 * Builds the in-game settings page: two sharing toggles, buttons to open the picture folder,
 * reload it and delete downloads, a status line, and three picture sliders. The callbacks tie the
 * settings to the rest of the mod: the toggles notify PaintingTransfer, and any picture slider
 * reloads the player's own folder.
 */
using ModMenu;
using UnityEngine;

namespace CustomPaintings
{
    internal static class ModMenuPage
    {
        internal static void Register()
        {
            ModPage page = ModMenuAPI.RegisterMod("Custom Paintings", true);

            page.AddHeader("Sharing", false);
            page.AddSetting(CustomPaintings.SharePaintings, "Share my paintings", SettingType.Toggle, false, SharingChanged);
            page.AddSetting(CustomPaintings.ShowOthersPaintings, "Show paintings from others", SettingType.Toggle, false, SharingChanged);

            page.AddHeader("My paintings", true);
            page.AddButton("Open my paintings folder", () =>
            {
                // Uri turns the folder path into a file URI, so OpenURL opens the folder itself.
                Application.OpenURL(new System.Uri(ImageLibrary.MyFolder).AbsoluteUri);
            }, false);
            page.AddButton("Reload my paintings", () => CustomPaintings.Instance.ReloadMyPaintings(), false);
            page.AddButton("Delete downloaded paintings", ImageLibrary.ClearCache, false);
            page.AddInfo(StatusText, true);

            page.AddHeader("Pictures", false);
            page.AddSetting(CustomPaintings.MaxImages, "Max pictures", SettingType.Slider, false, PictureSettingChanged);
            page.AddSetting(CustomPaintings.MaxImageSize, "Max picture size", SettingType.Slider, false, PictureSettingChanged);
            page.AddSetting(CustomPaintings.JpgQuality, "JPG quality", SettingType.Slider, false, PictureSettingChanged);
        }

        private static bool SharingChanged(bool v)
        {
            PaintingTransfer.SettingsChanged();
            return true;
        }

        /// <summary>
        /// Size, quality and count each change which JPG bytes, and so which hashes, the folder
        /// yields, so the whole folder is read again. A change made while a load is running doesn't
        /// start a second load.
        /// </summary>
        private static bool PictureSettingChanged(int v)
        {
            CustomPaintings.Instance.ReloadMyPaintings();
            return true;
        }

        /// <summary>
        /// Built afresh from the current state each time it is called; while a load runs it shows
        /// only that one line.
        /// </summary>
        private static string StatusText()
        {
            if (ImageLibrary.Loading)
                return "Loading my paintings...";
            string text = string.Format("Mine: {0}  -  From others: {1}", ImageLibrary.Mine.Count, PaintingTransfer.FromOthers);
            int downloading = PaintingTransfer.Downloading;
            // The download and skipped-file parts are added only when their count is above zero,
            // and the plural s is dropped for exactly one file.
            if (downloading > 0)
                text += string.Format("  -  Downloading {0}", downloading);
            int unsupported = ImageLibrary.Unsupported.Length;
            if (unsupported > 0)
                text += string.Format("\n<color=#FF8A6B>{0} file{1} skipped: only PNG and JPG work</color>", unsupported, unsupported == 1 ? "" : "s");
            return text;
        }
    }
}
