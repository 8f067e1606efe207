/*
 * Keeps one minimap player pin for each online party member other than the local player, refreshed
 * every 1.5 seconds from the HUD's current snapshot. Each refresh removes and re-adds a member's
 * pin at the latest position, then drops pins for members no longer listed. Turning pins off, or
 * losing the minimap, local player or snapshot, removes all of them.
 */
using System.Collections.Generic;
using WeldeTor.UI;
using UnityEngine;

namespace WeldeTor.Map
{
    /// <summary>Minimap pins for other online members of the current snapshot party.</summary>
    internal sealed class PartyMapService : MonoBehaviour
    {
        /// <summary>
        /// Pin handles keyed by player id, kept so each pin can later be removed from the minimap.
        /// </summary>
        private readonly Dictionary<long, Minimap.PinData> pins = new Dictionary<long, Minimap.PinData>();
        private float next;
        private void Start() { Plugin.Info("[Map] Party pin layer ready."); }
        private void Update()
        {
            if (Time.time < next) return;
            next = Time.time + 1.5f;
            if (!Plugin.Settings.ShowPins.Value || Minimap.instance == null || Player.m_localPlayer == null) { Clear(); return; }
            var snapshot = PartyHud.CurrentSnapshot; if (snapshot == null) { Clear(); return; }
            var seen = new HashSet<long>();
            foreach (var member in snapshot.Members)
            {
                if (!member.Online || member.Id == Player.m_localPlayer.GetPlayerID()) continue;
                seen.Add(member.Id);
                if (pins.TryGetValue(member.Id, out var old)) Minimap.instance.RemovePin(old);
                pins[member.Id] = Minimap.instance.AddPin(member.Position, Minimap.PinType.Player, "Party: " + member.Name, false, false, 0L, default);
            }
            // The keys are copied into a new list because entries are removed from the dictionary
            // inside the loop.
            foreach (long id in new List<long>(pins.Keys)) if (!seen.Contains(id)) { Minimap.instance.RemovePin(pins[id]); pins.Remove(id); }
        }
        private void Clear() { if (Minimap.instance != null) foreach (var pin in pins.Values) Minimap.instance.RemovePin(pin); pins.Clear(); }
        private void OnDestroy() { Clear(); }
    }
}
