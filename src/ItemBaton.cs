/*
 * Turns block clicks with the held baton into order packets for the subject whose entity id the
 * stack stores; this class only reads the bind attributes. On the first interaction event it picks
 * one of three orders from the modifier keys and sends it as an `OrderMsg` over
 * `SubjectsSystem.ClientChannel`. The tooltip line depends only on the stored name.
 */
using System;
using System.Text;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using LHCore.Ui;

namespace PelsaBex;

// The commander's baton, bound to one living subject through per-stack item attributes. Right-click a
// block sends an order to the cell in front of the clicked face, ctrl+right-click sends a point-type
// order there, and shift or sneak + right-click clears the subject's points. Client side this is the
// whole interaction: each click sends exactly one order packet.
public class ItemBaton : Item
{
    // The bind, stored in the stack's attributes: the subject's entity id, its uid and its display name.
    public const string KeyEid = "lhsubjEid", KeyUid = "lhsubjUid", KeyName = "lhsubjName";

    // No bind = 0.
    public static long BoundEntity(ItemStack? st) => st?.Attributes?.GetLong(KeyEid, 0) ?? 0;

    public override void OnHeldInteractStart(ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel,
        EntitySelection entitySel, bool firstEvent, ref EnumHandHandling handling)
    {
        // Repeat events, clicks on air and non-player holders get the base behaviour.
        if (!firstEvent || blockSel == null || byEntity is not EntityPlayer p)
        {
            base.OnHeldInteractStart(slot, byEntity, blockSel, entitySel, firstEvent, ref handling);
            return;
        }
        // every right-click on a block is ours while the baton is held
        handling = EnumHandHandling.PreventDefaultAction;
        // The default action is suppressed on both sides, but only the client goes on to send
        // anything.
        if (api is not ICoreClientAPI c) return;
        long eid = BoundEntity(slot.Itemstack);
        // An id of 0 means unbound: a notice is shown and no packet is sent.
        if (eid == 0)
        {
            LHNotice.Show(c, "pelsabex-baton",
                Vintagestory.API.Config.Lang.Get("pelsabex:err-baton-unbound"));
            return;
        }
        // Clearing wins over ctrl and sends no coordinates.
        if (p.Controls.ShiftKey || p.Controls.Sneak)
        {
            SubjectsSystem.ClientChannel?.SendPacket(new OrderMsg { Entity = eid, Action = "clearpoints" });
            return;
        }
        // the destination is the cell in front of the clicked face
        var b = blockSel.Position.AddCopy(blockSel.Face);
        // Example: clicking the top face of the block at (10, 64, 5) targets (10, 65, 5).
        string action = p.Controls.CtrlKey ? "pointtype" : "pointat";
        // With no client channel, nothing is sent.
        SubjectsSystem.ClientChannel?.SendPacket(new OrderMsg { Entity = eid, Action = action, X = b.X, Y = b.Y, Z = b.Z });
    }

    public override void GetHeldItemInfo(ItemSlot inSlot, StringBuilder dsc, IWorldAccessor world, bool withDebugInfo)
    {
        base.GetHeldItemInfo(inSlot, dsc, world, withDebugInfo);
        // The tooltip reads only the name, so a stack with an id but no name shows as unbound.
        string? name = inSlot.Itemstack?.Attributes?.GetString(KeyName);
        dsc.AppendLine(name == null
            ? Vintagestory.API.Config.Lang.Get("pelsabex:baton-unbound")
            : Vintagestory.API.Config.Lang.Get("pelsabex:baton-bound", name));
    }

    /// <summary>
    /// A new array is built on each call; the bind and point entries share the plain right button.
    /// </summary>
    public override WorldInteraction[] GetHeldInteractionHelp(ItemSlot inSlot)
        => new[] {
            new WorldInteraction { ActionLangCode = "pelsabex:heldhelp-baton-bind", MouseButton = EnumMouseButton.Right },
            new WorldInteraction { ActionLangCode = "pelsabex:heldhelp-baton-point", MouseButton = EnumMouseButton.Right },
            new WorldInteraction { ActionLangCode = "pelsabex:heldhelp-baton-pass", MouseButton = EnumMouseButton.Right, HotKeyCode = "ctrl" },
            new WorldInteraction { ActionLangCode = "pelsabex:heldhelp-baton-clear", MouseButton = EnumMouseButton.Right, HotKeyCode = "shift" },
        };
}
