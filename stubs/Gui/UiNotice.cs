/*
 * Stand-in for the UI library's LHCore.Ui notices: short messages on a player's screen. Here a
 * notice is kept in LHNotice.Shown, where a host program reads it; a newer notice with the same
 * code for the same player replaces the older one.
 */
using Vintagestory.API.Client;
using Vintagestory.API.Config;
using Vintagestory.API.Server;

namespace LHCore.Ui;

/// <summary>One notice: for whom (null for the local client's own), its code and its text.</summary>
public record Notice(string PlayerUid, string Code, string Text);

public static class LHNotice
{
    /// <summary>The notices on screen, oldest first.</summary>
    public static readonly List<Notice> Shown = new();

    /// <summary>Shows an already translated text on this client.</summary>
    public static void Show(ICoreClientAPI capi, string code, string text) => Put(new Notice(null, code, text));

    /// <summary>Sends a notice to a player from the server; the text is the lang key translated with the args.</summary>
    public static void Send(IServerPlayer player, string code, string langKey, params object[] args)
        => Put(new Notice(player.PlayerUID, code, Lang.Get(langKey, args)));

    static void Put(Notice n)
    {
        lock (Shown)
        {
            Shown.RemoveAll(o => o.Code == n.Code && o.PlayerUid == n.PlayerUid);
            Shown.Add(n);
        }
    }
}
