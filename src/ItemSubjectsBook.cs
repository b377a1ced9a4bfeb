/*
 * Makes the book open the villager dialog on the client when its holder starts a use in hand
 * without aiming at an entity; every other use goes to the base item.
 */
using Vintagestory.API.Client;
using Vintagestory.API.Common;

namespace PelsaBex
{
    /// <summary>
    /// The provider's book.  Using it in hand on the client opens the roster of
    /// every villager the player owns.
    /// </summary>
    public class ItemSubjectsBook : Item
    {
        public override void OnHeldInteractStart(ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel,
            EntitySelection entitySel, bool firstEvent, ref EnumHandHandling handling)
        {
            // Only the first event of a use counts, and only a player opens the book. Aiming at an
            // entity leaves that interaction to the base item.
            if (!firstEvent || entitySel != null || !(byEntity is EntityPlayer))
            {
                base.OnHeldInteractStart(slot, byEntity, blockSel, entitySel, firstEvent, ref handling);
                return;
            }

            // Default handling is prevented on both sides, but only the client, where api is an
            // ICoreClientAPI, opens the dialog.
            handling = EnumHandHandling.PreventDefault;
            var capi = api as ICoreClientAPI;
            if (capi != null) GuiSubjectsBook.Open(capi);
        }

        /// <summary>Right-click opens the book.</summary>
        public override WorldInteraction[] GetHeldInteractionHelp(ItemSlot inSlot)
        {
            return new[]
            {
                new WorldInteraction
                {
                    ActionLangCode = "pelsabex:heldhelp-book",
                    MouseButton = EnumMouseButton.Right,
                }
            };
        }
    }
}
