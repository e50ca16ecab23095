// Working replacement of the maker's core mod (CyriBex.Core): settings pages bound in the plug-in's
// ConfigFile, module start/teardown, logging, the teardown ledger and word lookup.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace CyriBex.Core
{
    /// <summary>Who decides a setting's value when several peers hold one.</summary>
    public enum SettingPolicy
    {
        Local = 0,
        ClientPreferred,
        HostAuthoritative,
        Recommend,
        Restart,
        ServerOwned,
        Synced
    }

    /// <summary>One setting on a page, bound to one ConfigEntry.</summary>
    public abstract class Setting
    {
        public SettingsPage Page { get; internal set; }
        public string Key { get; internal set; }
        public string Title { get; internal set; }
        public SettingPolicy Policy { get; internal set; }
        public bool Advanced { get; internal set; }
        public bool Live { get; internal set; }
        public bool Hidden { get; internal set; }
        /// <summary>Settings this one depends on; shown only while each is on.</summary>
        public readonly List<Setting<bool>> Parents = new List<Setting<bool>>();
        /// <summary>False while a host owns the value (set by the host through Locked).</summary>
        public bool Locked { get; set; }
        public bool Editable => !Locked;
        /// <summary>"page.key", the id a key hint or window refers to.</summary>
        public string Id => (Page != null ? Page.PageKey + "." : "") + Key;

        public event Action Changed;

        protected void RaiseChanged()
        {
            Action handlers = Changed;
            if (handlers == null) return;
            foreach (Action handler in handlers.GetInvocationList())
            {
                try { handler(); }
                catch (Exception error) { MwLog.Error("setting " + Id + " listener failed: " + error); }
            }
        }

        public abstract ConfigEntryBase Entry { get; }
        public abstract string Text { get; }
        /// <summary>Parses text (invariant culture) and stores it; false with an error when it does not parse.</summary>
        public abstract bool TryWrite(string text, out string error);
    }

    public class Setting<T> : Setting
    {
        public ConfigEntry<T> ConfigEntry { get; }
        public override ConfigEntryBase Entry => ConfigEntry;
        /// <summary>A label shown for the value zero instead of the number (see SettingsPage.LabelZero).</summary>
        public string ZeroLabel { get; internal set; }
        /// <summary>Slider step and whether the slider moves in whole points.</summary>
        public float Step { get; internal set; }
        public bool Points { get; internal set; }

        public Setting(ConfigEntry<T> entry)
        {
            ConfigEntry = entry;
            entry.SettingChanged += delegate { RaiseChanged(); };
        }

        public T Value
        {
            get => ConfigEntry.Value;
            set => ConfigEntry.Value = value;
        }

        public T Default => (T)ConfigEntry.DefaultValue;

        public override string Text => ConfigEntry.GetSerializedValue();

        /// <summary>The label a window shows for this setting: its title.</summary>
        public string ShownLabel => Title;

        public bool TrySetLocal(T value, out string error)
        {
            if (Locked) { error = "locked"; return false; }
            error = null;
            Value = value;
            return true;
        }

        public override bool TryWrite(string text, out string error)
        {
            if (Locked) { error = "locked"; return false; }
            object parsed;
            try { parsed = TomlTypeConverter.ConvertToValue(text, typeof(T)); }
            catch (Exception e) { error = e.Message; return false; }
            error = null;
            Value = (T)parsed;
            return true;
        }
    }

    /// <summary>A button on the settings page: pressing it runs the action when enabled.</summary>
    public class ButtonSetting : Setting
    {
        private readonly Action _click;
        private readonly Func<bool> _enabled;
        public string Label { get; }
        public int Presses { get; private set; }

        public ButtonSetting(string label, Action click, Func<bool> enabled)
        {
            Label = label;
            _click = click;
            _enabled = enabled;
        }

        public bool Enabled => _enabled == null || _enabled();
        public new bool Editable => !Locked && Enabled;
        public override ConfigEntryBase Entry => null;
        public override string Text => Label;
        public override bool TryWrite(string text, out string error) { error = "button"; return false; }

        /// <summary>Runs the action if the button is enabled; true when it ran.</summary>
        public bool Press()
        {
            if (!Enabled) return false;
            Presses++;
            _click?.Invoke();
            RaiseChanged();
            return true;
        }

        public void Click() => Press();
    }

    /// <summary>A key binding setting: runs its action when pressed while its condition holds.</summary>
    public class ShortcutSetting : Setting<KeyboardShortcut>
    {
        public Func<bool> Active { get; }
        public Action Pressed { get; }

        public ShortcutSetting(ConfigEntry<KeyboardShortcut> entry, Func<bool> active, Action pressed) : base(entry)
        {
            Active = active;
            Pressed = pressed;
        }

        public bool IsActive => Active == null || Active();
        /// <summary>The binding is held right now and its condition holds.</summary>
        public bool IsHeld => IsActive && Value.IsPressed();
        public bool IsDown => IsActive && Value.IsDown();

        /// <summary>Runs the action when the binding went down this frame; the host calls this each frame.</summary>
        public bool Poll()
        {
            if (!IsDown) return false;
            Pressed?.Invoke();
            return true;
        }
    }

    /// <summary>A page of settings, all bound in one ConfigFile under section Title.</summary>
    public class SettingsPage
    {
        public ConfigFile Config { get; }
        /// <summary>The page's key (the Key name is taken by the shortcut method).</summary>
        public string PageKey { get; }
        public string Title { get; }
        public readonly List<Setting> Settings = new List<Setting>();

        public SettingsPage(ConfigFile config, string key, string title)
        {
            Config = config;
            PageKey = key;
            Title = title;
        }

        public string Section => Title;

        private TS Add<TS>(TS setting, string key, string title, SettingPolicy policy, bool advanced, bool live) where TS : Setting
        {
            setting.Page = this;
            setting.Key = key;
            setting.Title = title;
            setting.Policy = policy;
            setting.Advanced = advanced;
            setting.Live = live;
            Settings.RemoveAll(s => s.Key == key);
            Settings.Add(setting);
            CyriBex.Core.Settings.Register(setting);
            return setting;
        }

        private ConfigEntry<T> Bind<T>(string key, string title, T def, AcceptableValueBase range)
        {
            return Config.Bind(Section, key, def, new ConfigDescription(title, range));
        }

        public Setting<bool> Toggle(string key, string title, bool defaultValue, SettingPolicy policy = default, bool advanced = false, bool live = false)
        {
            return Add(new Setting<bool>(Bind(key, title, defaultValue, null)), key, title, policy, advanced, live);
        }

        public Setting<bool> Toggle(string key, string title, bool defaultValue, bool advanced, SettingPolicy policy)
        {
            return Toggle(key, title, defaultValue, policy, advanced);
        }

        public Setting<float> Slider(string key, string title, float defaultValue, float minValue, float maxValue, float step,
            SettingPolicy policy = default, bool advanced = false, bool points = false, bool live = false)
        {
            var setting = Add(new Setting<float>(Bind(key, title, defaultValue, new AcceptableValueRange<float>(minValue, maxValue))),
                key, title, policy, advanced, live);
            setting.Step = step;
            setting.Points = points;
            return setting;
        }

        public Setting<string> Choice(string key, string title, string defaultValue, IEnumerable<string> choices,
            SettingPolicy policy = default, bool advanced = false, bool live = false)
        {
            return Add(new Setting<string>(Bind(key, title, defaultValue, new AcceptableValueList<string>(choices.ToArray()))),
                key, title, policy, advanced, live);
        }

        public Setting<string> Text(string key, string title, string defaultValue, SettingPolicy policy = default, bool advanced = false, bool live = false)
        {
            return Add(new Setting<string>(Bind(key, title, defaultValue ?? "", null)), key, title, policy, advanced, live);
        }

        public ButtonSetting Button(string key, string title, string label, Action click, Func<bool> enabled = null)
        {
            return Add(new ButtonSetting(label, click, enabled), key, title, default, false, true);
        }

        public ShortcutSetting Key(string key, string title, KeyboardShortcut defaultValue, Func<bool> active, Action pressed)
        {
            return Add(new ShortcutSetting(Bind(key, title, defaultValue, null), active, pressed), key, title, default, false, true);
        }

        /// <summary>Marks child as shown only while parent is on.</summary>
        public void Depends(Setting child, Setting<bool> parent)
        {
            if (child != null && parent != null && !child.Parents.Contains(parent)) child.Parents.Add(parent);
        }

        public void Hide(Setting setting)
        {
            if (setting != null) setting.Hidden = true;
        }

        public Setting<float> LabelZero(Setting<float> setting, string label)
        {
            setting.ZeroLabel = label;
            return setting;
        }

        /// <summary>Settings shown on the page: not hidden, and each parent on.</summary>
        public IEnumerable<Setting> Visible => Settings.Where(s => !s.Hidden && s.Parents.All(p => p.Value));
    }

    public static class Settings
    {
        /// <summary>Every setting made, by id "page.key".</summary>
        public static readonly Dictionary<string, Setting> All = new Dictionary<string, Setting>();
        public static readonly List<SettingsPage> Pages = new List<SettingsPage>();

        public static SettingsPage Page(ConfigFile config, string key, string title)
        {
            var page = new SettingsPage(config, key, title);
            Pages.RemoveAll(p => p.PageKey == key);
            Pages.Add(page);
            return page;
        }

        internal static void Register(Setting setting) { All[setting.Id] = setting; }

        public static Setting Find(string id) => id != null && All.TryGetValue(id, out var s) ? s : null;

        /// <summary>Removes exactly these keys (bound entries and orphans, any section), then saves.</summary>
        public static int DropRetired(ConfigFile config, IEnumerable<string> keys)
        {
            var retired = new HashSet<string>(keys);
            int dropped = 0;
            foreach (ConfigDefinition def in config.Keys.Where(d => retired.Contains(d.Key)).ToList())
                if (config.Remove(def)) dropped++;
            foreach (ConfigDefinition def in config.OrphanedEntries.Keys.Where(d => retired.Contains(d.Key)).ToList())
                if (config.OrphanedEntries.Remove(def)) dropped++;
            config.Save();
            return dropped;
        }

        /// <summary>Calls Poll on every live shortcut (the host's per-frame input step).</summary>
        public static void PollShortcuts()
        {
            foreach (ShortcutSetting s in All.Values.OfType<ShortcutSetting>().ToList()) s.Poll();
        }
    }

    /// <summary>How the settings window writes: text parsed in invariant culture, refused when locked.</summary>
    public static class SettingsWindow
    {
        public static bool Write(Setting setting, string value)
        {
            if (setting == null) return false;
            if (!setting.TryWrite(value, out string error))
            {
                MwLog.Debug("setting " + setting.Id + " not written: " + error);
                return false;
            }
            return true;
        }

        public static bool IsLocked(Setting setting) => setting == null || !setting.Editable;
    }

    public static class MwLog
    {
        public static ManualLogSource Source = new ManualLogSource("CyriBex");
        private static readonly HashSet<string> Once = new HashSet<string>();

        public static void Debug(string message) => Source.LogDebug(message);
        public static void Info(string message) => Source.LogInfo(message);
        public static void Warn(string message) => Source.LogWarning(message);
        public static void Error(string message) => Source.LogError(message);

        /// <summary>Warns only the first time this key is seen.</summary>
        public static void WarnOnce(string key, string message)
        {
            lock (Once) if (!Once.Add(key)) return;
            Warn(message);
        }
    }

    /// <summary>Undo actions registered by features, run in reverse order at teardown.</summary>
    public static class Ledger
    {
        public static readonly List<(string Name, Action Undo)> Entries = new List<(string, Action)>();

        public static void Add(string name, Action undo) { Entries.Add((name, undo)); }

        public static bool Has(string name) => Entries.Any(e => e.Name == name);

        /// <summary>Runs every undo newest first, reporting failures, and empties the ledger.</summary>
        public static int RunAll()
        {
            int ran = 0;
            for (int i = Entries.Count - 1; i >= 0; i--)
            {
                var (name, undo) = Entries[i];
                try { undo?.Invoke(); ran++; }
                catch (Exception error) { MwLog.Error("ledger " + name + " failed: " + error); }
            }
            Entries.Clear();
            return ran;
        }
    }

    /// <summary>Records what each feature patched or subscribed, and unpatches at teardown.</summary>
    public static class LedgerTrack
    {
        public static readonly Dictionary<string, List<MethodBase>> Patched = new Dictionary<string, List<MethodBase>>();
        public static readonly Dictionary<string, Harmony> Harmonies = new Dictionary<string, Harmony>();
        public static readonly List<(string Label, Action Remove)> Subscriptions = new List<(string, Action)>();

        public static void Patch(Harmony harmony, string label)
        {
            Patched[label] = harmony.GetPatchedMethods().ToList();
            Harmonies[label] = harmony;
        }

        public static void Subscription(string label, Action remove) { Subscriptions.Add((label, remove)); }

        /// <summary>Removes subscriptions and every recorded Harmony instance's patches.</summary>
        public static void RunAll()
        {
            foreach (var (label, remove) in Subscriptions.AsEnumerable().Reverse())
            {
                try { remove?.Invoke(); }
                catch (Exception error) { MwLog.Error("subscription " + label + " failed: " + error); }
            }
            Subscriptions.Clear();
            foreach (var pair in Harmonies)
            {
                try { pair.Value.UnpatchAll(pair.Value.Id); }
                catch (Exception error) { MwLog.Error("unpatch " + pair.Key + " failed: " + error); }
            }
            Harmonies.Clear();
            Patched.Clear();
        }
    }

    public static class ModuleLife
    {
        public enum State { Unknown, Started, Failed, Leaving, Ended }
        public static readonly Dictionary<string, State> States = new Dictionary<string, State>();

        public static State Of(string name) => States.TryGetValue(name, out var s) ? s : State.Unknown;

        /// <summary>Runs init once per module; a failure is logged and the module marked Failed.</summary>
        public static bool Start(string name, Action init)
        {
            if (States.ContainsKey(name) && States[name] != State.Ended) return false;
            try
            {
                init();
                States[name] = State.Started;
                return true;
            }
            catch (Exception error)
            {
                States[name] = State.Failed;
                MwLog.Error(name + " failed to start: " + error);
                return false;
            }
        }

        /// <summary>Runs the teardown the features registered (ledger, then subscriptions and patches).</summary>
        public static void Leaving(string name)
        {
            if (Of(name) != State.Started && Of(name) != State.Failed) return;
            States[name] = State.Leaving;
            Ledger.RunAll();
            LedgerTrack.RunAll();
        }

        public static void End(string name)
        {
            if (Of(name) == State.Ended) return;
            Leaving(name);
            States[name] = State.Ended;
        }
    }

    /// <summary>Words by key, with English fallbacks formatted with the given arguments.</summary>
    public static class Lang
    {
        public static readonly Dictionary<string, string> Words = new Dictionary<string, string>();

        public static string T(string key, string fallback, params object[] args)
        {
            string text = key != null && Words.TryGetValue(key, out var w) ? w : fallback;
            return args == null || args.Length == 0 ? text : string.Format(CultureInfo.CurrentCulture, text, args);
        }

        /// <summary>The word for key, falling back to the given text, unformatted.</summary>
        public static string Derived(string key, string fallback) => key != null && Words.TryGetValue(key, out var w) ? w : fallback;
    }

    /// <summary>Runs a callback, reporting a failure instead of throwing into the caller.</summary>
    public static class SafeRegister
    {
        public static bool Run(string name, Action action)
        {
            try { action(); return true; }
            catch (Exception error) { MwLog.Error(name + " failed: " + error); return false; }
        }
    }

    public static class ModuleSetParity
    {
        /// <summary>Set by the host when the server runs without the core mod.</summary>
        public static bool ServerLacksCyriBex;
    }

    public enum PanelSurface { BuildControls, Terrain }

    /// <summary>Which surfaces this module may draw; the host may give one to another module.</summary>
    public static class PanelOwners
    {
        public static readonly HashSet<PanelSurface> Taken = new HashSet<PanelSurface>();
        public static bool CanUse(PanelSurface surface) => !Taken.Contains(surface);
    }

    public static class WindowInput
    {
        /// <summary>Set by the host while any window takes input.</summary>
        public static bool AnyWindowOpen;
    }

    public static class Keys
    {
        /// <summary>Set by the host while a text field has focus.</summary>
        public static bool TextInputActive;
        /// <summary>Number of times the planting shortcuts were pumped.</summary>
        public static int Pumps;

        /// <summary>Polls every shortcut setting once.</summary>
        public static void PumpFarmingPlanting()
        {
            Pumps++;
            Settings.PollShortcuts();
        }
    }
}
