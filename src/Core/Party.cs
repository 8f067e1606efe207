/*
 * Plain data types for a party, its members and settings, and the join modes; PartyManager creates
 * and changes them.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace WeldeTor.Core;

public sealed class PartySettings
{
    public bool FriendlyFireProtected;
    public bool ShowPositions = true;
}

public sealed class PartyMember
{
    public long PlayerId;
    public string Name = "";
    public DateTime JoinedUtc;
    public bool Assistant;
}

public sealed class Party
{
    public string PartyId = "";
    public string Name = "";
    public long LeaderSteamId;
    public DateTime CreatedUtc;
    /// <summary>
    /// Keyed by player id; the leader is also stored here, and LeaderSteamId is compared against
    /// these same ids.
    /// </summary>
    public readonly Dictionary<long, PartyMember> Members = new();
    public PartySettings Settings = new();
    public Vector3? Waypoint;
    public PartyVisibility Visibility;
    public PartyPurpose Purpose;
}

/// <summary>
/// Public allows direct joining, RequestToJoin needs leader approval, and InviteOnly allows
/// neither, so only invites add members.
/// </summary>
public enum PartyVisibility
{
    Public,
    RequestToJoin,
    InviteOnly
}

public enum PartyPurpose
{
}
