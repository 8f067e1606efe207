/*
 * Handles the local "party" console command: the first word after the command picks an action, and
 * the remaining words become a party or player name. Actions that change party state are sent as
 * PartyRpc client calls and are not applied here. A missing player or an unknown action only
 * writes a message to the console, while "list" reads PartyManager.Instance directly.
 */
using System.Linq;
using WeldeTor.Core;
using WeldeTor.Network;
using WeldeTor.UI;

namespace WeldeTor.Commands;

internal static class PartyCommands
{
    internal static void Register()
    {
        // Constructing the command object is all that registration takes here; the lambda forwards
        // each console invocation to Run.
        new Terminal.ConsoleCommand("party", "Party commands: create/invite/accept/leave/kick/disband/list", args => Run(args));
    }

    private static void Run(Terminal.ConsoleEventArgs a)
    {
        if (Player.m_localPlayer == null) { a.Context.AddString("No local player."); return; }
        // Skip(1) drops the command word itself, so part[0] is the action, for example "invite" in
        // "party invite Some Name".
        string[] part = a.Args.Skip(1).ToArray();
        if (part.Length == 0) { a.Context.AddString("party create <name> | invite <player> | accept | leave | kick <player> | disband | list"); return; }
        switch (part[0].ToLowerInvariant())
        {
            // Every word after "create" forms the name, and the visibility sent is always Public.
            case "create": PartyRpc.Client(PartyRpc.Create, string.Join(" ", part.Skip(1)), (int)PartyVisibility.Public); break;
            case "invite":
            case "kick":
                // Multi-word names are rejoined with single spaces and compared
                // case-insensitively, and the first matching player wins.
                Player? target = Player.GetAllPlayers().FirstOrDefault(x => x.GetPlayerName().Equals(string.Join(" ", part.Skip(1)), System.StringComparison.OrdinalIgnoreCase));
                if (target == null) { a.Context.AddString("Player not found."); break; }
                // Invite and kick share the lookup and differ only in the RPC chosen here.
                PartyRpc.Client(part[0].ToLowerInvariant() == "kick" ? PartyRpc.Kick : PartyRpc.Invite, target.GetPlayerID());
                break;
            case "accept": if (string.IsNullOrEmpty(PartyHud.PendingInviteId)) a.Context.AddString("No active party invite."); else PartyRpc.Client(PartyRpc.InviteResponse, PartyHud.PendingInviteId, true); break;
            case "leave": PartyRpc.Client(PartyRpc.Leave); break;
            case "disband": PartyRpc.Client(PartyRpc.Disband); break;
            case "list": a.Context.AddString(string.Join(", ", PartyManager.Instance!.Parties.Select(x => x.Name + " (" + x.Members.Count + ")"))); break;
            default: a.Context.AddString("Unknown party command."); break;
        }
    }
}
