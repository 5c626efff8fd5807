// Stand-in for the Mod Menu plug-in's API (ModMenu.MenuApi): it keeps the controls that plug-ins add,
// as a menu would list them, and lets a caller use one; what a control answers is printed.
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using Unity.Netcode;

namespace ModMenu
{
    public class MenuControl
    {
        public string Tab, Label, Kind, Note;
        public bool HostOnly, Tuning;
        public string[] Options;
        internal Func<string> Enabled, Current;
        internal Func<string, string> Act;

        public override string ToString() =>
            $"[{Tab}] {Kind} \"{Label}\"{(Current != null ? " = " + Current() : "")}{(Options != null ? " (" + string.Join(" | ", Options) + ")" : "")}" +
            $"{(HostOnly ? " [host]" : "")}{(Tuning ? " [tuning]" : "")}{(Note != null ? " - " + Note : "")}";

        /// <summary>Uses the control; a reason it can't be used, or what it answered, is printed and returned.</summary>
        public string Use(string value = null)
        {
            string reason = Enabled?.Invoke()
                ?? (HostOnly && (NetworkManager.Singleton == null || !NetworkManager.Singleton.IsServer) ? "host only" : null);
            string answer = reason != null ? $"{Label}: can't be used ({reason})" : Act(value);
            if (answer != null) Console.WriteLine($"[Mod Menu] {answer}");
            return answer;
        }
    }

    public static class MenuApi
    {
        public static List<MenuControl> Controls { get; } = new List<MenuControl>();
        private static bool _tuning;

        private static void Add(MenuControl c)
        {
            c.Tuning = _tuning;
            Controls.Add(c);
        }

        public static void Choice(string tab, string label, string[] options, Func<int, string> apply, bool hostOnly = false, string note = null) =>
            Add(new MenuControl
            {
                Tab = tab, Label = label, Kind = "choice", Options = options, HostOnly = hostOnly, Note = note,
                Act = v => int.TryParse(v, out int i) && i >= 0 && i < options.Length ? apply(i) : $"{label}: no choice \"{v}\""
            });

        public static void Button(string tab, string label, Func<string> press, bool hostOnly = false, bool localApply = false,
            Func<string> enabled = null, string note = null) =>
            Add(new MenuControl { Tab = tab, Label = label, Kind = "button", HostOnly = hostOnly, Enabled = enabled, Note = note, Act = _ => press() });

        public static void Toggle(string tab, string label, Func<bool> get, Func<bool, string> set, bool hostOnly = false,
            bool localApply = false, Func<string> enabled = null, string note = null) =>
            Add(new MenuControl
            {
                Tab = tab, Label = label, Kind = "toggle", HostOnly = hostOnly, Enabled = enabled, Note = note,
                Current = () => get() ? "on" : "off", Act = _ => set(!get())
            });

        public static void Setting<T>(string tab, ConfigEntry<T> entry, string label, bool hostOnly = true, string note = null) =>
            Add(new MenuControl
            {
                Tab = tab, Label = label, Kind = "setting", HostOnly = hostOnly, Note = note, Current = entry.GetSerializedValue,
                Act = v =>
                {
                    try { entry.SetSerializedValue(v); }
                    catch (Exception) { return $"{label}: \"{v}\" is not a {typeof(T).Name}"; }
                    return $"{label} set to {entry.GetSerializedValue()}";
                }
            });

        /// <summary>Adds the controls that build makes under the menu's tuning fold.</summary>
        public static void Tuning(Action build)
        {
            _tuning = true;
            try { build(); }
            finally { _tuning = false; }
        }
    }
}
