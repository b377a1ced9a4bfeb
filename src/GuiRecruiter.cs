/*
 * Client dialog listing the roles a recruiter entity offers, each with its price and a button that
 * sends a buy request to the server. Roles and prices come from the entity's synced "lhprices"
 * attribute tree and are shown in Roles.All order.
 */
using LHCore.Ui;
using Vintagestory.API.Client;
using Vintagestory.API.Config;

namespace PelsaBex;

// Контора принимает: перечень ролей с ценой.
public class GuiRecruiter : LhDialog {
    public override string DialogCode => "pelsabex-recruiter";
    protected override string Title => Lang.Get("pelsabex:recruiter-name");
    public override bool PrefersUngrabbedMouse => true;

    const float Wd = 460f;

    readonly EntityRecruiter r;
    static GuiRecruiter? open;
    GuiRecruiter(ICoreClientAPI capi, EntityRecruiter r) : base(capi) { this.r = r; }

    public static void Open(ICoreClientAPI capi, EntityRecruiter r) {
        // Closing the previous instance first keeps at most one recruiter dialog open.
        open?.TryClose();
        open = new(capi, r);
        open.TryOpen();
    }

    static string L(string key, params object[] a) => Lang.Get("pelsabex:" + key, a);

    protected override Gui.Widgets.Framework.Widget Body() {
        var rows = new List<Gui.Widgets.Framework.Widget>();

        rows.Add(new Gui.Widgets.Layout.SizedBox(Wd, null, W.Txt(L("rec-intro"), T.Caption())));

        var tree = r.WatchedAttributes.GetTreeAttribute("lhprices");
        var roles = new List<Gui.Widgets.Framework.Widget>();
        foreach (var role in Roles.All) {
            // Only roles with an entry in the tree are listed; with no tree, the well stays empty.
            if (tree == null || !tree.HasAttribute(role)) continue;
            long price = tree?.GetLong(role) ?? 0;
            // The rule goes before each row except the first, so no line sits above the first row.
            if (roles.Count > 0) roles.Add(W.Rule(Wd - 12));
            // A price of zero or below shows the free label in the muted colour; a click sends the
            // entity id and the role, and sends nothing if the client channel is null.
            roles.Add(Ux.Line(Wd - 12,
                W.Col(1f, W.Txt(Roles.Name(role), T.OneLine(T.Strong(15f, Pal.Brass))),
                             W.Txt(L("rec-desc-" + role), T.Caption())),
                W.Txt(price > 0 ? Coins.Format(price) : L("rec-free"),
                      T.Num(14f, price > 0 ? Pal.Money : Pal.Muted)),
                Ux.Btn(L("rec-buy-free"), () => SubjectsSystem.ClientChannel?.SendPacket(
                    new BuyMsg() { Recruiter = r.EntityId, Role = role }),
                    92f, true, true)));
        }
        rows.Add(W.Well(W.Pad(Gui.Rendering.EdgeInsets.Only(0, 0, 0, 3),
            W.Col(4f, roles.ToArray())), 6f, Wd));

        return new Gui.Widgets.Layout.SizedBox(Wd, null, W.Col(8f, rows.ToArray()));
    }
}
