// Working replacement of the maker's core mod (CyriBex.UI): value-holding UI controls built under a
// parent transform, the build window with its option rows, themes and key hints.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using CyriBex.Core;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace CyriBex.UI
{
    /// <summary>
    /// Builds UI controls as MonoBehaviours on new GameObjects under a given parent, each holding
    /// its own value. Kit's factory methods set the starting value through code-side setters, which
    /// clamp or snap without calling back. User-style calls (Click, Set, Step, Drag, Choose, Type)
    /// first check Usable, then store the value and invoke OnChanged. For example, a slider with
    /// Min 0 and StepSize 0.5 dragged to 1.3 snaps to 1.5. OpenBuildMenu destroys the previous
    /// options area, makes a fresh BuildWindowOptions and, only when the local player holds a tool,
    /// selects the player's piece and raises Opening to each handler, logging any that throw.
    /// KeyHints reads combos from Settings.Find or NativeKeys, and ReplaceBuildHints registers a
    /// Ledger undo that clears its callbacks.
    /// </summary>
    public enum TextRole { Body, Caption, Title, Header }

    public static class Theme
    {
        public static Color Text = new Color(0.9f, 0.9f, 0.9f, 1f);
        public static Color TextDim = new Color(0.6f, 0.6f, 0.6f, 1f);
        public static Color Bad = new Color(0.9f, 0.3f, 0.3f, 1f);
        public static float ControlHeight = 28f;

        public static void StyleText(TMP_Text text, TextRole role)
        {
            if (text == null) return;
            text.color = role == TextRole.Caption ? TextDim : Text;
            text.fontSize = role == TextRole.Title ? 22f : role == TextRole.Header ? 18f : role == TextRole.Caption ? 12f : 14f;
        }
    }

    /// <summary>Layout helpers: fixed sizes and stacking containers.</summary>
    public static class TipParts
    {
        /// <summary>Sets the element's flexible width, preferred width and preferred height (0 leaves it).</summary>
        public static LayoutElement Size(Component target, float flexible, float width, float height)
        {
            LayoutElement layout = target.GetComponent<LayoutElement>() ?? target.gameObject.AddComponent<LayoutElement>();
            layout.flexibleWidth = flexible;
            if (width > 0f) { layout.preferredWidth = width; layout.minWidth = width; }
            if (height > 0f) { layout.preferredHeight = height; layout.minHeight = height; }
            return layout;
        }

        public static RectTransform Stack(Transform parent, string name, bool horizontal)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            if (horizontal) go.AddComponent<HorizontalLayoutGroup>();
            else go.AddComponent<VerticalLayoutGroup>();
            return (RectTransform)go.transform;
        }
    }

    /// <summary>Base of every kit control: a MonoBehaviour on its own GameObject.</summary>
    public abstract class KitControl : MonoBehaviour
    {
        public bool Interactable = true;
        public bool Locked;
        /// <summary>True when the user may change the value (interactable and not locked).</summary>
        public bool Usable => Interactable && !Locked && isActiveAndEnabled;

        internal static T Make<T>(Transform parent, string name) where T : KitControl
        {
            var go = new GameObject(name, typeof(RectTransform));
            if (parent != null) go.transform.SetParent(parent, false);
            return go.AddComponent<T>();
        }
    }

    public class KitToggle : KitControl
    {
        public bool Value { get; private set; }
        public string Label;
        public Action<bool> OnChanged;

        public void SetValueWithoutNotify(bool value) { Value = value; }

        /// <summary>The user's click: flips the value and notifies, unless locked.</summary>
        public bool Click() => Set(!Value);

        public bool Set(bool value)
        {
            if (!Usable) return false;
            if (value == Value) return true;
            Value = value;
            OnChanged?.Invoke(value);
            return true;
        }
    }

    public class KitStepper : KitControl
    {
        public int Min, Max;
        private int _value;
        public Action<int> OnChanged;

        /// <summary>Setting the value from code clamps it and does not notify.</summary>
        public int Value { get => _value; set => _value = Math.Max(Min, Math.Min(Max, value)); }

        public bool Step(int delta)
        {
            if (!Usable) return false;
            int next = Math.Max(Min, Math.Min(Max, _value + delta));
            if (next == _value) return false;
            _value = next;
            OnChanged?.Invoke(next);
            return true;
        }
    }

    public class KitSlider : KitControl
    {
        public float Min, Max, StepSize;
        private float _value;
        public string ZeroLabel;
        public string Unit;
        public Action<float> OnChanged;

        public float Value { get => _value; set => _value = Snap(value); }

        public float Snap(float value)
        {
            value = Mathf.Clamp(value, Min, Max);
            return StepSize > 0f ? Mathf.Clamp(Min + Mathf.Round((value - Min) / StepSize) * StepSize, Min, Max) : value;
        }

        /// <summary>The shown text: the zero label for zero, else the number and unit.</summary>
        public string Shown => _value == 0f && ZeroLabel != null ? ZeroLabel
            : _value.ToString("0.##", System.Globalization.CultureInfo.CurrentCulture) + (string.IsNullOrEmpty(Unit) ? "" : " " + Unit);

        public bool Drag(float value)
        {
            if (!Usable) return false;
            value = Snap(value);
            if (value == _value) return false;
            _value = value;
            OnChanged?.Invoke(value);
            return true;
        }
    }

    /// <summary>A control that holds one of a fixed number of choices.</summary>
    public abstract class KitChoice : KitControl
    {
        private int _index;
        public Action<int> OnChanged;

        protected abstract int Count { get; }

        public int Index { get => _index; set => _index = Math.Max(0, Math.Min(Count - 1, value)); }

        public bool Choose(int index)
        {
            if (!Usable || index < 0 || index >= Count) return false;
            _index = index;
            OnChanged?.Invoke(index);
            return true;
        }
    }

    public class KitSegmented : KitChoice
    {
        public string[] Labels = new string[0];
        protected override int Count => Labels.Length;
    }

    public class KitButton : KitControl
    {
        public string Label;
        public string Glyph;
        public bool Compact;
        public bool Fit;
        public Action OnClick;
        public bool interactable { get => Interactable; set => Interactable = value; }

        public bool Click()
        {
            if (!Usable) return false;
            OnClick?.Invoke();
            return true;
        }
    }

    public class KitDropdown : KitChoice
    {
        public string[] Options = new string[0];
        protected override int Count => Options.Length;
    }

    public class KitTextField : KitControl
    {
        /// <summary>True while some text field has focus.</summary>
        public static bool Typing => Focused != null;
        public static KitTextField Focused;

        public string Value = "";
        public Action<string> OnChanged;

        public void Focus() { Focused = this; }
        public void Blur() { if (Focused == this) Focused = null; }

        public bool Type(string text)
        {
            if (!Usable) return false;
            Value = text ?? "";
            OnChanged?.Invoke(Value);
            return true;
        }

        private void OnDisable() => Blur();
    }

    public class KitRow : KitControl
    {
        public string Label;
        public bool Selected;
        public Action OnClick;

        public void Click() { OnClick?.Invoke(); }
    }

    public class KitList : KitControl
    {
        public float Height;
        public RectTransform Content => (RectTransform)transform;
        public readonly List<KitRow> Rows = new List<KitRow>();

        public KitRow AddRow(string label)
        {
            KitRow row = Make<KitRow>(transform, label);
            row.Label = label;
            Kit.Label(row.transform, "Label", label);
            Rows.Add(row);
            return row;
        }
    }

    public class KitGrid : KitControl
    {
        public int Columns;
        public readonly List<Transform> Cells = new List<Transform>();

        /// <summary>A new cell, filling rows of Columns from the left.</summary>
        public Transform Next()
        {
            var cell = TipParts.Stack(transform, "Cell" + Cells.Count, true);
            Cells.Add(cell);
            return cell;
        }
    }

    public class KitPanel : KitControl
    {
        public string Title;
        public float Width;
        public Transform Content;

        public void Close() { Destroy(gameObject); }
    }

    /// <summary>Hover tips for a panel's lines.</summary>
    public class KitTips
    {
        public KitPanel Panel;
        public Transform Root;
        public readonly Dictionary<GameObject, string> Tips = new Dictionary<GameObject, string>();

        public static KitTips For(KitPanel panel, Transform root) => new KitTips { Panel = panel, Root = root };

        public void Add(GameObject target, string tip) { if (target != null) Tips[target] = tip; }
        public string TipOf(GameObject target) => target != null && Tips.TryGetValue(target, out var t) ? t : null;
    }

    public static class Kit
    {
        public static readonly Dictionary<string, string> Words = new Dictionary<string, string>();
        /// <summary>Every window opened through Window, newest last.</summary>
        public static readonly List<KitPanel> Windows = new List<KitPanel>();
        public static Transform WindowRoot;

        public static string Word(string key, string english) => key != null && Words.TryGetValue(key, out var w) ? w : english;

        public static TextMeshProUGUI Label(Transform parent, string name, string text)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var label = go.AddComponent<TextMeshProUGUI>();
            label.text = text ?? "";
            Theme.StyleText(label, TextRole.Body);
            return label;
        }

        public static KitToggle Toggle(Transform parent, string label, bool value, Action<bool> changed)
        {
            var t = KitControl.Make<KitToggle>(parent, "Toggle");
            t.Label = label;
            t.SetValueWithoutNotify(value);
            t.OnChanged = changed;
            if (label != null) Label(t.transform, "Label", label);
            return t;
        }

        public static KitStepper Stepper(Transform parent, int value, int min, int max, Action<int> changed)
        {
            var s = KitControl.Make<KitStepper>(parent, "Stepper");
            s.Min = min;
            s.Max = max;
            s.Value = value;
            s.OnChanged = changed;
            return s;
        }

        public static KitSlider Slider(Transform parent, float min, float max, float value, float step, Action<float> changed)
        {
            var s = KitControl.Make<KitSlider>(parent, "Slider");
            s.Min = min;
            s.Max = max;
            s.StepSize = step;
            s.Value = value;
            s.OnChanged = changed;
            return s;
        }

        public static KitSegmented Segmented(Transform parent, string[] labels, int index, Action<int> changed)
        {
            var s = KitControl.Make<KitSegmented>(parent, "Segmented");
            s.Labels = labels ?? new string[0];
            s.Index = index;
            s.OnChanged = changed;
            return s;
        }

        public static KitButton Button(Transform parent, string label, Action click, bool primary = true)
        {
            var b = KitControl.Make<KitButton>(parent, "Button");
            // A button is sized by its layout element, which callers adjust.
            b.gameObject.AddComponent<LayoutElement>();
            b.Label = label;
            b.OnClick = click;
            Label(b.transform, "Label", label);
            return b;
        }

        public static KitDropdown Dropdown(Transform parent, string[] options, int index, Action<int> changed)
        {
            var d = KitControl.Make<KitDropdown>(parent, "Dropdown");
            d.Options = options ?? new string[0];
            d.Index = index;
            d.OnChanged = changed;
            return d;
        }

        public static KitTextField TextField(Transform parent, string value, Action<string> changed)
        {
            var f = KitControl.Make<KitTextField>(parent, "TextField");
            f.Value = value ?? "";
            f.OnChanged = changed;
            return f;
        }

        /// <summary>A search box: a text field whose typing calls the query callback.</summary>
        public static KitTextField Search(Transform parent, string placeholder, Action<string> query)
        {
            var f = TextField(parent, "", query);
            f.name = "Search";
            return f;
        }

        public static KitList List(Transform parent, float height)
        {
            var l = KitControl.Make<KitList>(parent, "List");
            l.Height = height;
            TipParts.Size(l, 1f, 0f, height);
            return l;
        }

        public static KitGrid Grid(Transform parent, int columns)
        {
            var g = KitControl.Make<KitGrid>(parent, "Grid");
            g.Columns = Math.Max(1, columns);
            return g;
        }

        public static TextMeshProUGUI Section(Transform parent, string title, string tip, bool collapsible)
        {
            var label = Label(parent, "Section", title);
            Theme.StyleText(label, TextRole.Header);
            return label;
        }

        public static KitPanel Panel(Transform parent, string title, float width)
        {
            var p = KitControl.Make<KitPanel>(parent, "Panel");
            p.Title = title;
            p.Width = width;
            p.Content = TipParts.Stack(p.transform, "Content", false);
            if (title != null) Label(p.Content, "Title", title);
            return p;
        }

        /// <summary>A panel on the window root; height is a fraction of the screen.</summary>
        public static KitPanel Window(string title, float width, float height)
        {
            var p = Panel(WindowRoot, title, width);
            p.name = "Window";
            Windows.RemoveAll(w => w == null);
            Windows.Add(p);
            return p;
        }
    }

    /// <summary>The build menu; the host calls OpenBuildMenu when the player opens it, and it shows until closed. Each
    /// opening gives the menu a fresh options area and raises Opening there for the local player's held tool, its
    /// selected piece chosen.</summary>
    public class BuildUi : MonoBehaviour
    {
        public RectTransform m_pieceView;
        public RectTransform m_pieceButtonsContainer;
        public bool IsOpen;
        public BuildWindowOptions Options;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OpenBuildMenu()
        {
            IsOpen = true;
            ShowSelection(true);
            gameObject.SetActive(true);
            if (Options != null) Destroy(Options.Root.gameObject);
            Transform area = new GameObject("Options", typeof(RectTransform)).transform;
            area.SetParent(transform, false);
            Options = new BuildWindowOptions(area);
            Player player = Player.m_localPlayer;
            ItemDrop.ItemData tool = player == null ? null : player.GetRightItem();
            if (tool == null) return;
            Options.Select(player.GetSelectedPiece());
            Options.RaiseOpening(tool.m_shared.m_name);
        }

        public void CloseBuildMenu() { IsOpen = false; ShowSelection(false); gameObject.SetActive(false); }

        /// <summary>The game's piece selection shows while the menu is open.</summary>
        static void ShowSelection(bool visible) { if (Hud.instance != null) Hud.instance.m_pieceSelectionVisible = visible; }
    }

    /// <summary>The options area of the build window: rows added by features when it opens.</summary>
    public class BuildWindowOptions
    {
        /// <summary>Raised with the tool's name and the window each time the build window opens.</summary>
        public static event Action<string, BuildWindowOptions> Opening;

        public readonly Transform Root;
        public readonly List<RectTransform> Rows = new List<RectTransform>();
        public Piece Selected { get; private set; }
        public int Redraws { get; private set; }
        public Func<Piece, int> SpotCount;
        public Func<Player, Piece, Vector2?> CostQuoteAim;
        public Func<Player, Piece, Vector2?, (int?, IReadOnlyList<(ItemDrop.ItemData Item, int Count, int Had)>)?> CostQuote;
        public event Action<Piece> SelectionChanged;

        public BuildWindowOptions(Transform root = null)
        {
            Root = root ?? new GameObject("BuildWindowOptions", typeof(RectTransform)).transform;
        }

        /// <summary>Creates a window and raises Opening for the tool (the host's entry point).</summary>
        public static BuildWindowOptions Open(string tool, Transform root = null)
        {
            var window = new BuildWindowOptions(root);
            window.RaiseOpening(tool);
            return window;
        }

        public void RaiseOpening(string tool)
        {
            Action<string, BuildWindowOptions> handlers = Opening;
            if (handlers == null) return;
            foreach (Action<string, BuildWindowOptions> handler in handlers.GetInvocationList())
            {
                try { handler(tool, this); }
                catch (Exception error) { MwLog.Error("build window option failed: " + error); }
            }
        }

        public RectTransform AddRow()
        {
            var row = TipParts.Stack(Root, "Row" + Rows.Count, true);
            Rows.Add(row);
            return row;
        }

        public void Select(Piece piece)
        {
            Selected = piece;
            SelectionChanged?.Invoke(piece);
        }

        /// <summary>Asks the window to redraw.</summary>
        public void Changed() { Redraws++; }
    }

    /// <summary>One key hint: a bound shortcut by id ("page.key") or a native button, with its label.</summary>
    public class KeyHint
    {
        public string BindId;
        public string Label;
        public bool IsNative;

        public static KeyHint Bound(string bindId, string label) => new KeyHint { BindId = bindId, Label = label };
        public static KeyHint Native(string button, string label) => new KeyHint { BindId = button, Label = label, IsNative = true };

        /// <summary>The live text of the hint's key ("" when unbound).</summary>
        public string KeyText => KeyHints.Lookup(BindId);
    }

    public static class KeyHintMath
    {
        /// <summary>Capitalises each part of a "a+b" combo: "leftShift+f4" gives "LeftShift+F4".</summary>
        public static string Cap(string combo)
        {
            if (string.IsNullOrEmpty(combo)) return "";
            return string.Join("+", combo.Split('+').Select(p => p.Trim()).Where(p => p.Length > 0)
                .Select(p => char.ToUpperInvariant(p[0]) + p.Substring(1)));
        }

        /// <summary>Rows of {key text, label} for each hint whose key is bound.</summary>
        public static List<string[]> Format(IEnumerable<KeyHint> hints, Func<string, string> lookup)
        {
            var rows = new List<string[]>();
            foreach (KeyHint hint in hints)
            {
                string key = lookup(hint.BindId);
                if (!string.IsNullOrEmpty(key)) rows.Add(new[] { Cap(key), hint.Label });
            }
            return rows;
        }
    }

    public static class KeyHints
    {
        /// <summary>Native button names by action ("Attack" -> "Mouse0"); the host fills it.</summary>
        public static readonly Dictionary<string, string> NativeKeys = new Dictionary<string, string>();
        public static Func<bool> Applies;
        public static Func<Func<string, string>, List<string[]>[]> Rows;

        /// <summary>A bound shortcut's live combo ("Modifier+Key"), or a native button's name.</summary>
        public static string Lookup(string id)
        {
            if (Settings.Find(id) is ShortcutSetting shortcut)
            {
                KeyboardShortcut value = shortcut.Value;
                return value.MainKey == KeyCode.None ? "" : string.Join("+", value.Modifiers.Concat(new[] { value.MainKey }));
            }
            return id != null && NativeKeys.TryGetValue(id, out var key) ? key : "";
        }

        public static void ReplaceBuildHints(Func<bool> applies, Func<Func<string, string>, List<string[]>[]> rows)
        {
            Applies = applies;
            Rows = rows;
            Ledger.Add("key hints", delegate { Applies = null; Rows = null; });
        }

        /// <summary>The hint rows to show now, or null while the replacement does not apply.</summary>
        public static List<string[]>[] Current() => Applies != null && Rows != null && Applies() ? Rows(Lookup) : null;
    }
}
