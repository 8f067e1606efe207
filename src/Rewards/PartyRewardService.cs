/*
 * Announces reward sharing inside a party. Share raises OnRewardEligible with half the amount for
 * each other member within range of the event position, and returns how many were notified.
 * Nothing is granted here; subscribers act on the event.
 */
using System;
using System.Linq;
using WeldeTor.Core;
using UnityEngine;

namespace WeldeTor.Rewards {
    public enum PartyRewardType {
        Experience
    }

    public static class PartyRewardService {
        public static event Action<long, PartyRewardType, float> OnRewardEligible;
        internal static int Share(long source, PartyRewardType type, float amount, Vector3 position) {
            // A non-positive amount, a missing manager or a source with no party gives 0 and
            // raises no events.
            if (amount <= 0f || PartyManager.Instance == null || !PartyManager.Instance.TryGetParty(source, out var party)) return 0;
            float radius = type == PartyRewardType.Experience ? 100f : 40f;
            int eligible = 0;
            foreach (long member in party.Members.Keys.Where(x => x != source)) {
                var player = Player.GetAllPlayers().FirstOrDefault(x => x.GetPlayerID() == member);
                if (player == null || (radius > 0f && Vector3.Distance(position, player.transform.position) > radius)) continue;
                // For example, 80 experience gives each eligible member 40.
                OnRewardEligible?.Invoke(member, type, amount * 0.5f);
                eligible++;
            }
            return eligible;
        }
    }
}
