/*
 * Carries one party's state to clients. From builds it on the server from a Party and the live
 * Player objects, Encode packs it into a base64 ZPackage, and Decode rebuilds it on the receiving
 * side. A member not found among loaded players is marked offline, with zeroed stats and a zero
 * position.
 */
using WeldeTor.Core; using WeldeTor.Integrations; using System; using System.Collections.Generic; using UnityEngine;
namespace WeldeTor.Network {
    internal sealed class PartySnapshot {
        internal string Id = ""; internal string Name = ""; internal long Leader; internal PartyVisibility Visibility; internal bool MembersCanInvite; internal readonly List<MemberState> Members = new List<MemberState>();
        /// <summary>
        /// MembersCanInvite is copied from the current plugin setting, not from the party itself.
        /// </summary>
        internal static PartySnapshot From(Party p) { var s = new PartySnapshot { Id=p.PartyId, Name=p.Name, Leader=p.LeaderSteamId, Visibility=p.Visibility, MembersCanInvite=Plugin.Settings.MembersCanInvite.Value };
            var local = Player.m_localPlayer;
            // Distance here is measured from the encoding machine's local player, or is 0 when
            // there is none.
            foreach (var m in p.Members.Values) { var player = Player.GetAllPlayers().Find(x=>x.GetPlayerID()==m.PlayerId); Vector3 pos = player?.transform.position ?? Vector3.zero; s.Members.Add(new MemberState { Id=m.PlayerId,Name=m.Name,Assistant=m.Assistant,Online=player!=null,Hp=player?.GetHealth()??0,MaxHp=player?.GetMaxHealth()??0,Stamina=player?.GetStamina()??0,MaxStamina=player?.GetMaxStamina()??0,Distance=local==null?0:Vector3.Distance(local.transform.position,pos),Position=pos,ClanTag=FcwBridge.GetClanTag(m.PlayerId)}); }
            return s; }
        /// <summary>
        /// Field order must match Decode exactly: the header fields, the member count, then each
        /// member's eleven fields.
        /// </summary>
        internal string Encode() { var z=new ZPackage(); z.Write(Id); z.Write(Name); z.Write(Leader); z.Write((int)Visibility); z.Write(MembersCanInvite); z.Write(Members.Count); foreach(var m in Members){z.Write(m.Id);z.Write(m.Name);z.Write(m.ClanTag);z.Write(m.Hp);z.Write(m.MaxHp);z.Write(m.Stamina);z.Write(m.MaxStamina);z.Write(m.Distance);z.Write(m.Position);z.Write(m.Online);z.Write(m.Assistant);} return Convert.ToBase64String(z.GetArray()); }
        internal static PartySnapshot Decode(string encoded) { var z=new ZPackage(Convert.FromBase64String(encoded)); var s=new PartySnapshot{Id=z.ReadString(),Name=z.ReadString(),Leader=z.ReadLong(),Visibility=(PartyVisibility)z.ReadInt(),MembersCanInvite=z.ReadBool()}; for(int n=z.ReadInt();n>0;n--)s.Members.Add(new MemberState{Id=z.ReadLong(),Name=z.ReadString(),ClanTag=z.ReadString(),Hp=z.ReadSingle(),MaxHp=z.ReadSingle(),Stamina=z.ReadSingle(),MaxStamina=z.ReadSingle(),Distance=z.ReadSingle(),Position=z.ReadVector3(),Online=z.ReadBool(),Assistant=z.ReadBool()});
            // Distances are recomputed from the receiving player's own position, replacing the
            // values measured on the sender. With no local player the sent values stay.
            var local=Player.m_localPlayer; if(local!=null) foreach(var m in s.Members) m.Distance=Vector3.Distance(local.transform.position,m.Position);
            return s; }
        internal sealed class MemberState { internal long Id; internal string Name=""; internal float Hp,MaxHp,Stamina,MaxStamina,Distance; internal Vector3 Position; internal bool Online,Assistant; internal string ClanTag=""; }
    }
}
