/*
 * Stand-in for the menu plugin: pages of headers, settings, buttons and info lines, kept in order,
 * so that the host can show a page, press a button by its label and set a setting by its label.
 * The last bool of each Add call is the menu's own layout flag; the stand-in has no layout.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;

namespace ModMenu
{
    public enum SettingType { Toggle, Slider }

    public static class ModMenuAPI
    {
        public static readonly List<ModPage> Pages = new List<ModPage>();

        public static ModPage RegisterMod(string name, bool flag)
        {
            ModPage page = new ModPage(name);
            Pages.Add(page);
            return page;
        }
    }

    public class ModPage
    {
        // Each entry: the label it is used by (none for headers and info), its text, and what using it does.
        private readonly List<(string label, Func<string> text, Action<string> use)> _entries = new List<(string, Func<string>, Action<string>)>();

        internal ModPage(string name) => Name = name;

        public string Name { get; }

        public void AddHeader(string text, bool flag) => _entries.Add((null, () => "== " + text + " ==", null));
        public void AddInfo(Func<string> text, bool flag) => _entries.Add((null, text, null));
        public void AddButton(string label, Action pressed, bool flag) => _entries.Add((label, () => "[" + label + "]", value => pressed()));

        // The callback runs after the value is set.
        public void AddSetting<T>(ConfigEntry<T> entry, string label, SettingType type, bool flag, Func<T, bool> changed) =>
            _entries.Add((label, () => label + ": " + entry.Value, value =>
            {
                entry.Value = (T)Convert.ChangeType(value, typeof(T));
                changed(entry.Value);
            }));

        public string Show() => "# " + Name + "\n" + string.Join("\n", _entries.Select(e => e.text()));

        // Presses the button or sets the setting with this label; false if there is none.
        public bool Use(string label, string value = null)
        {
            var entry = _entries.FirstOrDefault(e => e.label == label);
            entry.use?.Invoke(value);
            return entry.use != null;
        }
    }
}
