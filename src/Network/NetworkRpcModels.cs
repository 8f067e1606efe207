/*
 * Defines the rows for the party browser, online-player list and join-request list, and turns each
 * list into a base64 ZPackage string so it fits in one string RPC argument. Each encoder writes an
 * int count, then the fields of each entry in a fixed order. The matching decoder reads the same
 * fields in the same order, so a field added on one side must go in at the same position on the
 * other. A null or empty payload decodes to an empty list.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using WeldeTor.Core;
using UnityEngine;

namespace WeldeTor.Network {
    /// <summary>
    /// Browser row: Members is a head count, not a list, and LeaderName is already a display name
    /// resolved by the encoder.
    /// </summary>
    internal sealed class BrowserPartyEntry {
        internal string PartyId = "";
        internal string Name = "";
        internal string LeaderName = "";
        internal int Members;
        internal PartyVisibility Visibility;
    }

    internal sealed class OnlinePlayerEntry {
        internal long PlayerId;
        internal string Name = "";
        internal string ClanTag = "";
        internal float Distance;
    }

    internal sealed class JoinRequestEntry {
        internal long PlayerId;
        internal string PlayerName = "";
    }

    internal static class PartyDirectory {
        internal static string EncodeBrowser(IEnumerable<Party> parties) {
            // Copying to a list first means the source is enumerated once, so the count written up
            // front matches the number of rows that follow.
            List<Party> list = new List<Party>(parties);
            ZPackage package = new ZPackage();
            package.Write(list.Count);
            foreach (Party party in list) {
                package.Write(party.PartyId);
                package.Write(party.Name);
                package.Write(PartyManager.PlayerName(party.LeaderSteamId));
                package.Write(party.Members.Count);
                package.Write((int)party.Visibility);
            }

            return Convert.ToBase64String(package.GetArray());
        }

        internal static List<BrowserPartyEntry> DecodeBrowser(string payload) {
            List<BrowserPartyEntry> entries = new List<BrowserPartyEntry>();
            if (string.IsNullOrEmpty(payload)) {
                return entries;
            }

            ZPackage package = new ZPackage(Convert.FromBase64String(payload));
            // The count is read first, and each loop step consumes exactly one entry's fields. A
            // field order that differs from the encoder shifts every later entry.
            int count = package.ReadInt();
            for (int index = 0; index < count; index++) {
                entries.Add(new BrowserPartyEntry {
                    PartyId = package.ReadString(),
                    Name = package.ReadString(),
                    LeaderName = package.ReadString(),
                    Members = package.ReadInt(),
                    Visibility = (PartyVisibility)package.ReadInt()
                });
            }

            return entries;
        }

        /// <summary>
        /// For example, two players encode as the count 2, then id, name, clan tag and distance for
        /// the first, then the same four fields for the second.
        /// </summary>
        internal static string EncodeOnlinePlayers(IEnumerable<OnlinePlayerEntry> entries) {
            List<OnlinePlayerEntry> list = new List<OnlinePlayerEntry>(entries);
            ZPackage package = new ZPackage();
            package.Write(list.Count);
            foreach (OnlinePlayerEntry entry in list) {
                package.Write(entry.PlayerId);
                package.Write(entry.Name);
                package.Write(entry.ClanTag);
                package.Write(entry.Distance);
            }

            return Convert.ToBase64String(package.GetArray());
        }

        internal static List<OnlinePlayerEntry> DecodeOnlinePlayers(string payload) {
            List<OnlinePlayerEntry> entries = new List<OnlinePlayerEntry>();
            if (string.IsNullOrEmpty(payload)) {
                return entries;
            }

            ZPackage package = new ZPackage(Convert.FromBase64String(payload));
            int count = package.ReadInt();
            for (int index = 0; index < count; index++) {
                entries.Add(new OnlinePlayerEntry {
                    PlayerId = package.ReadLong(),
                    Name = package.ReadString(),
                    ClanTag = package.ReadString(),
                    Distance = package.ReadSingle()
                });
            }

            return entries;
        }

        /// <summary>
        /// Only id and name are sent for each requester, after the count.
        /// </summary>
        internal static string EncodeJoinRequests(IEnumerable<JoinRequestEntry> entries) {
            List<JoinRequestEntry> list = new List<JoinRequestEntry>(entries);
            ZPackage package = new ZPackage();
            package.Write(list.Count);
            foreach (JoinRequestEntry entry in list) {
                package.Write(entry.PlayerId);
                package.Write(entry.PlayerName);
            }

            return Convert.ToBase64String(package.GetArray());
        }

        internal static List<JoinRequestEntry> DecodeJoinRequests(string payload) {
            List<JoinRequestEntry> entries = new List<JoinRequestEntry>();
            if (string.IsNullOrEmpty(payload)) {
                return entries;
            }

            ZPackage package = new ZPackage(Convert.FromBase64String(payload));
            int count = package.ReadInt();
            for (int index = 0; index < count; index++) {
                entries.Add(new JoinRequestEntry { PlayerId = package.ReadLong(), PlayerName = package.ReadString() });
            }

            return entries;
        }
    }
}
