/*
 * Shows a window for editing per-plant farming overrides, which are stored as entries keyed by
 * plant name inside several string settings. Open lists the plant names on the left, and choosing
 * one makes Build fill the right-hand panel with controls. Each control registers a delegate in
 * Refreshers that reloads it from the stored text, and Refresh runs them all whenever a watched
 * setting changes. Edits go through PlantPickerRules.Set or Remove. Slider moves are held in one
 * pending write that Flush delivers: after a quarter second of stillness, before any other write,
 * on rebuild, or on close. All state is static, so only one window exists at a time.
 */
using System;
using System.Collections.Generic;
using CyriBex.Core;
using CyriBex.UI;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace CyriBex.Farming
{
	public static class PlantPicker
	{
		/// <summary>
		/// The open window; IsOpen is simply whether this is set, and both Close and
		/// Closer.OnDestroy clear it.
		/// </summary>
		private static KitPanel _window;
		private static KitTips _tips;
		private static RectTransform _detail;
		/// <summary>
		/// _rows and _names are parallel, so row i shows plant i; the search callback depends on
		/// this pairing.
		/// </summary>
		private static List<KitRow> _rows;
		private static List<string> _names;
		/// <summary>
		/// Survives Close, so reopening reselects the same plant if it is still listed; only the
		/// Ledger reset in Init forgets it.
		/// </summary>
		private static string _selected;
		private const float WindowWidth = 860;
		private const float SideWidth = 240;
		private const float BodyHeight = 580;
		private const float ControlWidth = 220;
		private const float SwitchWidth = 56;

		/// <summary>
		/// Index order matters: Condition maps 0 to removing the entry, 1 to needed and 2 to not
		/// needed. The array is rebuilt and relocalized on every read.
		/// </summary>
		private static string[] ConditionNames { get { return new[] { L("Global default"), L("Needed"), L("Not needed") }; } }

		private static string L(string text) { return FarmWords.Get(text); }

		public static bool IsOpen { get { return _window != null; } }

		/// <summary>
		/// The registered reset drops a pending write before calling Close, so Close's own Flush
		/// has nothing to deliver and that edit is discarded rather than saved.
		/// </summary>
		public static void Init() { Core.Ledger.Add("farming plant picker", () => { _pending = null; Close(); _selected = null; }); }

		public static void Open()
		{
			if (IsOpen) return;
			List<string> names = PlantNames();
			// With no plants the window is not created, which also guarantees the names[0]
			// fallback below has an element.
			if (names.Count == 0) return;

			_window = Kit.Window(L("Plants"), WindowWidth, 1f);
			// Closer rides on the window object, so its Update delivers deferred slider writes and
			// its OnDestroy cleans up however the window goes away.
			_window.gameObject.AddComponent<Closer>();

			Kit.Search(_window.Content, L("Search"), delegate(string query)
			{
				// Hides rows that do not match rather than rebuilding, relying on _rows and _names
				// sharing indexes.
				for (int i = 0; i < _rows.Count; i++) _rows[i].gameObject.SetActive(PlantPickerRules.Matches(query, _names[i], LabelOf(_names[i])));
			});

			GameObject body = new GameObject("Body", typeof(RectTransform));
			body.transform.SetParent(_window.Content, false);
			HorizontalLayoutGroup strip = body.AddComponent<HorizontalLayoutGroup>();
			strip.spacing = 16; strip.childControlWidth = true; strip.childControlHeight = true;
			strip.childForceExpandWidth = false; strip.childForceExpandHeight = false;
			LayoutElement bodyLayout = body.AddComponent<LayoutElement>();
			bodyLayout.preferredHeight = BodyHeight; bodyLayout.minHeight = BodyHeight;
			KitList left = Kit.List(body.transform, BodyHeight);
			LayoutElement leftLayout = left.GetComponent<LayoutElement>() ?? left.gameObject.AddComponent<LayoutElement>();
			// The left list keeps a fixed SideWidth, and the right list's flexible width takes the
			// rest of WindowWidth.
			leftLayout.preferredWidth = SideWidth; leftLayout.minWidth = SideWidth; leftLayout.flexibleWidth = 0;
			KitList right = Kit.List(body.transform, BodyHeight);
			LayoutElement rightLayout = right.GetComponent<LayoutElement>() ?? right.gameObject.AddComponent<LayoutElement>();
			rightLayout.flexibleWidth = 1;
			// Build clears and refills this container on every selection.
			_detail = right.Content;
			_tips = KitTips.For(_window, _window.Content);

			// The local alias is what the row click delegates capture, so they keep pointing at
			// this window's rows.
			List<KitRow> rows = _rows = new List<KitRow>();
			_names = names;
			for (int i = 0; i < names.Count; i++)
			{
				// Copied into a loop local so each click delegate captures its own plant name.
				string name = names[i];
				KitRow row = left.AddRow(LabelOf(name));
				row.OnClick = delegate { Select(name, rows, names); };
				rows.Add(row);
			}

			GameObject footer = new GameObject("Footer", typeof(RectTransform));
			footer.transform.SetParent(_window.Content, false);
			HorizontalLayoutGroup footerStrip = footer.AddComponent<HorizontalLayoutGroup>();
			footerStrip.childAlignment = TextAnchor.MiddleRight;
			footerStrip.childControlWidth = true; footerStrip.childControlHeight = true;
			footerStrip.childForceExpandWidth = false; footerStrip.childForceExpandHeight = false;
			LayoutElement close = Kit.Button(footer.transform, L("Close"), Close, false).GetComponent<LayoutElement>();
			close.flexibleWidth = 0; close.preferredWidth = 144;

			// Repaint whenever a setting shown by the picker changes.
			foreach (Setting<string> list in Lists()) { list.Changed += Refresh; Watching.Add(list); }
			// Each subscription is recorded in Watching so Unwatch can remove exactly these
			// handlers and no others.
			if (WildPlants.RegrowSetting != null) { WildPlants.RegrowSetting.Changed += Refresh; Watching.Add(WildPlants.RegrowSetting); }
			foreach (Setting<bool> global in PlantTuning.Globals) { global.Changed += Refresh; Watching.Add(global); }
			PlantTuning.Master.Changed += Refresh; Watching.Add(PlantTuning.Master);

			// Falls back to the first sorted name when the remembered plant is gone or none was
			// chosen.
			Select(_selected != null && names.Contains(_selected) ? _selected : names[0], rows, names);
		}

		/// <summary>
		/// Holds one delegate per control in the current detail panel, each copying stored values
		/// back into its control; Build, Close and Closer.OnDestroy clear it.
		/// </summary>
		private static readonly List<Action> Refreshers = new List<Action>();
		// The settings that drive the picker, so it can repaint if one changes.
		private static readonly List<Setting> Watching = new List<Setting>();

		public static void Close()
		{
			// Flushing first saves a slider value still waiting, before the listeners and controls
			// it relies on are removed.
			Flush();
			Unwatch();
			if (_window != null) UnityEngine.Object.Destroy(_window.gameObject);
			// Object.Destroy is deferred in Unity, so the fields are cleared now to make IsOpen
			// false at once; Closer.OnDestroy later checks whether a newer window has taken over.
			_window = null; _tips = null; _detail = null; Refreshers.Clear();
		}

		private static void Unwatch()
		{
			for (int i = 0; i < Watching.Count; i++) Watching[i].Changed -= Refresh;
			Watching.Clear();
		}

		/// <summary>
		/// Iterates a snapshot, so a delegate that causes Refreshers to be cleared or extended does
		/// not break the loop.
		/// </summary>
		private static void Refresh() { foreach (Action redo in Refreshers.ToArray()) redo(); }

		private static void Select(string name, List<KitRow> rows, List<string> names)
		{
			_selected = name;
			// Marks only the row whose name equals the chosen one exactly, then rebuilds the
			// detail panel for it.
			for (int i = 0; i < rows.Count; i++) rows[i].Selected = names[i] == name;
			Build(name);
		}

		/// <summary>
		/// Gathers names from three sources: cultivator table pieces that have a Plant component or
		/// a wild-plant piece, prefabs from PlantGroupRules.Entries, and names already present in
		/// any stored override list. A plant known only from settings still gets a row, so its
		/// override can be seen and cleared.
		/// </summary>
		private static List<string> PlantNames()
		{
			List<string> names = new List<string>();
			PieceTable table = WildPlants.CultivatorTable();
			if (table != null)
				for (int i = 0; i < table.m_pieces.Count; i++)
				{
					GameObject piece = table.m_pieces[i];
					// Duplicates are found case-insensitively, and the first spelling found is the
					// one kept.
					if (piece == null || names.Exists(delegate(string n) { return string.Equals(n, piece.name, StringComparison.OrdinalIgnoreCase); })) continue;
					if (piece.GetComponent<Plant>() == null && WildPlants.PieceFor(piece.name) == null) continue;
					names.Add(piece.name);
				}
			for (int i = 0; i < PlantGroupRules.Entries.Length; i++)
				if (!names.Exists(delegate(string n) { return string.Equals(n, PlantGroupRules.Entries[i].Prefab, StringComparison.OrdinalIgnoreCase); })) names.Add(PlantGroupRules.Entries[i].Prefab);

			List<string> seen = new List<string>();
			foreach (Setting<string> list in Lists()) seen.Add(list.Value);
			foreach (string name in PlantPickerRules.Names(seen))
				if (!names.Exists(delegate(string n) { return string.Equals(n, name, StringComparison.OrdinalIgnoreCase); })) names.Add(name);
			// Sorted by the displayed label, not the prefab name, so the order matches what the
			// user reads; each comparison rescans the table through LabelOf.
			names.Sort(delegate(string x, string y) { return string.Compare(LabelOf(x), LabelOf(y), StringComparison.OrdinalIgnoreCase); });
			return names;
		}

		// The localized piece name from the cultivator table, or the prefab name.
		private static string LabelOf(string name)
		{
			PieceTable table = WildPlants.CultivatorTable();
			if (table != null)
				for (int i = 0; i < table.m_pieces.Count; i++)
				{
					GameObject candidate = table.m_pieces[i];
					// Matches names case-insensitively; a match without a Piece, without an m_name
					// or without a localization instance is skipped and the scan continues.
					Piece piece = candidate == null || !string.Equals(candidate.name, name, StringComparison.OrdinalIgnoreCase) ? null : candidate.GetComponent<Piece>();
					if (piece != null && !string.IsNullOrEmpty(piece.m_name) && Localization.instance != null) return Localization.instance.Localize(piece.m_name);
				}
			return name;
		}

		private static IEnumerable<Setting<string>> Lists()
		{
			// The eleven override lists, in a fixed order that sets the order of the reset writes
			// and of the unsupported rows at the end of Build.
			return new[] { PlantTuning.CostList, PlantTuning.YieldList, PlantTuning.RadiusList, PlantTuning.ScaleList, PlantTuning.GrowList, PlantTuning.BiomeList, PlantTuning.GroundList, PlantTuning.SunList, PlantTuning.SpaceList, PlantText.NameList, PlantText.DescriptionList };
		}

		private static void Build(string name)
		{
			// Delivers any pending write for the previously shown plant before its controls are
			// torn down, so a fast click to another plant does not lose the edit.
			Flush();
			Refreshers.Clear();
			// Children are deactivated as well as destroyed because Destroy only takes effect at
			// the end of the frame, and inactive objects drop out of layout at once.
			foreach (Transform child in _detail) { child.gameObject.SetActive(false); UnityEngine.Object.Destroy(child.gameObject); }

			TextMeshProUGUI title = Kit.Label(_detail, "Title", LabelOf(name));
			Theme.StyleText(title, TextRole.Title); title.color = Theme.Text; title.textWrappingMode = TextWrappingModes.Normal;
			// The master switch never depends on itself; the global switches pass true so they
			// lock while PlantTuning.On is false.
			Switch(PlantTuning.Master, L("Plant tuning"), false);

			Kit.Section(_detail, L("Global defaults"), null, false);
			// Indexed alongside PlantTuning.Globals, so the loop reads one label per global by
			// position.
			string[] globalNames = { L("Any biome"), L("No cultivated ground"), L("Plants grow under roofs"), L("Plants ignore grow space") };
			for (int i = 0; i < PlantTuning.Globals.Length; i++) Switch(PlantTuning.Globals[i], globalNames[i], true);

			Kit.Section(_detail, L("Plant overrides"), null, false);
			KitButton reset = Kit.Button(_detail, L("Reset plant"), delegate
			{
				// Delivers a deferred slider write first, so the list values read below already
				// contain it.
				Flush();
				foreach (Setting<string> list in Lists()) if (!Locked(list)) Write(list, PlantPickerRules.Remove(list.Value, name));
			}, false);
			Refreshers.Add(delegate
			{
				// The reset button is enabled only while some unlocked list holds an entry for
				// this plant.
				bool any = false;
				foreach (Setting<string> list in Lists())
					if (PlantPickerRules.Get(list.Value, name) != null && !Locked(list)) any = true;
				reset.interactable = any;
			});

			PlantTuning.Baseline baseline = PlantTuning.Original(name);
			Piece wild = WildPlants.PieceFor(name);
			// Uses the first baseline cost when there is one, otherwise PlantGroupRules.CostOf,
			// which covers wild plants with no piece costs.
			int cost = baseline != null && baseline.Costs != null && baseline.Costs.Length > 0 ? baseline.Costs[0] : PlantGroupRules.CostOf(name);
			// Collects the lists that get a real control here; every other list gets an
			// unsupported-override row at the end of Build.
			HashSet<Setting<string>> shown = new HashSet<Setting<string>>();

			// Planting cost, for a piece with costs or a wild plant.
			if ((baseline != null && baseline.Piece != null && baseline.Costs != null && baseline.Costs.Length > 0) ||
				wild != null)
			{
				shown.Add(PlantTuning.CostList);
				Number(name, L("Planting cost"), PlantTuning.CostList, PlantTuningRules.MinCost, PlantTuningRules.MaxCost, 1, cost,
					delegate(string text, string entry) { return ReadWhole(text, entry); },
					delegate(float value) { return PlantPickerRules.CostValue((int)Mathf.Round(value)); });
			}

			// Harvest yield: one editable whole number when all yields match, otherwise a read-only line.
			int? uniform = baseline != null ? PlantPickerRules.UniformYield(baseline.Yields) : null;
			// A uniform yield above MaxYield also falls through to the read-only line, since the
			// slider could not show it.
			if (uniform.HasValue && uniform.Value <= PlantTuningRules.MaxYield)
			{
				shown.Add(PlantTuning.YieldList);
				Number(name, L("Harvest yield"), PlantTuning.YieldList, PlantTuningRules.MinYield, PlantTuningRules.MaxYield, 1, uniform.Value,
					delegate(string text, string entry) { return ReadWhole(text, entry); },
					delegate(float value) { return PlantPickerRules.YieldValue((int)Mathf.Round(value)); });
			}
			else if (baseline != null && baseline.Yields.Length > 0)
				Kit.Label(_detail, "Yields", L("Harvest yield") + ": " + string.Join(" / ", Array.ConvertAll(baseline.Yields, delegate(int n) { return n.ToString(); })));

			// A planted cultivator says Grow time; a free-standing plant says Regrow time.
			if (baseline != null && baseline.GrowMinutes > 0 && (baseline.Plant != null || wild != null))
			{
				shown.Add(PlantTuning.GrowList);
				// Whole numbers are not enforced for grow time: it passes a unit, so Number's
				// whole-number check stays off.
				Number(name, baseline.Plant != null ? L("Grow time") : L("Regrow time"), PlantTuning.GrowList, PlantTuningRules.MinGrowMinutes, PlantTuningRules.MaxGrowMinutes, 1, baseline.GrowMinutes,
					delegate(string text, string entry) { float value = PlantPickerRules.ReadFloat(text, entry, float.NaN); return float.IsNaN(value) ? (float?)null : value; },
					delegate(float value) { return PlantPickerRules.GrowValue(value); }, "min", PlantPickerRules.TimeTip(baseline.Plant != null));
			}

			// Grow region, grown scale and growing conditions. Cultivators only.
			if (baseline != null && baseline.Plant != null)
			{
				shown.Add(PlantTuning.RadiusList);
				shown.Add(PlantTuning.ScaleList);
				shown.Add(PlantTuning.BiomeList);
				shown.Add(PlantTuning.GroundList);
				shown.Add(PlantTuning.SunList);
				shown.Add(PlantTuning.SpaceList);
				Number(name, L("Grow radius"), PlantTuning.RadiusList, PlantTuningRules.MinRadius, PlantTuningRules.MaxRadius, 0.1f, baseline.Radius,
					delegate(string text, string entry) { float value = PlantPickerRules.ReadFloat(text, entry, float.NaN); return float.IsNaN(value) ? (float?)null : value; },
					delegate(float value) { return PlantPickerRules.RadiusValue(value); });
				// The baseline scale range serves as the value shown while no override is stored.
				Scale(name, new PlantScale(baseline.MinScale, baseline.MaxScale));
				Biomes(name);
				Condition(name, L("Cultivated ground"), PlantTuning.GroundList);
				Condition(name, L("Sunlight"), PlantTuning.SunList);
				Condition(name, L("Grow space"), PlantTuning.SpaceList);
			}

			// Display name and description are offered only for plants found in WildPlantTable.
			if (WildPlantTable.Find(name) != null)
			{
				shown.Add(PlantText.NameList);
				shown.Add(PlantText.DescriptionList);
				Words(name, L("Display name"), PlantText.NameList);
				Words(name, L("Description"), PlantText.DescriptionList);
			}

			// A list with no control for this plant shows a stored override as unsupported, with a
			// button to clear it.
			foreach (Setting<string> list in Lists())
			{
				if (shown.Contains(list)) continue;
				// A separate local for the closures, so each row's delegates act on their own
				// list.
				Setting<string> captured = list;
				Transform cell; GameObject row = Line(list.ShownLabel, out cell);
				TextMeshProUGUI status = Kit.Label(cell, "Unsupported", L("Unsupported override"));
				status.richText = false; status.color = Theme.Bad;
				KitButton clear = Kit.Button(cell, L("Clear"), delegate { Write(captured, PlantPickerRules.Remove(captured.Value, name)); }, false);
				Refreshers.Add(delegate
				{
					string raw = PlantPickerRules.Get(captured.Value, name);
					// The row shows only while an entry exists, and the status text calls the
					// entry invalid rather than unsupported when it is malformed.
					row.SetActive(raw != null);
					status.text = (PlantPickerRules.Malformed(captured.Value, name) ? L("Invalid override") : L("Unsupported override")) + ": " + Preview(raw);
					clear.interactable = !Locked(captured);
				});
			}

			// One pass after building, so every control shows the stored values as soon as the
			// panel appears.
			Refresh();
		}

		/// <summary>
		/// Builds a row whose label takes all flexible width, pushing controls added to cell (the
		/// row itself) to the right edge; Validate later changes the row height.
		/// </summary>
		private static GameObject Line(string label, out Transform cell)
		{
			GameObject line = new GameObject("Line", typeof(RectTransform));
			line.transform.SetParent(_detail, false);
			HorizontalLayoutGroup strip = line.AddComponent<HorizontalLayoutGroup>();
			strip.spacing = 8; strip.childAlignment = TextAnchor.MiddleLeft;
			strip.childControlWidth = true; strip.childControlHeight = true;
			strip.childForceExpandWidth = false; strip.childForceExpandHeight = false;
			LayoutElement layout = line.AddComponent<LayoutElement>();
			layout.preferredHeight = Theme.ControlHeight + 4; layout.minHeight = Theme.ControlHeight + 4;
			TextMeshProUGUI text = Kit.Label(line.transform, "Label", label);
			text.gameObject.AddComponent<LayoutElement>().flexibleWidth = 1;
			cell = line.transform;
			return line;
		}

		/// <summary>
		/// Fixed-width boxes keep switches (SwitchWidth) and value controls (ControlWidth) lined up
		/// in columns across rows.
		/// </summary>
		private static Transform Cell(Transform line, float width)
		{
			GameObject cell = new GameObject("Control", typeof(RectTransform));
			cell.transform.SetParent(line, false);
			HorizontalLayoutGroup strip = cell.AddComponent<HorizontalLayoutGroup>();
			strip.childAlignment = TextAnchor.MiddleRight;
			strip.childControlWidth = true; strip.childControlHeight = true;
			strip.childForceExpandWidth = false; strip.childForceExpandHeight = false;
			LayoutElement layout = cell.AddComponent<LayoutElement>();
			layout.preferredWidth = width; layout.minWidth = width; layout.flexibleWidth = 0;
			return cell.transform;
		}

		private static float? ReadWhole(string text, string name)
		{
			// int.MinValue is passed as the fallback and taken to mean no stored value.
			int value = PlantPickerRules.ReadInt(text, name, int.MinValue);
			return value == int.MinValue ? (float?)null : value;
		}

		// A locked setting is never written.
		private static bool Locked(Setting s) { return SettingsWindow.IsLocked(s); }

		// Used for list writes: anything pending in another control goes to disk first.
		private static void Write(Setting<string> list, string text) { Flush(); Save(list, text); }

		/// <summary>
		/// Skips the Flush in Write, because it is the call the deferred closures make when Flush
		/// itself runs them.
		/// </summary>
		private static void Save(Setting<string> list, string text) { if (!Locked(list)) SettingsWindow.Write(list, text); }

		// Sliders wait until the hand has been still, and exactly one entry has a write pending
		// at a time: editing another entry delivers the pending one first, never silently dropped.
		private static Action _pending;
		private static object _pendingKey;
		private static float _pendingAt;

		/// <summary>
		/// A later call for the same key replaces the closure, so only the newest value is written,
		/// and the timer restarts on every move. Keys are compared by reference, and the list
		/// settings serve as keys. Example: dragging a cost slider from 3 to 4 to 5 with no pause
		/// saves only 5, once, a quarter second after the last move. A write for another list
		/// delivers the old one first.
		/// </summary>
		private static void Later(object key, Action write)
		{
			if (_pending != null && _pendingKey != key) Flush();
			_pendingKey = key; _pending = write;
			_pendingAt = Time.unscaledTime;
		}

		/// <summary>
		/// State is cleared before the write runs, so anything the write triggers cannot run the
		/// same closure a second time.
		/// </summary>
		private static void Flush() { Action ready = _pending; _pending = null; _pendingKey = null; if (ready != null) ready(); }

		// read(text, name) returns the value stored for this plant, or null when there is none.
		private static void Number(string name, string label, Setting<string> list, float min, float max, float step, float fallback, Func<string, string, float?> read, Func<float, string> format, string unit = null, string tip = null)
		{
			Transform cell;
			GameObject line = Line(label, out cell);
			if (tip != null && _tips != null) _tips.Add(line, tip);
			// Whole numbers are required only for a step of 1 with no unit, as with cost and
			// yield.
			Validate(line, name, list, delegate(string raw) { return PlantPickerRules.ValidNumber(raw, step == 1 && unit == null, min, max); });

			Transform switchCell = Cell(cell, SwitchWidth);
			Transform valueCell = Cell(cell, ControlWidth);

			float start = Mathf.Clamp(fallback, min, max);
			KitSlider slider = null;
			KitToggle toggle = null;
			// The slider and toggle delegates refer to each other, so both are declared first and
			// assigned before any callback can fire.
			toggle = Kit.Toggle(switchCell, null, false, delegate(bool on)
			{
				// Off removes this plant's entry.
				if (on) Write(list, PlantPickerRules.Set(list.Value, name, format(slider.Value)));
				else Write(list, PlantPickerRules.Remove(list.Value, name));
			});
			slider = Kit.Slider(valueCell, min, max, start, step, delegate(float value)
			{
				// Only a switched-on entry is written.
				if (toggle.Value) Later(list, delegate { Save(list, PlantPickerRules.Set(list.Value, name, format(value))); });
			});
			if (unit != null) slider.Unit = unit;
			Refreshers.Add(delegate
			{
				float? current = read(list.Value, name);
				bool lockedList = Locked(list);
				toggle.SetValueWithoutNotify(current.HasValue);
				toggle.Locked = lockedList;
				// With no stored entry the slider previews a default: for the grow list on a timed
				// plant it is WildPlants.DebrisRespawnMinutes, otherwise the baseline fallback. It
				// stays locked until switched on.
				float shown = current.HasValue ? current.Value : list == PlantTuning.GrowList && PlantTimerRules.Timed(name) ? WildPlants.DebrisRespawnMinutes : fallback;
				slider.Value = Mathf.Clamp(shown, min, max);
				slider.Locked = lockedList || !current.HasValue;
			});
		}

		/// <summary>
		/// Spreads one scale entry over two rows. The second row gets an empty switch cell only so
		/// its slider lines up under the first.
		/// </summary>
		private static void Scale(string name, PlantScale fallback)
		{
			Setting<string> list = PlantTuning.ScaleList;
			Transform first;
			// Validation is attached to the first row only, so an invalid scale is reported once.
			Validate(Line(L("Grown scale, smallest"), out first), name, list, PlantPickerRules.ValidScale);
			Transform secondLine;
			Transform firstCell = Cell(first, SwitchWidth);
			Transform minimumCell = Cell(first, ControlWidth);
			Line(L("Grown scale, largest"), out secondLine);
			Cell(secondLine, SwitchWidth);
			Transform maximumCell = Cell(secondLine, ControlWidth);

			PlantScale start = PlantTuningRules.ClampScale(fallback);
			KitSlider minimum = null;
			KitSlider maximum = null;
			KitToggle toggle = null;
			// Both sliders defer under the same key, so moving either one replaces the pending
			// write with a single combined minimum and maximum value.
			Action write = delegate
			{
				Later(list, delegate { Save(list, PlantPickerRules.Set(list.Value, name, PlantPickerRules.ScaleValue(new PlantScale(minimum.Value, maximum.Value)))); });
			};
			toggle = Kit.Toggle(firstCell, null, false, delegate(bool on)
			{
				if (on) Write(list, PlantPickerRules.Set(list.Value, name, PlantPickerRules.ScaleValue(new PlantScale(minimum.Value, maximum.Value))));
				else Write(list, PlantPickerRules.Remove(list.Value, name));
			});
			minimum = Kit.Slider(minimumCell, PlantTuningRules.MinScale, PlantTuningRules.MaxScale, start.Min, 0.05f, delegate(float value)
			{
				if (!toggle.Value) return;
				// Keeps the minimum no larger than the maximum: with the maximum at 1.2 and the
				// minimum dragged to 1.5, the maximum is raised to 1.5.
				if (maximum.Value < value) maximum.Value = value;
				write();
			});
			maximum = Kit.Slider(maximumCell, PlantTuningRules.MinScale, PlantTuningRules.MaxScale, start.Max, 0.05f, delegate(float value)
			{
				if (!toggle.Value) return;
				if (minimum.Value > value) minimum.Value = value;
				write();
			});
			Refreshers.Add(delegate
			{
				// A NaN minimum read back means there is no entry, and the rows then show the
				// clamped baseline.
				PlantScale current = PlantPickerRules.ReadScale(list.Value, name, new PlantScale(float.NaN, float.NaN));
				bool on = !float.IsNaN(current.Min);
				bool lockedList = Locked(list);
				toggle.SetValueWithoutNotify(on);
				toggle.Locked = lockedList;
				minimum.Value = on ? current.Min : start.Min;
				maximum.Value = on ? current.Max : start.Max;
				minimum.Locked = maximum.Locked = lockedList || !on;
			});
		}

		// Biomes carry several entries in one line, so this row owns its switches and carries them
		// through a small grid that spans the whole line.
		private static void Biomes(string name)
		{
			Setting<string> list = PlantTuning.BiomeList;
			List<string> known = PlantTuning.BiomePickNames;
			Transform cell;
			Validate(Line(L("Grows in"), out cell), name, list, delegate(string raw)
			{
				if (raw == null) return true;
				// Each trimmed part between '|' must be All, None or a known biome, and an empty
				// value is rejected; a missing entry is fine.
				foreach (string part in raw.Split('|')) if (part.Trim() != "All" && part.Trim() != "None" && !known.Contains(part.Trim())) return false;
				return raw.Length > 0;
			});
			// A three-column grid holds one labelled switch per known biome.
			KitGrid chooser = Kit.Grid(_detail, 3);
			List<KitToggle> switches = new List<KitToggle>();
			for (int i = 0; i < known.Count; i++)
			{
				string biome = known[i];
				Transform slot = chooser.Next();
				GameObject item = new GameObject("Biome", typeof(RectTransform));
				item.transform.SetParent(slot, false);
				HorizontalLayoutGroup row = item.AddComponent<HorizontalLayoutGroup>();
				row.spacing = 8; row.childAlignment = TextAnchor.MiddleLeft;
				row.childControlWidth = true; row.childControlHeight = true;
				row.childForceExpandWidth = false; row.childForceExpandHeight = false;
				item.AddComponent<LayoutElement>().flexibleWidth = 1;
				KitToggle sw = Kit.Toggle(item.transform, null, false, delegate(bool on)
				{
					List<string> chosen = PlantPickerRules.ReadBiomes(list.Value, name, known);
					if (on && !chosen.Contains(biome)) chosen.Add(biome);
					if (!on) chosen.Remove(biome);
					List<string> ordered = new List<string>();
					// Stored in known-list order, so the text does not depend on click order;
					// clearing the last biome removes the entry instead of storing an empty list.
					for (int j = 0; j < known.Count; j++) if (chosen.Contains(known[j])) ordered.Add(known[j]);
					Write(list, ordered.Count == 0 ? PlantPickerRules.Remove(list.Value, name) : PlantPickerRules.Set(list.Value, name, PlantPickerRules.BiomeValue(ordered)));
				});
				TextMeshProUGUI text = Kit.Label(item.transform, "Label", Farming.FarmWords.Biome(biome));
				text.gameObject.AddComponent<LayoutElement>().flexibleWidth = 1;
				switches.Add(sw);
			}
			Refreshers.Add(delegate
			{
				List<string> chosen = PlantPickerRules.ReadBiomes(list.Value, name, known);
				bool lockedList = Locked(list);
				for (int i = 0; i < switches.Count; i++) { switches[i].SetValueWithoutNotify(chosen.Contains(known[i])); switches[i].Locked = lockedList; }
			});
		}

		private static void Condition(string name, string label, Setting<string> list)
		{
			Transform cell;
			// Valid when there is no entry, or when the stored entry reads as a yes or no switch.
			Validate(Line(label, out cell), name, list, delegate(string raw) { return raw == null || PlantPickerRules.ReadSwitch(list.Value, name) != null; });
			Transform choice = Cell(cell, ControlWidth);
			KitDropdown drop = null;
			drop = Kit.Dropdown(choice, ConditionNames, 0, delegate(int index)
			{
				if (index == 1) Write(list, PlantPickerRules.Set(list.Value, name, PlantPickerRules.SwitchValue(true)));
				else if (index == 2) Write(list, PlantPickerRules.Set(list.Value, name, PlantPickerRules.SwitchValue(false)));
				else Write(list, PlantPickerRules.Remove(list.Value, name));
			});
			Refreshers.Add(delegate
			{
				bool? current = PlantPickerRules.ReadSwitch(list.Value, name);
				drop.Index = current == null ? 0 : current.Value ? 1 : 2;
				drop.Locked = Locked(list);
			});
		}

		private static void Words(string name, string label, Setting<string> list)
		{
			Transform cell;
			// Valid when there is no entry or the stored text is not blank.
			Validate(Line(label, out cell), name, list, delegate(string raw) { return raw == null || !string.IsNullOrWhiteSpace(raw); });
			Transform box = Cell(cell, ControlWidth);
			KitTextField field = null;
			field = Kit.TextField(box, "", delegate(string typed)
			{
				string value = PlantPickerRules.TextValue(typed);
				// When TextValue yields nothing, the entry is removed, so emptying the field
				// clears the override.
				if (value.Length == 0) Write(list, PlantPickerRules.Remove(list.Value, name));
				else Write(list, PlantPickerRules.Set(list.Value, name, value));
			});
			Refreshers.Add(delegate
			{
				string current = PlantPickerRules.ReadText(list.Value, name) ?? "";
				if (field.Value != current) field.Value = current;
				field.Locked = Locked(list);
			});
		}

		private static void Switch(Setting<bool> setting, string label, bool needsMaster)
		{
			Transform cell;
			Line(label, out cell);
			// Global booleans are written as the text "true" or "false" through SettingsWindow,
			// and only when the setting is unlocked.
			KitToggle toggle = Kit.Toggle(Cell(cell, SwitchWidth), null, setting.Value, delegate(bool on) { if (!Locked(setting)) SettingsWindow.Write(setting, on ? "true" : "false"); });
			Refreshers.Add(delegate { toggle.SetValueWithoutNotify(setting.Value); toggle.Locked = Locked(setting) || needsMaster && !PlantTuning.On; });
		}

		// Shortens a raw value for display.
		private static string Preview(string raw)
		{
			// Keeps 32 characters and adds an ellipsis, so a 40-character value shows its first
			// 32.
			if (raw != null && raw.Length > 32) return raw.Substring(0, 32) + "…";
			return raw;
		}

		// An invalid stored override is called out in red right under the row's label.
		private static void Validate(GameObject row, string name, Setting<string> list, Func<string, bool> valid)
		{
			// Takes the first text in the row, which is the label because Line adds it as the
			// row's first child; its original text is kept so warnings never stack.
			TextMeshProUGUI label = row.GetComponentInChildren<TextMeshProUGUI>();
			string normal = label.text;
			Refreshers.Add(delegate
			{
				string raw = PlantPickerRules.Get(list.Value, name);
				// An entry fails if the validator rejects it or the list text around this plant is
				// malformed.
				bool ok = valid(raw) && !PlantPickerRules.Malformed(list.Value, name);
				label.text = normal + (ok ? "" : "\n" + L("Invalid override") + ": " + Preview(raw));
				label.richText = false;
				label.color = ok ? Theme.Text : Theme.Bad;
				// Adds 24 units of height so the second warning line fits under the label.
				row.GetComponent<LayoutElement>().preferredHeight = ok ? Theme.ControlHeight + 4 : Theme.ControlHeight + 28;
			});
		}

		// Delivers a pending slider write once the hand has been still, and flushes it when the
		// window is destroyed.
		private sealed class Closer : MonoBehaviour
		{
			/// <summary>
			/// Uses unscaled time, so deferred writes still arrive while game time is paused or
			/// slowed.
			/// </summary>
			private void Update() { if (PlantPicker._pending != null && Time.unscaledTime - PlantPicker._pendingAt > 0.25f) PlantPicker.Flush(); }
			private void OnDestroy()
			{
				// A window opened since this one closed, before its deferred destroy ran, keeps its
				// listeners, repaints and pending write.
				if (PlantPicker._window != null && PlantPicker._window.gameObject != gameObject) return;
				PlantPicker.Unwatch();
				// Fields are cleared only if they still point at this window.
				if (PlantPicker._window != null && PlantPicker._window.gameObject == gameObject) { PlantPicker._window = null; PlantPicker._detail = null; }
				PlantPicker.Refreshers.Clear();
				// If the last pending write throws, it is dropped so teardown still finishes.
				try { PlantPicker.Flush(); }
				catch (Exception) { PlantPicker._pending = null; PlantPicker._pendingKey = null; }
			}
		}
	}
}
