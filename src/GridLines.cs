using System;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace CyriBex.Farming
{
    // Draws a grid's plan before anything is planted. One LineRenderer per
    // line, built once and redrawn in place.

    // What the player is shown while placing.

    static class GridLines
    {
        static GameObject _root;
        static Material _material;
        static LineRenderer _ring;
        static LineRenderer _rows;
        static LineRenderer _columns;
        static LineRenderer _snap;

        /// <summary>
        /// The array holds red, green, blue and then alpha at index 3. The alpha passed in replaces
        /// the stored one, so one colour can fade.
        /// </summary>
        static Color Tint(float[] c, float alpha) { return new Color(c[0], c[1], c[2], alpha); }

        /// <summary>
        /// The line starts at the colour's own alpha and ends at farAlpha, so it fades along its
        /// length. The ring passes Gold[3] for both ends and does not fade.
        /// </summary>
        static LineRenderer Line(string name, float[] color, float farAlpha, bool loop)
        {
            var obj = new GameObject(name);
            obj.transform.SetParent(_root.transform, false);
            var line = obj.AddComponent<LineRenderer>();
            // With no shader found, the renderer keeps whatever material it has by default.
            if (_material != null) line.material = _material;
            line.useWorldSpace = true;
            line.loop = loop;
            line.widthMultiplier = GridLineRules.Width;
            line.numCapVertices = 2;
            line.numCornerVertices = 2;
            line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            line.receiveShadows = false;
            line.startColor = Tint(color, color[3]);
            line.endColor = Tint(color, farAlpha);
            // It starts empty, so nothing is drawn until Show fills it.
            line.positionCount = 0;
            return line;
        }

        static void Build()
        {
            _root = new GameObject("CyriBex_FarmingGridLines");
            // The first shader found of these, and kept while the material lives.
            var shader = Shader.Find("Sprites/Default")
                ?? Shader.Find("Legacy Shaders/Particles/Alpha Blended")
                ?? Shader.Find("Standard");
            // The material survives a rebuild while it lives. Clear destroys it and nulls it, so
            // the next Build makes a new one.
            if (_material == null) _material = shader == null ? null : new Material(shader) { color = Color.white };

            _ring = Line("Anchor", GridLineRules.Gold, GridLineRules.Gold[3], loop: true);
            _rows = Line("Rows", GridLineRules.Row, GridLineRules.FarAlpha, loop: false);
            _columns = Line("Columns", GridLineRules.Column, GridLineRules.FarAlpha, loop: false);
            _snap = Line("Snap", GridLineRules.Gold, GridLineRules.FarAlpha, loop: false);

            // The new snap line has no points, so the recorded state must say it is not shown.
            _snapShown = false;
        }

        // A point that snaps takes the surface it snapped to; one that does not
        // keeps its own height. Either way it is lifted a little off the ground.
        static Vector3 OnGround(Vector3 point)
        {
            var floor = point;
            // Snap works on a copy. When it finds no surface, only the height is put back to the
            // point's own.
            if (!GridPlanting.Snap(ref floor)) floor.y = point.y;
            floor.y += GridLineRules.Lift;
            return floor;
        }

        static bool _snapShown;
        static Vector3 _snapFrom;

        // What is drawn while a grid is being placed. The anchor is the gold
        // ring, rows and columns are paler lines through their first cells, and
        // when the anchor was snapped a gold segment joins it to where the
        // pointer was. The lines are redrawn only when their inputs change.
        internal static void Show(Vector3[] positions, int rows, int columns,
                                 float spacing, bool changed, bool snapped, Vector3 snapFrom)
        {
            // Fresh lines are empty, so they must be filled now whatever the caller says.
            if (_root == null) { Build(); changed = true; }
            // Hidden lines may hold an old plan, so showing them again redraws everything.
            if (!_root.activeSelf) { _root.SetActive(true); changed = true; }

            if (changed)
            {
                // The anchor ring, sized from the spacing, around cell 0.
                var anchor = positions[0];
                var radius = GridLineRules.RingRadius(spacing);
                _ring.positionCount = GridLineRules.RingPoints;
                for (int i = 0; i < GridLineRules.RingPoints; i++)
                {
                    float dx, dz;
                    GridLineRules.RingPoint(i, radius, out dx, out dz);
                    _ring.SetPosition(i, OnGround(new Vector3(anchor.x + dx, anchor.y, anchor.z + dz)));
                }

                var rowsOn = GridLineRules.ShowsRows(rows);
                // A single row gets no line, and setting the count to zero wipes the line drawn
                // before.
                _rows.positionCount = rowsOn ? rows : 0;
                for (int r = 0; rowsOn && r < rows; r++)
                    _rows.SetPosition(r, Lifted(positions[GridLineRules.RowCell(r, columns)]));

                var columnsOn = GridLineRules.ShowsColumns(columns);
                _columns.positionCount = columnsOn ? columns : 0;
                for (int c = 0; columnsOn && c < columns; c++)
                    _columns.SetPosition(c, Lifted(positions[GridLineRules.ColumnCell(c)]));
            }

            // The snap segment keeps its own state apart from `changed`, so that
            // it appearing or moving while nothing else moved is seen.
            if (!changed && snapped == _snapShown && (!snapped || snapFrom == _snapFrom)) return;
            _snapShown = snapped;
            _snapFrom = snapFrom;
            // Two points, from where the pointer was to the anchor.
            _snap.positionCount = snapped ? 2 : 0;
            if (!snapped) return;
            _snap.SetPosition(0, OnGround(snapFrom));
            _snap.SetPosition(1, Lifted(positions[0]));
        }

        // How far a line is raised off the ground it was drawn on, so the
        // ground itself does not hide it.
        static Vector3 Lifted(Vector3 point) { point.y += GridLineRules.Lift; return point; }

        // Off while the pointer is not aiming at anything, kept built for the
        // next time.
        internal static void Hide()
        {
            if (_root != null && _root.activeSelf) _root.SetActive(false);
        }

        // Gone, for when planting a grid is switched off: the next use is then
        // built fresh.
        internal static void Clear()
        {
            // Destroy takes effect at the end of the frame, so the root is hidden first to vanish
            // now. Its line children go with it.
            if (_root != null) { _root.SetActive(false); UnityEngine.Object.Destroy(_root); }
            if (_material != null) UnityEngine.Object.Destroy(_material);

            _root = null;
            _material = null;
            // Nulled so the next Show builds everything again.
            _snap = _columns = _rows = _ring = null;
            _snapShown = false;
        }
    }
}
