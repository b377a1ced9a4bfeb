/*
 * Builds the shared row, section, button and status pieces of the subjects screens. Line is the
 * base: the left widget sits in an Expanded slot and any trailing widgets follow it on the row.
 * Head and Section build on Line to give a titled column of rows. Btns and Seg split a given width
 * evenly among their cells. StateColor and What turn a mode and a status into the seal colour and
 * the wording shown beside it.
 */
using System.Collections.Generic;
using Gui.Core.Layout;
using Gui.Rendering.Text;
using Gui.Widgets.Framework;
using Gui.Widgets.Layout;
using LHCore.Ui;
using OpenTK.Mathematics;
using Vintagestory.API.Config;

namespace PelsaBex
{
    /// <summary>
    /// Shared building blocks for these screens, built from LHCore.Ui widgets.
    /// They are always created inside a parent that is laying out, which is
    /// the only place a widget's size is known; nothing here measures.
    /// </summary>
    internal static class Ux
    {
        public const float BtnH = 30f, SmallH = 26f, Gap = 6f;

        public static string L(string key, params object[] a) { return Lang.Get("pelsabex:" + key, a); }

        /// <summary>
        /// A title on the left taking the free width, with any trailing
        /// widgets after it on the same row.
        /// </summary>
        public static Widget Line(float width, Widget left, params Widget[] right)
        {
            var row = new List<Widget> { new Expanded(left) };
            // Null trailing widgets are dropped, so Head can pass a missing trailing widget or
            // help plate straight through.
            foreach (var r in right) if (r != null) row.Add(r);
            return new SizedBox(width, null, new Row(Gap,
                MainAxisAlignment.Start, CrossAxisAlignment.Center,
                MainAxisSize.Max, row.ToArray()));
        }

        /// <summary>Centre a widget in a stretch of width.</summary>
        public static Widget CenterH(float width, Widget child)
        {
            return new SizedBox(width, null, new Row(0, MainAxisAlignment.Center,
                CrossAxisAlignment.Start, MainAxisSize.Max, new[] { child }));
        }

        /// <summary>
        /// A "?" plate next to a control that carries its explanation as a hint.
        /// </summary>
        public static Widget Help(string text)
        {
            // An empty or null text gives null, which Line and Section skip. The plate's click
            // does nothing; the text travels as its hint.
            return string.IsNullOrEmpty(text) ? null : new Plate("?", () => { }, true, null, text, 22f, 22f, 13f, false, null, true);
        }

        /// <summary>A section heading and the help behind it, in a stretch of width.</summary>
        public static Widget Head(float width, string title, string help = null, Widget trailing = null)
        {
            return Line(width, W.Plank(title), trailing, Help(help));
        }

        /// <summary>
        /// One titled block of controls, so each group of related controls is
        /// a panel of its own rather than one long list.
        /// </summary>
        public static Widget Section(float width, string title, string help, Widget trailing, params Widget[] body)
        {
            var rows = new List<Widget> { Head(width, title, help, trailing) };
            // Null body entries are skipped, so callers can pass an optional widget in place.
            foreach (var b in body) if (b != null) rows.Add(b);
            return W.Col(4f, rows.ToArray());
        }

        /// <summary>One action button, sized to the width it is given.</summary>
        public static Widget Btn(string label, System.Action a, float width, bool accent = false,
                         bool enabled = true, string hint = null, float height = BtnH, string reason = null)
        {
            //  A button shorter than the standard height gets a smaller type size.
            float font = height < BtnH ? 14f : 15f;
            return new Plate(label, a, enabled, reason, hint, width, height, font, accent);
        }

        /// <summary>
        /// Lay out a run of buttons that share a width.  A factory per button
        /// rather than the buttons themselves because their common width is
        /// not known until the whole run is counted.
        /// </summary>
        public static Widget Btns(float width, params System.Func<float, Widget>[] makers)
        {
            var made = new List<System.Func<float, Widget>>();
            foreach (var m in makers) if (m != null) made.Add(m);
            if (made.Count == 0) return null;

            // Null makers are left out of the count first, and with none the result is null. Each
            // button then gets an equal share after the gaps. Example: 300 wide with three makers
            // gives (300 - 12) / 3 = 96 each.
            float w = (width - Gap * (made.Count - 1)) / made.Count;
            var parts = new Widget[made.Count];
            for (int i = 0; i < parts.Length; i++) parts[i] = made[i](w);
            return W.Row(Gap, parts);
        }

        /// <summary>
        /// A labelled row of toggle buttons, one of which is stamped, so the
        /// current choice and the other options are all on screen at once.
        /// </summary>
        public static Widget Seg(float width, string label, string[] options, int active,
                                 System.Action<int> pick, string[] hints = null)
        {
            // The label takes a fixed 78, and the rest is split among the options, counting one
            // gap per option including the one after the label. Example: 400 wide with three
            // options gives (400 - 78 - 18) / 3, about 101.3. If hints is given, it needs an entry
            // for every option.
            float w = (width - 78f - Gap * options.Length) / options.Length;
            var cells = new List<Widget>
            {
                new SizedBox(78f, null, W.Txt(label, T.Label(14f, Pal.ParchmentDim)))
            };
            for (int i = 0; i < options.Length; i++)
            {
                // Each click handler captures its own copy of the index.
                int n = i;
                //  Clicking the option that is already active does nothing.
                cells.Add(new Plate(options[i], () => { if (n != active) pick(n); },
                    true, null, hints != null ? hints[i] : null, w, SmallH, 14f, i == active));
            }
            return W.Row(Gap, cells.ToArray());
        }

        /// <summary>Statuses that read as trouble.</summary>
        private static readonly string[] Trouble =
        {
            "st-unpaid", "st-nopath", "st-nostation", "st-noinput", "st-nooutput",
            "st-noaxe", "st-nosaw", "st-nomaterial", "st-full", "st-pointblocked",
        };

        /// <summary>Colour for a row's seal: muted when unloaded or at home, red
        /// for a trouble status, green while he is carrying on.</summary>
        public static Vector4 StateColor(string mode, string status, bool loaded = true)
        {
            if (!loaded) return Pal.Muted;
            // This test comes after the loaded check, so an unloaded subject stays muted even with
            // a trouble status. A status outside the list is judged by mode alone.
            if (status != null && System.Array.IndexOf(Trouble, status) >= 0) return Pal.Danger;
            return mode == "home" ? Pal.Muted : Pal.Good;
        }

        /// <summary>
        /// What the state is, in words: the mode, followed by the status when
        /// there is one.
        /// </summary>
        public static string What(string mode, string status)
        {
            // The status is looked up as a language key in full, while the mode gets mode- in
            // front.
            return L("mode-" + mode) + (string.IsNullOrEmpty(status) ? "" : " · " + L(status));
        }
    }
}
