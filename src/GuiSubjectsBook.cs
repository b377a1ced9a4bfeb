/*
 * Shows the player's villagers in a two-pane dialog that is fed by server replies. Opening the
 * dialog sends a list request at once and then one every 2000 ms through a tick listener, which
 * closing removes. Each reply goes to OnList, which replaces the static row list and fires the
 * poke so the body is rebuilt. BuildBody keeps the selection in the static selUid, lays out the
 * clickable list with group headings on the left, and passes the chosen row to Page, which builds
 * the where, duty, life, fight and gear sections. The rows and the selection are static, so the
 * next dialog opened starts from them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Gui.Rendering;
using Gui.Rendering.Text;
using Gui.Widgets;
using Gui.Widgets.Framework;
using Gui.Widgets.Input;
using Gui.Widgets.Layout;
using LHCore.Ui;
using OpenTK.Mathematics;
using Vintagestory.API.Client;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;

namespace PelsaBex
{
    /// <summary>
    /// The provider's book: every villager he owns.  The list is on the left;
    /// everything about the chosen man is in a single panel to the right, and
    /// the footer leads to the full subjects screen.
    /// </summary>
    public class GuiSubjectsBook : LhDialog
    {
        protected override string Title => L("ui-book-title");

        /// <summary>
        /// The dialog most recently opened. Open checks it to avoid a second dialog, and OnList
        /// uses it to reach that dialog's poke.
        /// </summary>
        private static GuiSubjectsBook open;

        /// <summary>Last list the server sent.</summary>
        private static List<SubjectRow> rows = new List<SubjectRow>();
        /// <summary>
        /// Uid of the chosen subject. If it is null or names no current row, BuildBody falls back
        /// to the first row and stores that row's uid here.
        /// </summary>
        private static string selUid;

        /// <summary>
        /// Dialog width, list pane width, page pane width and pane height. 210 plus 480 plus the 10
        /// gap between the panes makes the 700 width.
        /// </summary>
        private const float Wd = 700, ListW = 210, PageW = 480, H = 440;

        private GuiSubjectsBook(ICoreClientAPI capi) : base(capi) { }

        private static string L(string key, params object[] a) { return Lang.Get("pelsabex:" + key, a); }

        public override string DialogCode => "pelsabex-book";
        public override bool PrefersUngrabbedMouse => true;

        /// <summary>Bumped when the reply comes in, so the live region repaints.</summary>
        private readonly Poke poke = new Poke();

        public static void Open(ICoreClientAPI capi)
        {
            // Calling Open while a dialog is up does nothing, so the book never shows two dialogs
            // at once.
            if (open != null && open.IsOpened()) return;
            open = new GuiSubjectsBook(capi);
            open.TryOpen();
        }

        /// <summary>Reply from the server.</summary>
        public static void OnList(ListMsg m)
        {
            // A null message or a null row list becomes an empty list, so rows is never null and
            // BuildBody and TitleTrailing can read Count without a check.
            rows = m == null || m.Rows == null ? new List<SubjectRow>() : m.Rows;
            // Before any dialog has been opened, open is null and only the stored rows change.
            open?.poke.Fire();
        }

        private static void Request()
        {
            // Nothing is sent while the client channel is unset, and the book keeps showing the
            // last rows it had.
            SubjectsSystem.ClientChannel?.SendPacket(new ListReq());
        }

        public override void OnGuiOpened()
        {
            base.OnGuiOpened();
            // The first request goes out at once, so the list does not wait for the first
            // two-second tick.
            Request();
            // The listener id is kept in refresh so that OnGuiClosed can remove the same listener.
            refresh = capi.Event.RegisterGameTickListener(_ => Request(), 2000);
        }

        public override void OnGuiClosed()
        {
            base.OnGuiClosed();
            // Without this the tick listener would keep sending list requests after the book is
            // closed.
            capi.Event.UnregisterGameTickListener(refresh);
        }

        private long refresh;

        /// <summary>
        /// The number of subjects listed, flagged when there are none.
        /// </summary>
        protected override Widget TitleTrailing()
        {
            return W.Tag(rows.Count.ToString(), false, rows.Count == 0);
        }

        protected override Widget Body()
        {
            // BuildBody itself is passed in, not its result, so each rebuild reads the current
            // static rows and selUid.
            return new Live(BuildBody, 500, poke);
        }

        private Widget BuildBody()
        {
            // With no rows there is no one to select, so only a centred notice is shown and selUid
            // is left as it was.
            if (rows.Count == 0)
            {
                return W.Well(new SizedBox(Wd - 16, 80, new Center(
                    W.Txt(L("ui-list-empty"), T.Body(14f, Pal.Muted)))), 8f, Wd);
            }

            // Example: if selUid names a subject who has since left the list, FirstOrDefault
            // returns null, so the first row is picked and its uid is remembered.
            SubjectRow pick = rows.FirstOrDefault(r => r.Uid == selUid) ?? rows[0];
            selUid = pick.Uid;

            //  Grouped rows run together and are led by the name of their lead.
            var list = new List<Widget>();
            // Holds the group of the previous row, so a heading appears only where a run of
            // grouped rows begins. A group whose rows are split by another row gets a second
            // heading.
            string groupUid = null;
            foreach (var r in rows)
            {
                if (r.Group != null && r.Group != groupUid)
                {
                    var lead = rows.FirstOrDefault(x => x.Uid == r.Group);
                    // If the lead is not in the list, the heading uses this row's own name
                    // instead.
                    list.Add(W.Plank(L("ui-grp-head", lead?.Name ?? r.Name)));
                }
                // This is set on every row, including ungrouped ones where it becomes null, so a
                // group that resumes after an ungrouped row is headed again.
                groupUid = r.Group;

                // The click handler captures this uid. A click stores it as the selection and
                // fires the poke, so the page is rebuilt for that subject.
                string uid = r.Uid;
                list.Add(new Plate(r.Name + " · " + Roles.Name(r.Role), () => { selUid = uid; poke.Fire(); },
                    true, null, null, 186f, 28f, 14f, r.Uid == pick.Uid));
            }

            var leftWell = new ScrollWell(W.Pad(EdgeInsets.Only(4f, 2f, 4f, 2f),
                W.Col(4f, list.ToArray())), ListW, H);
            // The page is built 452 wide, which is the 480 pane less its 12 of side padding and a
            // further 16.
            var rightWell = new ScrollWell(W.Pad(EdgeInsets.Only(6f, 4f, 6f, 4f),
                Page(pick, 452f)), PageW, H);

            // The footer button closes the book before it opens the full subjects screen.
            return new SizedBox(Wd, null, W.Col(8f,
                W.RowTop(10f, leftWell, rightWell),
                Ux.Line(Wd, W.Txt(L("ui-book-foot"), T.OneLine(T.Caption(13f))),
                    Ux.Btn(L("btn-all"), () => { TryClose(); GuiSubjects.Open(capi); }, 150, height: Ux.SmallH))));
        }

        // ----- one sectioned panel per chosen subject ----------

        private static Widget Para(string s, float w, TextStyle? st = null)
        {
            return new SizedBox(w, null, W.Txt(s, st ?? T.Body(14f)));
        }

        /// <summary>One fact as label and value on a line.</summary>
        private static Widget Field(string label, string value, float w, Vector4? col = null)
        {
            // The label takes the free width through Ux.Line and the value sits after it. Callers
            // pass Danger, Muted, Brass or Money to flag the value; otherwise it is parchment.
            return Ux.Line(w, W.Txt(label, T.OneLine(T.Caption(13f))),
                W.Txt(value, T.Label(14f, col ?? Pal.Parchment)));
        }

        private Widget Page(SubjectRow r, float w)
        {
            // A crafter gets a workplace line instead of post, points and group, and never gets
            // the fight section.
            bool crafter = Roles.IsCrafter(r.Role);

            var sections = new List<Widget>();

            //  Name and role, then the current state with its coloured seal.
            sections.Add(Ux.Line(w, W.Txt(r.Name, T.OneLine(T.Title(20f, Pal.Brass))), W.Tag(Roles.Name(r.Role))));
            // The seal colour and the wording come from Ux.StateColor and Ux.What, so they read
            // the same as on the other screens.
            sections.Add(W.Row(8f, W.Seal(Ux.StateColor(r.Mode, r.Status, r.Loaded), 10f),
                W.Txt(Ux.What(r.Mode, r.Status), T.OneLine(T.Strong(15f)))));
            sections.Add(W.Rule(w));

            //  WHERE: distance and direction from the reader, and the bed,
            //  both relative to the world spawn.
            var info = new List<Widget>();

            var me = capi.World.Player?.Entity;
            var spawn = capi.World.DefaultSpawnPosition;
            // With no spawn position the offsets are zero, and absolute X and Z are shown. Y is
            // always absolute.
            int sx = spawn == null ? 0 : (int)spawn.X, sz = spawn == null ? 0 : (int)spawn.Z;
            // Without a player entity the distance line is left out, but the bed is still listed.
            if (me != null)
            {
                // The 0.5 aims at the centre of the subject's block, and only the horizontal plane
                // counts. Example: a subject at X 10, Z 4 and a reader at 7.5, 0.5 give dx 3 and
                // dz 3.5, and the root of 21.25 rounds to 5.
                double dx = r.X + 0.5 - me.Pos.X, dz = r.Z + 0.5 - me.Pos.Z;
                int dist = (int)Math.Round(Math.Sqrt(dx * dx + dz * dz));
                // Under three blocks reads as here. Otherwise the line gives the distance, the
                // word from GuiSubjects.Dir and the spawn-relative position.
                info.Add(Field(L("bk-now"), dist < 3 ? L("ui-l-here") :
                    L("ui-l-where", dist, L("dir-" + GuiSubjects.Dir(dx, dz)), r.X - sx, r.Y, r.Z - sz), w));
            }
            // The bed is listed even for an unloaded subject, with X and Z offset from spawn like
            // the position above.
            info.Add(Field(L("bk-bed"), L("bk-xyz", r.BedX - sx, r.BedY, r.BedZ - sz), w));
            if (!r.Loaded)
            {
                //  An unloaded subject's figures are not live, so say so.
                info.Add(Para(L("ui-l-unloaded"), w, T.Caption(13f, Pal.Danger)));
            }

            sections.Add(Ux.Section(w, L("bk-sec-where"), null, null, info.ToArray()));

            //  DUTY: his mode, and his post or workplace.
            var duty = new List<Widget> { Field(L("bk-mode"), L("mode-" + (r.Mode ?? "home")), w) };
            if (!crafter)
            {
                duty.Add(Field(L("bk-post"), L(r.HasPost ? "tag-set" : "tag-unset"), w,
                    r.HasPost ? null : Pal.Danger));

                //  Fewer than two points is muted.
                duty.Add(Field(L("bk-points"), r.Points.ToString(), w,
                    r.Points < 2 ? Pal.Muted : null));
                // GroupIndex 0 marks the lead. Any other index names the lead, or shows ? when the
                // lead's row is missing from the list.
                if (r.Group != null)
                {
                    //  The lead is shown by name, not by UID.
                    var lead = rows.FirstOrDefault(x => x.Uid == r.Group);
                    duty.Add(Field(L("bk-group"),
                        r.GroupIndex == 0 ? L("bk-group-lead") : L("bk-group-in", lead?.Name ?? "?"),
                        w, Pal.Brass));
                }
            }
            else
            {
                //  A crafter has a workplace rather than a post.
                duty.Add(Field(L("bk-workplace"), L(r.WorkReady ? "tag-set" : "tag-unset"), w,
                    r.WorkReady ? null : Pal.Danger));
            }

            // Pending is looked up as a mode key like Mode, but without the home fallback.
            if (r.Pending != null)
            {
                //  A mode change that has been ordered but not yet taken up.
                duty.Add(Para(L("ui-l-pending", L("mode-" + r.Pending)), w, T.Caption(13f, Pal.Brass)));
            }

            sections.Add(Ux.Section(w, L("bk-sec-duty"), null, null, duty.ToArray()));

            //  LIFE: health and the wage.
            var life = new List<Widget>();
            // A zero maximum leaves the line out rather than showing 0 of 0. Example: 9 of a
            // maximum of 20 is under 10, so it reads as danger.
            if (r.Loaded && r.MaxHealth > 0)
            {
                //  Below half health reads as danger.
                life.Add(Field(L("bk-hp"), L("tag-hp", Math.Round(r.Health), Math.Round(r.MaxHealth)), w,
                    r.Health < r.MaxHealth * 0.5f ? Pal.Danger : null));
            }
            // A negative PaidDays means he has no wage and gets a plain line. From zero up, 0.05
            // days or less reads as unpaid. Above that the days show to one decimal, so 2.46 shows
            // as 2.5.
            if (r.PaidDays >= 0)
            {
                //  The days he is paid for, or unpaid when there are none left.
                life.Add(Field(L("bk-wage"), r.PaidDays > 0.05f ? L("ui-l-paid", r.PaidDays.ToString("0.#")) : L("ui-l-unpaid"), w,
                    r.PaidDays > 0.05f ? Pal.Money : Pal.Danger));
            }
            else
            {
                life.Add(Field(L("bk-wage"), L("bk-wage-none"), w));
            }

            sections.Add(Ux.Section(w, L("bk-sec-life"), null, null, life.ToArray()));

            //  HOW: the fight stance, for a loaded subject who is not a crafter.
            if (!crafter && r.Loaded && r.Pursue != null)
            {
                // The fight section is left out for crafters, for unloaded subjects and for rows
                // with no pursue setting. A missing people setting shows as defend.
                var howv = new List<Widget>
                {
                    Field(L("lbl-pursue"), L("seg-pursue-" + r.Pursue), w),
                    Field(L("lbl-people"), L("seg-people-" + (r.People ?? "defend")), w),
                };

                // Only archers get the firing range and the arrow count. FireRange is used as a
                // key suffix as it stands.
                if (r.Role == "archer")
                {
                    //  The chosen firing range.
                    howv.Add(Field(L("lbl-fire"), L("seg-fire-" + r.FireRange), w));

                    //  No arrows left reads as danger.
                    howv.Add(Field(L("bk-arrows"), r.Arrows.ToString(), w,
                        r.Arrows <= 0 ? Pal.Danger : null));
                }

                sections.Add(Ux.Section(w, L("sec-fight"), null, null, howv.ToArray()));
            }

            //  GEAR: everything he carries.  Shown even when empty or unknown.
            Widget gearw;
            // An unloaded subject's gear is not known; a loaded one with no list carries nothing
            // (the packet brings an empty list as null).
            if (!r.Loaded)
            {
                gearw = Para(L("bk-gear-unknown"), w, T.Caption(13f));
            }
            else if (r.Gear == null || r.Gear.Count == 0)
            {
                gearw = Para(L("bk-gear-none"), w, T.Caption(13f));
            }
            else
            {
                // GearName turns each entry into its display name, and the names are joined into
                // one paragraph.
                gearw = Para(string.Join(", ", r.Gear.Select(GearName)), w);
            }
            sections.Add(Ux.Section(w, L("bk-sec-gear"), null, null, gearw));

            return W.Col(8f, sections.ToArray());
        }

        /// <summary>
        /// A gear row arrives as "i:code" or "b:code", so a block is looked up
        /// as a block and an item as an item.  An unknown code shows its path.
        /// </summary>
        private string GearName(string code)
        {
            // A code under three characters cannot hold the prefix, the colon and a name, so it
            // shows as ?.
            if (code == null || code.Length < 3) return "?";
            // Drops the one-letter prefix and the colon. Example: b:game:chest gives the location
            // game:chest.
            var loc = new Vintagestory.API.Common.AssetLocation(code.Substring(2));
            // Only a b prefix is looked up as a block. Any other prefix, not only i, is looked up
            // as an item.
            var obj = code[0] == 'b' ? (Vintagestory.API.Common.CollectibleObject)capi.World.GetBlock(loc)
                                     : capi.World.GetItem(loc);
            // For a found object, a stack of it gives the display name. A code that resolves to
            // nothing shows the location's path, such as chest.
            return obj != null ? new Vintagestory.API.Common.ItemStack(obj).GetName() : loc.Path;
        }
    }
}
