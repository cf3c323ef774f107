/*
 * Picks the local player's feedback cue from an announcement: nemesis when they are the target,
 * bounty or revenge only when they are the actor, otherwise none.
 */
namespace StraftatDeathmatch {
    internal static class RewardFeedbackRules {
        public static RewardCue ForEvent(string kind, int actor, int target, int localPlayer) {
            if (localPlayer < 0) return RewardCue.None;
            if (kind == "nemesis" && target == localPlayer) return RewardCue.Nemesis;
            if (actor != localPlayer) return RewardCue.None;
            if (kind == "bounty_claimed") return RewardCue.Bounty;
            if (kind == "revenge" || kind == "revenge_shutdown") return RewardCue.Revenge;
            return RewardCue.None;
        }
    }
}
