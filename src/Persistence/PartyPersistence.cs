/*
 * Saves parties and their members to a JSON file through DataContract types, and loads them back
 * into dictionaries the caller supplies. Save rewrites the whole file from the given parties each
 * time. Load adds or overwrites entries without clearing the dictionaries first. Errors in either
 * direction are logged and swallowed, so a failed load leaves the dictionaries untouched or partly
 * filled.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using WeldeTor.Core;

namespace WeldeTor.Persistence {
    internal static class PartyPersistence {
        private static string PathName => CalsafenPaths.MembershipFilePath;
        /// <summary>
        /// Store, Record and Member are flat serializable copies; Visibility and Purpose are stored
        /// as ints.
        /// </summary>
        [DataContract] private sealed class Store { [DataMember] public List<Record> Parties = new List<Record>(); }
        [DataContract] private sealed class Record { [DataMember] public string Id = "", Name = ""; [DataMember] public long Leader; [DataMember] public DateTime Created; [DataMember] public int Visibility, Purpose; [DataMember] public List<Member> Members = new List<Member>(); }
        [DataContract] private sealed class Member { [DataMember] public long Id; [DataMember] public string Name = ""; [DataMember] public DateTime Joined; [DataMember] public bool Assistant; }

        internal static void Save(IEnumerable<Party> parties) {
            try {
                // The folder is created first because File.Create fails when the directory does
                // not exist.
                Directory.CreateDirectory(Path.GetDirectoryName(PathName));
                var store = new Store { Parties = parties.Select(p => new Record { Id = p.PartyId, Name = p.Name, Leader = p.LeaderSteamId, Created = p.CreatedUtc, Visibility = (int)p.Visibility, Purpose = (int)p.Purpose,
                    Members = p.Members.Values.Select(m => new Member { Id = m.PlayerId, Name = m.Name, Joined = m.JoinedUtc, Assistant = m.Assistant }).ToList() }).ToList() };
                // File.Create truncates any existing file, so the saved set fully replaces the old
                // contents.
                using var file = File.Create(PathName);
                new DataContractJsonSerializer(typeof(Store)).WriteObject(file, store);
            } catch (Exception ex) { Plugin.Info("Persistence save failed: " + ex.Message); }
        }

        internal static void Load(Dictionary<string, Party> parties, Dictionary<long, string> membership) {
            // A missing file is not an error; the dictionaries are left as they are.
            if (!File.Exists(PathName)) return;
            try {
                using var file = File.OpenRead(PathName);
                var store = (Store)new DataContractJsonSerializer(typeof(Store)).ReadObject(file);
                foreach (var record in store.Parties) {
                    var party = new Party { PartyId = record.Id, Name = record.Name, LeaderSteamId = record.Leader, CreatedUtc = record.Created, Visibility = (PartyVisibility)record.Visibility, Purpose = (PartyPurpose)record.Purpose };
                    // membership maps each member id to a party id. A player listed in two records
                    // ends up pointing to whichever party loads last.
                    foreach (var member in record.Members) { party.Members[member.Id] = new PartyMember { PlayerId = member.Id, Name = member.Name, JoinedUtc = member.Joined, Assistant = member.Assistant }; membership[member.Id] = party.PartyId; }
                    parties[party.PartyId] = party;
                }
            } catch (Exception ex) { Plugin.Info("Persistence load failed: " + ex.Message); }
        }
    }
}
