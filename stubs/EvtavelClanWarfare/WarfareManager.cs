// Stand-in for the FCW clan mod (EvtavelClanWarfare): the players' clans and the clans' tags, set by a run.
using System.Collections.Generic;

namespace EvtavelClanWarfare.Core;

public sealed class WarfareManager
{
    public static WarfareManager Instance { get; } = new();
    public WarfareData Data { get; } = new();
}

public sealed class WarfareData
{
    private readonly Dictionary<long, ClanPlayer> players = new();
    private readonly Dictionary<int, Clan> clans = new();

    public ClanPlayer? GetPlayer(long playerId) => players.TryGetValue(playerId, out ClanPlayer? player) ? player : null;
    public Clan? GetClan(int clanId) => clans.TryGetValue(clanId, out Clan? clan) ? clan : null;
    public void SetClan(int clanId, string tag) => clans[clanId] = new Clan { Tag = tag };
    public void SetPlayerClan(long playerId, int clanId) => players[playerId] = new ClanPlayer { ClanId = clanId };
}

public sealed class ClanPlayer
{
    public int ClanId;
}

public sealed class Clan
{
    public string Tag = "";
}
