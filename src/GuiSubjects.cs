/*
 * Shows the player's subjects and sends orders for them, with the server holding the actual list.
 * Hotkey N toggles one shared window; opening it asks for the list right away and then every two
 * seconds. Each reply replaces the static rows and pokes the live body, which rebuilds from them.
 * Rows sharing a group id are drawn as one indented block, and each button sends a single remote
 * packet. The `pick` field drives a two-step grouping flow: you choose a leader's line first, then
 * press Join on other lines.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Gui;
using Gui.Rendering;
using Gui.Widgets.Framework;
using Gui.Widgets.Layout;
using OpenTK.Mathematics;
using LHCore.Ui;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using W=LHCore.Ui.W;

namespace PelsaBex;

/// <summary>
/// The commander's list of his people. One live column: the counts the
/// client already holds, controls wired straight to the commands. No
/// state of its own — the server is the list.
/// </summary>
public class GuiSubjects: LhDialog {
    // Fixed width like SHUD: key rows widen it, everything else
    // left-aligns, so a wrapping label can still measure the dialog
    // it sits in.
    const float Wd=540f, ListH=420f, BtnH=26f;

    const string HotKey="pelsabex-list";
    /// <summary>
    /// The single instance in use; Open replaces it and OnList pokes only this one.
    /// </summary>
    static GuiSubjects open;
    /// <summary>
    /// Zero until the first list arrives, which makes the title show a bare count; maxGroup keeps 3
    /// until the server sends its own limit.
    /// </summary>
    static int maxPer;
    static int maxGroup=3;
    /// <summary>
    /// Static, so the last list received survives closing and reopening and shows at once while the
    /// new request is pending.
    /// </summary>
    static List<SubjectRow> rows=new List<SubjectRow>();
    // Grouping asks one question — who joins you — so you run it from
    // your own line and everyone else offers the button. Log Book's
    // "pick another reader" shape.
    long refresh;
    /// <summary>
    /// Uid of the row whose group is being formed; null means no pick is in progress, and every
    /// group button branches on it.
    /// </summary>
    string pick;
    public override string DialogCode=>HotKey;
    // The hand moves between windows without every grab taking it.
    public override bool PrefersUngrabbedMouse=>true;
    protected override string Title=>L("ui-list-title");
    readonly Poke poke=new Poke();

    GuiSubjects(ICoreClientAPI capi): base(capi) { }
    static string L(string key, params object[] a)=>Lang.Get("pelsabex:"+key, a);

    public static void RegisterHotkey(ICoreClientAPI capi) {
        capi.Input.RegisterHotKey(HotKey, L("hotkey-list"), GlKeys.N, HotkeyType.CharacterControls);
        capi.Input.SetHotKeyHandler(HotKey, _ => { Toggle(capi); return true; });
    }

    public static void Toggle(ICoreClientAPI capi) {
        if(open!=null && open.IsOpened()) { open.TryClose(); return; }
        Open(capi);
    }

    public static void Open(ICoreClientAPI capi) {
        // Closing the previous instance first means only one window ever holds the tick listener
        // and the poke.
        open?.TryClose();
        open=new GuiSubjects(capi);
        open.TryOpen();
    }

    // A packet nobody was asking for is just the list.
    public static void OnList(ListMsg m) {
        // A null message empties the list but leaves the last known limits in place.
        rows=m?.Rows??new List<SubjectRow>();
        if(m!=null) { maxPer=m.MaxPerPlayer; maxGroup=m.MaxGroupSize; }
        open?.poke.Fire();
    }

    // The poke is the change; the refresh only covers what stopped
    // arriving.
    static void Request()=>SubjectsSystem.ClientChannel?.SendPacket(new ListReq());
    static void Remote(string action, string uid, string leader=null)
        =>SubjectsSystem.ClientChannel?.SendPacket(new RemoteMsg {
            Action=action, Uid=uid, Leader=leader });

    public override void OnGuiOpened() {
        base.OnGuiOpened();
        Request();
        // The listener id is kept so OnGuiClosed can unregister it; without that, requests would
        // keep going after the window is gone.
        refresh=capi.Event.RegisterGameTickListener(_ => Request(), 2000);
    }
    public override void OnGuiClosed() {
        base.OnGuiClosed();
        capi.Event.UnregisterGameTickListener(refresh);
        // Dropping the pick on close keeps a reopened window from resuming a half-finished
        // grouping.
        pick=null;
    }

    protected override Widget TitleTrailing()
        =>W.Tag(maxPer>0 ? L("ui-list-n", rows.Count, maxPer) : rows.Count.ToString(),
                false, rows.Count==0);     // a listing of none is a finding, not air

    protected override Widget Body()=>new Live(BuildBody, 500, poke);

    Widget BuildBody() {
        var col=new List<Widget>();

        // Picking a leader — under the title, because it's this list's
        // modal state. An overlay would close the very column it offers.
        SubjectRow picked=pick==null ? null : rows.FirstOrDefault(x => x.Uid==pick);
        // A picked subject who vanished from the latest list ends the pick rather than leaving a
        // banner for nobody.
        if(pick!=null && picked==null) pick=null;
        if(picked!=null) col.Add(W.Well(Ux.Line(528f,
            W.Txt(L("ui-list-pick", picked.Name, maxGroup),
                T.Body(color: Pal.Brass)),
            new Widget[] { Ux.Btn(L("btn-grp-done"), () => { pick=null; poke.Fire(); }, 92f,
                accent: true) }), pad: 6, width: Wd));

        if(rows.Count==0)
            col.Add(W.Well(new SizedBox(524f, 60f,
                new Center(W.Txt(L("ui-list-empty"), T.Body(color: Pal.Muted)))), pad: 8, width: Wd));
        else {
            var bits=new List<Widget>();
            // i advances inside the body: an ungrouped row steps once, and a grouped row hands
            // over to the inner loop, which consumes its whole run.
            for(int i=0; i<rows.Count; ) {
                SubjectRow r=rows[i];
                if(bits.Count>0) bits.Add(W.Rule(516f));      // one class at a time
                if(r.Group==null) { bits.Add(RowWidget(r, picked, 516f)); i++; continue; }
                // A straight run of one group, however the server chose
                // to send it.
                string gid=r.Group;
                // The heading names the row whose Uid equals the group id; if that row is absent,
                // it falls back to the first row of the run.
                SubjectRow head=rows.FirstOrDefault(x => x.Uid==gid);
                var grp=new List<Widget>();
                grp.Add(W.Plank(L("ui-grp-head", head?.Name??r.Name)));  // whose entry this is
                // Only consecutive rows with the same Group join this block, so rows of one group
                // separated by others produce a second block. GroupIndex 0 keeps full width, and
                // the rest indent 12 at width 504, which still totals 516.
                for(; i<rows.Count && rows[i].Group==gid; i++)
                    grp.Add(rows[i].GroupIndex==0 ? RowWidget(rows[i], picked, 516f)
                                                   : W.Pad(EdgeInsets.Only(12f, 0f, 0f, 0f),
                                                        RowWidget(rows[i], picked, 504f)));
                bits.Add(W.Col(gap: 4f, children: grp.ToArray()));
            }
            col.Add(new ScrollWell(W.Pad(EdgeInsets.Only(4f, 2f, 4f, 2f), W.Col(gap: 4f, children: bits.ToArray())),
                Wd, ListH));
        }

        col.Add(Ux.Line(Wd,
            W.Txt(L("ui-list-foot"), T.OneLine(T.Caption())),   // truncates; the help tells
            new Widget[] { Ux.Help(L("ui-list-help")) }));

        return new SizedBox(Wd, null, W.Col(gap: 8, children: col.ToArray()));
    }

    static Widget Btn(string label, Action a, bool accent=false, bool enabled=true,
            string reason=null)=>new Plate(label, a, enabled, reason, null, 76f, BtnH, 14f, accent);

    // The card shows their condition, where they are and what they can be told.
    Widget RowWidget(SubjectRow r, SubjectRow picked, float width) {
        bool crafter=Roles.IsCrafter(r.Role);    // workers hold no post, walk no beat
        // Group rows show which place; members and the unrostered go
        // without — the assignment is the leader's line.
        bool head=r.Group!=null && r.GroupIndex==0;
        var me=capi.World.Player?.Entity;
        Widget hp=null, paid=null;
        // Health shows only for loaded subjects with a known maximum; below half it is marked
        // critical, so 9 of 20 is critical and 10 of 20 is not.
        if(r.Loaded && r.MaxHealth>0) hp=W.Tip(W.Tag(L("tag-hp", System.Math.Round(r.Health), System.Math.Round(r.MaxHealth)),
            critical: r.Health<r.MaxHealth*0.5f), L("tip-hp"));
        // A negative PaidDays hides the tag entirely. At 0.05 or less it reads as unpaid and
        // critical, so 0.04 shows unpaid and 2.5 shows "2.5".
        if(r.PaidDays>=0)
            paid=W.Tip(W.Tag(r.PaidDays>0.05f ? L("tag-days", r.PaidDays.ToString("0.#"))
                                                : L("tag-unpaid"),
                critical: r.PaidDays<=0.05f, unknown: false), L("tip-paid"));
        Widget stateLine=Ux.Line(width,
            W.Row(gap: 8, children: new[] {
                W.Seal(Ux.StateColor(r.Mode, r.Status, r.Loaded), 10f),
                W.Txt(r.Name, T.OneLine(T.Strong(color: head ? Pal.Brass : Pal.Parchment))),
                W.Txt(Roles.Name(r.Role), T.OneLine(T.Caption())),
            }),
            new Widget[] { hp, paid });

        // State (post/patrol) and where-am-I.
        var bits=new List<string> { Ux.What(r.Mode, r.Status) };
        if(me!=null) {
            // Adding 0.5 aims at the block centre; only horizontal distance counts, and under 3
            // blocks the subject reads as "here".
            double dx=r.X+0.5-me.Pos.X, dz=r.Z+0.5-me.Pos.Z;
            int d=(int)System.Math.Round(System.Math.Sqrt(dx*dx+dz*dz));
            var spawn=capi.World.DefaultSpawnPosition;
            bits.Add(d<3 ? L("ui-l-here")
                         : L("ui-l-where", d, L("dir-"+Dir(dx,dz)),
                             r.X-(spawn==null?0:(int)spawn.X), r.Y, r.Z-(spawn==null?0:(int)spawn.Z)));
        }
        if(!r.Loaded) bits.Add(L("ui-l-unloaded"));
        if(r.Pending!=null) bits.Add(L("ui-l-pending", L("mode-"+r.Pending)));

        var lines=new List<Widget> { stateLine,
            new SizedBox(width, null, W.Txt(string.Join(" · ", bits), T.Caption(color: r.Loaded ? Pal.Muted : Pal.Danger))) };

        // Every action, whenever the subject is claimed. Home is open (even
        // on your own: "go home" is a way to come in); what an order would
        // leave unanswered greys out.
        bool follower=r.Group!=null && r.GroupIndex>0;     // one guard holds
        // A follower gets the follower reason, which the ?? below prefers over the generic reason
        // for each disabled button.
        string why=follower ? L("why-follower") : null;
        var buttons=new List<Widget> { Btn(L("btn-l-home"), () => Remote("home", r.Uid)) };
        if(!crafter) {
            buttons.Add(Btn(L("btn-l-post"), () => Remote("post", r.Uid),
                enabled: r.HasPost && !follower, reason: why ?? L("why-post")));
            buttons.Add(Btn(L("btn-l-patrol"), () => Remote("patrol", r.Uid),
                enabled: r.Points>=2 && !follower, reason: why ?? L("why-patrol")));
            buttons.AddRange(GroupButtons(r, picked));
        } else buttons.Add(Btn(L("btn-l-work"), () => Remote("work", r.Uid),
                enabled: r.WorkReady, reason: L("why-work")));
        // stateLine and lines[1] are placed here directly, and the button row is added after them.
        return W.Col(gap: 3, children: new Widget[] { stateLine, lines[1], W.Row(gap: 4, children: buttons.ToArray()) });
    }

    // Who walks together. An empty pick is your own line: Group makes
    // a group; Join (your line shows only in someone else's pick) opens
    // the choice, and Group closes it. No own line means no group — the
    // leader's line carries Release and Lead to the follower's.
    IEnumerable<Widget> GroupButtons(SubjectRow r, SubjectRow picked) {
        // Without a pick, this line offers its own group action; during a pick, other lines may
        // offer Join to the picked one.
        int cap=maxGroup;
        if(picked==null) {
            if(r.Group==null) {
                yield return Btn(L("btn-grp-new"), () => { pick=r.Uid; poke.Fire(); });
                yield break;
            } else if(r.GroupIndex==0) {
                // Add stays enabled while the group holds fewer than cap members: 2 of 3 allows
                // it, 3 of 3 greys it out.
                yield return Btn(L("btn-grp-add"), () => { pick=r.Uid; poke.Fire(); },
                    enabled: rows.Count(x => x.Group==r.Group)<cap);
            } else {
                yield return Btn(L("btn-grp-lead"), () => Remote("lead", r.Uid));
            }
            yield return Btn(L("btn-grp-leave"), () => Remote("leave", r.Uid));
            yield break;
        }
        if(r.Uid==picked.Uid) yield break;      // someone else's line asks
        // A picked subject with no group becomes the group id itself, so a fresh group counts as
        // size 1 (just the picker).
        string gid=picked.Group??picked.Uid;
        if(r.Group==gid) yield break;
        int size=picked.Group==null ? 1 : rows.Count(x => x.Group==gid);
        // Join sends this row's Uid with the picked row as leader; the server decides the outcome,
        // and the next list shows it.
        yield return Btn(L("btn-grp-join"), () => Remote("join", r.Uid, picked.Uid),
            accent: true, enabled: size<cap);
    }

    internal static string Dir(double dx, double dz) {
        // Atan2(dx, -dz) gives 0° for -Z ("n") and 90° for +X ("e"). For dx=1, dz=-1, that is 45°,
        // index 1, "ne".
        double ang=(Math.Atan2(dx, -dz)*180.0/Math.PI);
        string[] d={ "n", "ne", "e", "se", "s", "sw", "w", "nw" };
        // The double modulo maps negative angles into 0–360, so -90 becomes 270 ("w"); the final
        // %8 folds a rounded 360° back to "n".
        return d[(int)Math.Round(((ang%360)+360)%360/45.0)%8];
    }
}
