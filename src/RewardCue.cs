/*
 * Lists the reward cue kinds, None meaning no cue.
 */
namespace StraftatDeathmatch {
    internal enum RewardCue { None, Bounty, Nemesis, Revenge }
}
