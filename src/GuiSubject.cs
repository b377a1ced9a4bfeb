/*
 * Shows one hired worker's state, gear and 3D figure, and turns button presses into orders for the
 * server. Open keeps at most one instance in the static open field. TryOpen attaches a slot
 * controller before the base class opens. OnGuiOpened opens the worker's inventory and starts a
 * 250 ms distance check, and OnGuiClosed undoes both. Body is a Live widget rebuilt every 500 ms
 * or whenever poke fires, so BuildBody always reads current worker data. Workplace binding closes
 * the window and hands the next in-world right-click to OnWorldAction through static bind fields.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Gui;
using Gui.Widgets.Events;
using Gui.Widgets.Framework;
using Gui.Widgets.Input;
using Gui.Widgets.Inventory;
using Gui.Widgets.Layout;
using LHCore.Ui;
using OpenTK.Mathematics;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;

namespace PelsaBex;

public class GuiSubject : LhDialog
{
    private const float Wd = 400f;
    /// <summary>
    /// Only one dialog is shown at a time: Open closes this instance before replacing it. The
    /// static message handlers use it to refresh whatever dialog is visible.
    /// </summary>
    private static GuiSubject open;
    private readonly EntitySubject s;

    private const int TabOrders = 0;
    private const int TabGear = 1;
    /// <summary>
    /// Kept across instances so a reopened dialog starts on the tab that was last chosen.
    /// </summary>
    private static int lastTab;

    /// <summary>
    /// Created in TryOpen only when the worker has an inventory, then disposed and set to null on
    /// close. While it is null, Slot draws empty boxes instead of slots.
    /// </summary>
    private SlotController slots;
    private bool invOpened;
    /// <summary>
    /// Handle returned by RegisterGameTickListener in OnGuiOpened, needed to unregister it in
    /// OnGuiClosed.
    /// </summary>
    private long distListener;
    /// <summary>
    /// Compared in squared form, 8 * 8 = 64, against the squared distance between worker and
    /// player.
    /// </summary>
    public const float InvRange = 8f;

    private const float SlotSz = 36f;
    private const float Cell = 40f;
    private const float CellGap = 4f;
    private const float ModelH = 260f;
    private const float ModelW = 209.32204f;

    /// <summary>
    /// Drag state for the model: rotating is set while the pointer is pressed on it, and lastX
    /// holds the previous pointer x.
    /// </summary>
    private bool rotating;
    private bool overModel;
    private float lastX;

    /// <summary>
    /// Static because a binding outlives the dialog: Bind closes the window and OnWorldAction reads
    /// these later. bindUntil is a deadline in world elapsed milliseconds.
    /// </summary>
    private static long bindEntity;
    private static string bindAction;
    private static long bindUntil;

    /// <summary>
    /// Reflection members resolved on the first WinRect call and then shared by all instances.
    /// </summary>
    private static MemberInfo winPos;
    private static MemberInfo winSize;

    /// <summary>
    /// Replaced as a whole by OnFriends and OnDoorGroups and never set to null, so the sections can
    /// loop over them without checks.
    /// </summary>
    private static List<string> friends = new List<string>();
    private static List<string> doorGroups = new List<string>();

    private static readonly int[] ClothTop = { 0, 8, 6, 1, 2, 11 };
    private static readonly int[] ClothBottom = { 10, 5, 9, 3, 4, 7 };

    /// <summary>
    /// Starts from the remembered tab; SetTab updates both this field and lastTab.
    /// </summary>
    private int tab = lastTab;
    private readonly Poke poke = new Poke();
    private readonly GlobalKey modelKey = new GlobalKey();
    private float yaw = -1.2707963f;
    /// <summary>
    /// Light direction for the model render; OnRenderGUI tilts it with the scene before use.
    /// </summary>
    private readonly Vec4f lightPos = new Vec4f(-1f, -1f, 0f, 0f).NormalizeXYZ();
    private readonly Matrixf mat = new Matrixf();
    private readonly TextEditingController friendName = new TextEditingController("");
    private readonly TextEditingController doorGroupName = new TextEditingController("");

    /// <summary>
    /// A null message yields an empty list. Firing poke makes any open dialog rebuild at once
    /// instead of waiting for the 500 ms refresh.
    /// </summary>
    public static void OnFriends(FriendsMsg m)
    {
        friends = m?.Names ?? new List<string>();
        open?.poke.Fire();
    }

    public static void OnDoorGroups(DoorGroupsMsg m)
    {
        doorGroups = m?.Names ?? new List<string>();
        open?.poke.Fire();
    }

    public override string DialogCode => "pelsabex-subject";

    public override bool PrefersUngrabbedMouse => true;

    protected override string Title => s.GetName();

    protected override Widget TitleTrailing() => W.Tag(Roles.Name(s.Role), false, false);

    /// <summary>
    /// Private, so instances are only made through Open.
    /// </summary>
    private GuiSubject(ICoreClientAPI capi, EntitySubject s) : base(capi)
    {
        this.s = s;
    }

    /// <summary>
    /// The old dialog is closed before the field is reassigned, so open always refers to the newest
    /// instance.
    /// </summary>
    public static void Open(ICoreClientAPI capi, EntitySubject s)
    {
        open?.TryClose();
        open = new GuiSubject(capi, s);
        open.TryOpen();
    }

    private static string L(string key, params object[] args) => Lang.Get("pelsabex:" + key, args);

    /// <summary>
    /// Coordinates and value default to 0 for orders that don't use them. If the client channel is
    /// null, nothing is sent.
    /// </summary>
    private void Send(string action, int x = 0, int y = 0, int z = 0, int value = 0)
    {
        SubjectsSystem.ClientChannel?.SendPacket(new OrderMsg
        {
            Entity = s.EntityId, Action = action, X = x, Y = y, Z = z, Value = value
        });
    }

    /// <summary>
    /// Arms a 30-second window of world time: Bind at 10000 ms sets bindUntil to 40000. Closing the
    /// dialog lets the player click a block. A later Bind overwrites the earlier one, so only one
    /// binding is ever pending.
    /// </summary>
    private void Bind(string action, string hintKey)
    {
        bindEntity = s.EntityId;
        bindAction = action;
        bindUntil = capi.World.ElapsedMilliseconds + 30000L;
        capi.ShowChatMessage(L(hintKey));
        TryClose();
    }

    /// <summary>
    /// Reacts only to a right-mouse press. An expired binding is cleared on the next press without
    /// sending anything; with bindUntil 40000, a click at 41000 sends nothing. When no block is
    /// targeted, the binding stays armed. On success it is used once, and PreventDefault keeps the
    /// click from also acting on the block.
    /// </summary>
    public static void OnWorldAction(ICoreClientAPI capi, EnumEntityAction action, bool on, ref EnumHandling handled)
    {
        if (bindAction == null || action != EnumEntityAction.InWorldRightMouseDown || !on) return;
        if (capi.World.ElapsedMilliseconds > bindUntil)
        {
            bindAction = null;
            return;
        }
        BlockSelection sel = capi.World.Player?.CurrentBlockSelection;
        if (sel == null) return;
        SubjectsSystem.ClientChannel?.SendPacket(new OrderMsg
        {
            Entity = bindEntity, Action = bindAction, X = sel.Position.X, Y = sel.Position.Y, Z = sel.Position.Z
        });
        bindAction = null;
        handled = EnumHandling.PreventDefault;
    }

    protected override Widget Body() => new Live(BuildBody, 500, poke, null);

    private Widget BuildBody()
    {
        // A dead worker closes the dialog. The close is queued on the main thread rather than run
        // during the build, and a blank text is returned because the builder must produce a
        // widget.
        if (!s.Alive)
        {
            capi.Event.EnqueueMainThreadTask(() => TryClose(), "lhsubj-close");
            return W.Txt("", T.Body(15f, null));
        }
        Widget tabs = W.Row(4f, new Widget[]
        {
            new LeatherTab(L("tab-orders"), tab == TabOrders, () => SetTab(TabOrders), null),
            new LeatherTab(L("tab-gear"), tab == TabGear, () => SetTab(TabGear), null)
        });
        Widget col = W.Col(10f, new Widget[]
        {
            tab == TabGear ? null : StateCard(),
            tabs,
            tab == TabGear ? GearTab() : Content()
        });
        return new SizedBox(Wd, null, col, null);
    }

    /// <summary>
    /// Fires poke so the new tab appears at once rather than on the next 500 ms refresh.
    /// </summary>
    private void SetTab(int t)
    {
        tab = lastTab = t;
        poke.Fire();
    }

    /// <summary>
    /// A plain 40x40 box keeps the grid shape when there is no inventory or controller yet.
    /// </summary>
    private Widget Slot(int i)
    {
        InventorySubject inv = s.Inv;
        if (inv != null && slots != null) return W.Slot(inv[i], slots, null, SlotSz);
        return new SizedBox(Cell, Cell, null, null);
    }

    /// <summary>
    /// The tooltip key comes from the slot index, so slot 12 looks up "slot-12".
    /// </summary>
    private Widget TipSlot(int i) => W.Tip(Slot(i), L("slot-" + i));

    private Widget SlotCol(int[] ids)
    {
        var cells = new List<Widget>();
        foreach (int id in ids) cells.Add(TipSlot(id));
        return W.Col(CellGap, cells.ToArray());
    }

    private Widget Group(string caption, params int[] ids)
    {
        var cells = new List<Widget>();
        foreach (int id in ids) cells.Add(TipSlot(id));
        // Width of the slot row: for three slots, 3 * 40 + 2 * 4 = 128. The caption box gets this
        // width so it centres under the row.
        float width = ids.Length * Cell + (ids.Length - 1) * CellGap;
        Widget label = W.Txt(caption, T.Centered(T.OneLine(T.Caption(12f, null))));
        return W.Col(2f, new Widget[]
        {
            W.Row(CellGap, cells.ToArray()),
            new SizedBox(width, null, label, null)
        });
    }

    /// <summary>
    /// The model area is an empty sized box tagged with modelKey. OnRenderGUI draws the worker over
    /// that box's screen rectangle. Entering and leaving the box track hovering, and leaving also
    /// ends a drag; press and release start and stop rotation, and move applies it.
    /// </summary>
    private Widget GearTab()
    {
        var detector = new GestureDetector(
            W.Well(new SizedBox(ModelW, ModelH, null, modelKey), 0f, null, null),
            null,
            _ => { overModel = true; },
            _ => { overModel = false; rotating = false; },
            e => { rotating = true; lastX = e.X; },
            _ => { rotating = false; },
            e =>
            {
                if (rotating)
                {
                    // Dragging 100 pixels to the right lowers yaw by one radian.
                    yaw -= (e.X - lastX) / 100f;
                    lastX = e.X;
                }
            },
            null, null, null);
        var model = new MouseRegion(detector, null, null, null, MouseCursor.LinkSelect, null);

        var col = new List<Widget>
        {
            Ux.Head(Wd, L("ui-gear-clothes"), L("ui-gear-help") + "\n\n" + L("ui-gear-issued"), null),
            Ux.CenterH(Wd, W.RowTop(8f, new Widget[] { SlotCol(ClothTop), model, SlotCol(ClothBottom) })),
            Ux.CenterH(Wd, W.RowTop(12f, new Widget[]
            {
                Group(L("ui-gear-armor-s"), InventorySubject.Head, InventorySubject.Body, InventorySubject.Legs),
                Group(L("ui-gear-hands-s"), InventorySubject.RightHand, InventorySubject.LeftHand, InventorySubject.Ammo),
                Group(L("ui-gear-kit-s"), InventorySubject.Gear1, InventorySubject.Gear2)
            }))
        };

        // Archer readiness checks slot 15 for a bow and slot 17 for arrows. A missing bow is
        // reported before missing arrows, and the muted colour is used only when both are present.
        if (s.Role == "archer")
        {
            bool hasBow = InventorySubject.IsBow(s.Inv?[InventorySubject.RightHand]?.Itemstack);
            ItemSlot ammo = s.Inv?[InventorySubject.Ammo];
            int arrows = InventorySubject.IsArrow(ammo?.Itemstack) ? ammo.StackSize : 0;
            string text = !hasBow ? L("ui-archer-nobow")
                : arrows == 0 ? L("ui-archer-noarrows")
                : L("ui-archer-ready", arrows);
            Widget note = W.Txt(text, T.Caption(13f, hasBow && arrows > 0 ? Pal.Muted : Pal.Danger));
            col.Add(new SizedBox(Wd, null, note, null));
        }
        return W.Col(6f, col.ToArray());
    }

    /// <summary>
    /// Runs after the base GUI each frame. It draws only on the gear tab, only for a living worker,
    /// and only when the model box has a screen rectangle that no earlier dialog covers.
    /// </summary>
    public override void OnRenderGUI(float deltaTime)
    {
        base.OnRenderGUI(deltaTime);
        if (tab != TabGear || !s.Alive || !ScreenRect(modelKey, out double x, out double y, out double w, out double h)) return;
        if (CoveredByOther(x, y, w, h)) return;

        float scale = RuntimeEnv.GUIScale;
        // Use() may throw; the error is swallowed, and drawing stops if there is still no active
        // shader.
        try
        {
            capi.Render.CurrentActiveShader?.Use();
        }
        catch
        {
        }
        IRenderAPI rapi = capi.Render;
        if (rapi.CurrentActiveShader == null) return;

        rapi.GlScissorFlag(true);
        // GL scissor counts y from the bottom while GUI y counts from the top, hence FrameHeight -
        // y - h. With a frame height of 1080, y 100 and h 260, the scissor starts at 720.
        rapi.GlScissor((int)x, (int)(rapi.FrameHeight - y - h), (int)w, (int)h);
        rapi.GlPushMatrix();
        if (focused) rapi.GlTranslate(0f, 0f, 150f);
        rapi.GlRotate(-14f, 1f, 0f, 0f);
        // The light is rotated by the same -14 degree tilt about X as the model, so shading
        // matches the tilted figure. After the matrix is popped it is reset to a fixed direction.
        mat.Identity();
        mat.RotateXDeg(-14f);
        Vec4f light = mat.TransformVector(lightPos);
        rapi.CurrentActiveShader.Uniform("lightPosition", new Vec3f(light.X, light.Y, light.Z));
        // Scales the figure with the model box height, divided by the GUI scale, so it fits the
        // box at any scale.
        float size = (float)h / (332f * scale);
        rapi.RenderEntityToGui(deltaTime, s, x - 38f * scale * size, y - 27f * scale * size,
            250f * scale * size, yaw, 135f * scale * size, -1);
        rapi.GlPopMatrix();
        rapi.CurrentActiveShader.Uniform("lightPosition", new Vec3f(1f, -1f, 0f).Normalize());
        rapi.GlScissorFlag(false);

        // Idle sway: each frame yaw changes by sin(seconds) / 200. It only moves while the model
        // is neither hovered nor dragged.
        if (!overModel && !rotating)
            yaw += (float)(Math.Sin(capi.World.ElapsedMilliseconds / 1000f) / 200d);
    }

    /// <summary>
    /// Walks OpenedGuis in order and stops at this dialog, so only dialogs listed before it are
    /// checked. GuiBase dialogs are tested with their reflected window rectangle times GUI scale;
    /// if that can't be read, the dialog counts as covering. Other dialogs are tested through each
    /// composer's bounds.
    /// </summary>
    private bool CoveredByOther(double x, double y, double w, double h)
    {
        float scale = RuntimeEnv.GUIScale;
        foreach (GuiDialog dialog in capi.Gui.OpenedGuis)
        {
            if (dialog == this) return false;
            if (dialog == null || dialog.DialogType != EnumDialogType.Dialog) continue;
            if (dialog is GuiBase)
            {
                if (WinRect(dialog, out Vector2 pos, out Vector2 size) &&
                    !Overlap(x, y, w, h, pos.X * scale, pos.Y * scale, size.X * scale, size.Y * scale))
                    continue;
                return true;
            }
            foreach (KeyValuePair<string, GuiComposer> pair in dialog.Composers)
            {
                ElementBounds bounds = pair.Value?.Bounds;
                if (bounds != null && Overlap(x, y, w, h, bounds.absX, bounds.absY, bounds.OuterWidth, bounds.OuterHeight))
                    return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Reads WindowPos and WindowSize by reflection, trying a property before a field, public or
    /// not. It returns false when either is missing, is not a Vector2, or throws. A member that
    /// stays null makes ??= retry the lookup on the next call.
    /// </summary>
    private static bool WinRect(GuiDialog dialog, out Vector2 pos, out Vector2 size)
    {
        const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        MemberInfo Find(string name) =>
            (MemberInfo)typeof(GuiBase).GetProperty(name, flags) ?? typeof(GuiBase).GetField(name, flags);

        object Get(MemberInfo member) =>
            member is PropertyInfo prop ? prop.GetValue(dialog) : (member as FieldInfo)?.GetValue(dialog);

        pos = size = default;
        winPos ??= Find("WindowPos");
        winSize ??= Find("WindowSize");
        try
        {
            if (Get(winPos) is not Vector2 foundPos || Get(winSize) is not Vector2 foundSize) return false;
            pos = foundPos;
            size = foundSize;
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Strict comparisons mean rectangles that only touch don't overlap: a span 0..10 and one
    /// starting at 10 give 10 &lt; 10, which is false.
    /// </summary>
    private static bool Overlap(double ax, double ay, double aw, double ah, double bx, double by, double bw, double bh)
    {
        return ax < bx + bw && bx < ax + aw && ay < by + bh && by < ay + ah;
    }

    /// <summary>
    /// The controller is made before base.TryOpen so the first build already has real slots.
    /// Background icons for worker slots 0 to 14 are copied from the player's character inventory,
    /// which must have at least 15 slots.
    /// </summary>
    public override bool TryOpen(bool withFocus)
    {
        if (slots == null && s.Inv != null)
        {
            slots = new SlotController(capi);
            slots.WatchInventory(s.Inv);
            IInventory own = capi.World.Player?.InventoryManager?.GetOwnInventory("character");
            if (own != null && own.Count > 14)
            {
                for (int i = 0; i <= 14; i++)
                    s.Inv[i].BackgroundIcon = own[i]?.BackgroundIcon;
            }
        }
        return base.TryOpen(withFocus);
    }

    /// <summary>
    /// invOpened records that the inventory was opened and openinv was sent, so closing only undoes
    /// what really happened. The tick listener closes the dialog if the player entity is missing,
    /// the worker dies, or the worker is beyond InvRange.
    /// </summary>
    public override void OnGuiOpened()
    {
        base.OnGuiOpened();
        if (s.Inv != null)
        {
            capi.World.Player.InventoryManager.OpenInventory(s.Inv);
            Send("openinv");
            invOpened = true;
        }
        distListener = capi.Event.RegisterGameTickListener(_ =>
        {
            EntityPlayer player = capi.World.Player?.Entity;
            if (player == null || !s.Alive || s.Pos.SquareDistanceTo(player.Pos.XYZ) > InvRange * InvRange)
                TryClose();
        }, 250, 0);
    }

    /// <summary>
    /// The listener is removed and the controller disposed on every close. Closing the inventory
    /// and sending closeinv happen only if OnGuiOpened opened it.
    /// </summary>
    public override void OnGuiClosed()
    {
        base.OnGuiClosed();
        capi.Event.UnregisterGameTickListener(distListener);
        slots?.Dispose();
        slots = null;
        if (!invOpened) return;
        invOpened = false;
        capi.World.Player?.InventoryManager.CloseInventory(s.Inv);
        Send("closeinv");
    }

    /// <summary>
    /// Steps forward through WaitSteps and wraps from the last step to the first. A value not in
    /// the list gives index -1 and so returns the first step.
    /// </summary>
    private static int NextWait(int w)
    {
        int i = Array.IndexOf(EntitySubject.WaitSteps, w);
        return EntitySubject.WaitSteps[(i + 1) % EntitySubject.WaitSteps.Length];
    }

    /// <summary>
    /// 0 means pass, below 60 shows seconds, and larger values show whole minutes by integer
    /// division, so 90 shows 1 minute.
    /// </summary>
    private static string WaitText(int sec)
    {
        if (sec == 0) return L("ui-pass");
        if (sec < 60) return L("ui-sec", sec);
        return L("ui-min", sec / 60);
    }

    /// <summary>
    /// Adding n before the modulo keeps the index from going negative, so the first step wraps to
    /// the last. A value not in the list gives (-1 - 1 + n) % n, the second-to-last step.
    /// </summary>
    private static int PrevWait(int w)
    {
        int n = EntitySubject.WaitSteps.Length;
        int i = Array.IndexOf(EntitySubject.WaitSteps, w);
        return EntitySubject.WaitSteps[(i - 1 + n) % n];
    }

    private static string StandText(int w) => w == 0 ? L("btn-wait-pass") : L("btn-wait", WaitText(w));

    private Widget StateCard()
    {
        string status = s.Status;
        var lines = new List<Widget>
        {
            W.Row(8f, new Widget[]
            {
                W.Seal(Ux.StateColor(s.Mode, status, true), 10f),
                W.Txt(Ux.What(s.Mode, status), T.OneLine(T.Strong(15f, null)))
            })
        };

        // The item in slot 15 is shown first, falling back to the right-hand slot.
        ItemStack held = s.Inv?[InventorySubject.RightHand]?.Itemstack ?? s.RightHandItemSlot?.Itemstack;
        string hand = held == null ? L("ui-hand-empty") : L("ui-hand", held.GetName());

        Widget pay = null;
        // Pay is shown only when paidUntil is stored, the wage is positive and the status is not
        // unpaid. Days left = hours remaining / 24; paidUntil 100 with 64 hours now gives 1.5. At
        // 0.05 days or less (1.2 hours) it shows unpaid.
        double paidUntil = s.Data.GetDouble("paidUntil", -1d);
        if (paidUntil >= 0d && s.Data.GetLong("wage", 0L) > 0L && status != "st-unpaid")
        {
            double days = (paidUntil - capi.World.Calendar.TotalHours) / 24d;
            pay = W.Txt(days > 0.05 ? L("ui-l-paid", days.ToString("0.#")) : L("ui-l-unpaid"),
                T.Label(13f, days > 0.05 ? Pal.Money : Pal.Danger));
        }
        lines.Add(Ux.Line(388f, W.Txt(hand, T.OneLine(T.Caption(13f, null))), new Widget[] { pay }));

        // A follower shows its leader's name; otherwise a non-null GroupUid marks this worker as
        // the group leader.
        if (s.IsFollower)
            lines.Add(W.Txt(L("ui-grp-in", s.GroupLeaderName), T.Caption(13f, Pal.Brass)));
        else if (s.GroupUid != null)
            lines.Add(W.Txt(L("ui-grp-lead"), T.Caption(13f, Pal.Brass)));

        Widget col = W.Col(3f, lines.ToArray());
        return W.Well(new SizedBox(388f, null, col, null), 6f, Wd, null);
    }

    private Widget Content()
    {
        var col = new List<Widget>();
        // Crafter roles get workplace orders and all other roles get warrior orders.
        if (Roles.IsCrafter(s.Role)) CrafterOrders(col);
        else WarriorOrders(col);

        long wage = s.Data.GetLong("wage", 0L);
        if (wage > 0L)
        {
            // The wage buttons send value 1 or 7, and their labels show the wage multiplied by
            // that count.
            col.Add(Ux.Section(Wd, L("sec-wage"), L("ui-wage-help"), null, new Widget[]
            {
                Ux.Btns(Wd, new Func<float, Widget>[]
                {
                    w => Ux.Btn(L("btn-wage-add", 1, Coins.Format(wage)), () => Send("wage", value: 1), w, false, true, null, Ux.BtnH, null),
                    w => Ux.Btn(L("btn-wage-add", 7, Coins.Format(wage * 7L)), () => Send("wage", value: 7), w, false, true, null, Ux.BtnH, null)
                })
            }));
        }

        col.Add(W.Rule(Wd));
        // Both buttons close this dialog before opening the other window.
        col.Add(Ux.Line(Wd, W.Row(6f, new Widget[]
        {
            Ux.Btn(L("btn-all"), () =>
            {
                TryClose();
                GuiSubjects.Open(capi);
            }, 150f, false, true, L("hint-all"), Ux.BtnH, null),
            Ux.Btn(L("btn-book"), () =>
            {
                TryClose();
                GuiSubjectsBook.Open(capi);
            }, 150f, false, true, L("hint-book"), Ux.BtnH, null)
        }), new Widget[] { Ux.Help(L("ui-help")) }));

        return new SizedBox(Wd, null, W.Col(10f, col.ToArray()), null);
    }

    private void WarriorOrders(List<Widget> col)
    {
        bool follower = s.IsFollower;
        // For followers the stand and patrol buttons are disabled, and this text is shown as the
        // reason.
        string why = follower ? L("why-follower") : null;

        col.Add(Ux.Section(Wd, L("sec-place"), null, null, new Widget[]
        {
            Ux.Btns(Wd, new Func<float, Widget>[]
            {
                w => Ux.Btn(L("btn-stand"), () => Send("stand"), w, false, !follower, L("hint-stand"), Ux.BtnH, why),
                w => Ux.Btn(L("btn-home"), () => Send("home"), w, false, true, null, Ux.BtnH, null)
            })
        }));

        int n = s.Points.Count;
        int max = SubjectsConfig.Current.MaxPatrolPoints;
        // More than five points switch to a scroll well 178 high, and PatrolLayout narrows the
        // rows to leave room for scrolling.
        bool scroll = n > 5;
        float rowW = PatrolLayout.RowW(Wd, scroll);
        float stepW = PatrolLayout.StepW(Wd, 150f, 6f, scroll);
        var rows = new List<Widget>();
        for (int i = 0; i < n; i++)
        {
            // Each lambda captures its own index and the wait read at build time, and the stepper
            // sends the previous or next step from that wait.
            int index = i;
            int wait = s.PointWait(i);
            rows.Add(Ux.Line(rowW, W.Txt(L("ui-point", i + 1), T.Body(14f, null)), new Widget[]
            {
                new Stepper(StandText(wait),
                    () => Send("pointwait", index, value: PrevWait(wait)),
                    () => Send("pointwait", index, value: NextWait(wait)),
                    stepW)
            }));
        }
        Widget points = n == 0
            ? W.Txt(L("ui-points-none"), T.Caption(13f, null))
            : scroll
                ? new ScrollWell(W.Col(0f, rows.ToArray()), Wd, 178f, null, null)
                : W.Well(W.Col(0f, rows.ToArray()), 4f, Wd, null);

        // The tag is highlighted when there is exactly one point. Patrol needs at least two points
        // and is disabled for followers.
        col.Add(Ux.Section(Wd, L("sec-patrol"), L("ui-baton-hint"), W.Tag(L("ui-points-n", n, max), n == 1, false), new Widget[]
        {
            points,
            Ux.Btns(Wd, new Func<float, Widget>[]
            {
                w => Ux.Btn(L("btn-point-last"), () => Send("removelast"), w, false, n > 0, null, Ux.SmallH, null),
                w => Ux.Btn(L("btn-point-clear"), () => Send("clearpoints"), w, false, n > 0, null, Ux.SmallH, null),
                w => Ux.Btn(L("btn-patrol"), () => Send("patrol"), w, true, n >= 2 && !follower, null, Ux.SmallH,
                    follower ? why : L("why-patrol"))
            })
        }));

        // Pursue, people and break-in send the segment index plus one; fire range sends the value
        // itself from FireRanges.All. A current value not in its list gives a selected index of
        // -1.
        var fight = new List<Widget>
        {
            Ux.Seg(Wd, L("lbl-pursue"),
                new[] { L("seg-pursue-chase"), L("seg-pursue-careful"), L("seg-pursue-hold") },
                Array.IndexOf(Pursuit.All, s.Pursue),
                k => Send("pursue", value: k + 1),
                new[] { L("hint-pursue-chase"), L("hint-pursue-careful"), L("hint-pursue-hold") })
        };
        if (s.Role == "archer")
        {
            fight.Add(Ux.Seg(Wd, L("lbl-fire"),
                new[] { L("seg-fire-24"), L("seg-fire-16"), L("seg-fire-8") },
                Array.IndexOf(FireRanges.All, s.FireRange),
                k => Send("firerange", value: FireRanges.All[k]),
                new[] { L("fire-24"), L("fire-16"), L("fire-8") }));
        }
        fight.Add(Ux.Seg(Wd, L("lbl-people"),
            new[] { L("seg-people-defend"), L("seg-people-strangers"), L("seg-people-never") },
            Array.IndexOf(PeopleStance.All, s.People),
            k => Send("people", value: k + 1),
            new[] { L("hint-people-defend"), L("hint-people-strangers"), L("hint-people-never") }));
        fight.Add(Ux.Seg(Wd, L("lbl-breakin"),
            new[] { L("seg-breakin-on"), L("seg-breakin-off") },
            s.BreakIn ? 0 : 1,
            k => Send("breakin", value: k + 1),
            new[] { L("hint-breakin-on"), L("hint-breakin-off") }));
        col.Add(Ux.Section(Wd, L("sec-fight"), L("ui-pursue-help"), null, fight.ToArray()));

        FriendsSection(col);
        DoorGroupsSection(col);
    }

    /// <summary>
    /// Each row's remove button sends DoorGroupReq with Add false for that name. More than four
    /// rows scroll, and adding is disabled once eight groups exist.
    /// </summary>
    private void DoorGroupsSection(List<Widget> col)
    {
        var rows = new List<Widget>();
        foreach (string group in doorGroups)
        {
            string name = group;
            rows.Add(Ux.Line(392f, W.Txt(name, T.Body(14f, null)), new Widget[]
            {
                Ux.Btn(L("btn-friend-remove"),
                    () => SubjectsSystem.ClientChannel?.SendPacket(new DoorGroupReq { Add = false, Name = name }),
                    80f, false, true, null, Ux.SmallH, null)
            }));
        }
        Widget list = rows.Count == 0
            ? W.Txt(L("ui-dgroups-none"), T.Caption(13f, null))
            : rows.Count > 4
                ? new ScrollWell(W.Col(2f, rows.ToArray()), Wd, 128f, null, null)
                : W.Well(W.Col(2f, rows.ToArray()), 4f, Wd, null);

        Widget field = new TextField(doorGroupName, null, null, _ => AddDoorGroup(), t =>
        {
            string text = t ?? "";
            // Typing is cut to 64 characters by writing back into the controller; submitting the
            // field calls AddDoorGroup.
            if (text.Length > 64) doorGroupName.Text = text.Substring(0, 64);
        }, null);

        col.Add(Ux.Section(Wd, L("sec-dgroups"), L("ui-dgroups-help"),
            W.Tag(L("ui-friends-n", doorGroups.Count, DoorGroups.Max), false, false), new Widget[]
            {
                list,
                W.Row(6f, new Widget[]
                {
                    new SizedBox(284f, null, field, null),
                    Ux.Btn(L("btn-friend-add"), AddDoorGroup, 110f, false, doorGroups.Count < DoorGroups.Max, null, Ux.BtnH,
                        L("err-dgroup-max", "", DoorGroups.Max))
                })
            }));
    }

    /// <summary>
    /// Same layout as door groups, with a cap of 32 friends and 32 characters per name.
    /// </summary>
    private void FriendsSection(List<Widget> col)
    {
        var rows = new List<Widget>();
        foreach (string friend in friends)
        {
            string name = friend;
            rows.Add(Ux.Line(392f, W.Txt(name, T.Body(14f, null)), new Widget[]
            {
                Ux.Btn(L("btn-friend-remove"),
                    () => SubjectsSystem.ClientChannel?.SendPacket(new FriendReq { Add = false, Name = name }),
                    80f, false, true, null, Ux.SmallH, null)
            }));
        }
        Widget list = rows.Count == 0
            ? W.Txt(L("ui-friends-none"), T.Caption(13f, null))
            : rows.Count > 4
                ? new ScrollWell(W.Col(2f, rows.ToArray()), Wd, 128f, null, null)
                : W.Well(W.Col(2f, rows.ToArray()), 4f, Wd, null);

        Widget field = new TextField(friendName, null, null, _ => AddFriend(), t =>
        {
            string text = t ?? "";
            if (text.Length > 32) friendName.Text = text.Substring(0, 32);
        }, null);

        col.Add(Ux.Section(Wd, L("sec-friends"), L("ui-friends-help"),
            W.Tag(L("ui-friends-n", friends.Count, People.MaxFriends), false, false), new Widget[]
            {
                list,
                W.Row(6f, new Widget[]
                {
                    new SizedBox(284f, null, field, null),
                    Ux.Btn(L("btn-friend-add"), AddFriend, 110f, false, friends.Count < People.MaxFriends, null, Ux.BtnH,
                        L("err-friend-max", People.MaxFriends))
                })
            }));
    }

    private void CrafterOrders(List<Widget> col)
    {
        // Each row shows whether the spot is set, and its button calls Bind, which closes the
        // dialog to wait for a click in the world.
        Widget BindRow(string name, bool set, string action, string hint) =>
            Ux.Line(Wd, W.Txt(name, T.Body(14f, null)), new Widget[]
            {
                W.Tag(L(set ? "tag-set" : "tag-unset"), !set, false),
                Ux.Btn(L(set ? "btn-rebind" : "btn-bind"), () => Bind(action, hint), 96f, false, true, null, Ux.SmallH, null)
            });

        var rows = new List<Widget>
        {
            BindRow(L("ws-station"), s.StationPos != null, "bind-station", "hint-station"),
            BindRow(L("ws-in"), s.InPos != null, "bind-in", "hint-in"),
            BindRow(L("ws-out"), s.OutPos != null, "bind-out", "hint-out")
        };
        if (s.Role == "sawyer")
        {
            // Any saw mode other than beams selects segment 0, and a choice is sent as index plus
            // one.
            rows.Add(Ux.Seg(Wd, L("lbl-saw"),
                new[] { L("seg-saw-planks"), L("seg-saw-beams") },
                s.SawMode == "beams" ? 1 : 0,
                k => Send("sawmode", value: k + 1),
                null));
        }
        col.Add(Ux.Section(Wd, L("sec-workplace"), L("ui-bind-help"), null, rows.ToArray()));

        // Work is enabled only when station, input and output positions are all set.
        bool ready = s.StationPos != null && s.InPos != null && s.OutPos != null;
        col.Add(Ux.Btns(Wd, new Func<float, Widget>[]
        {
            w => Ux.Btn(L("btn-work"), () => Send("work"), w, true, ready, null, Ux.BtnH, L("why-work")),
            w => Ux.Btn(L("btn-home"), () => Send("home"), w, false, true, null, Ux.BtnH, null)
        }));

        DoorGroupsSection(col);
    }

    /// <summary>
    /// The name is trimmed and empty input is ignored. The field is cleared after the send, even
    /// when the channel is null.
    /// </summary>
    private void AddDoorGroup()
    {
        string name = (doorGroupName.Text ?? "").Trim();
        if (name.Length == 0) return;
        SubjectsSystem.ClientChannel?.SendPacket(new DoorGroupReq { Add = true, Name = name });
        doorGroupName.Text = "";
    }

    /// <summary>
    /// The name is trimmed and empty input is ignored. The field is cleared after the send, even
    /// when the channel is null.
    /// </summary>
    private void AddFriend()
    {
        string name = (friendName.Text ?? "").Trim();
        if (name.Length == 0) return;
        SubjectsSystem.ClientChannel?.SendPacket(new FriendReq { Add = true, Name = name });
        friendName.Text = "";
    }
}
