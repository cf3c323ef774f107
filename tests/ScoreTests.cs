/*
 * Tests deathmatch scoring and match flow: kills, pushed falls and mines counting toward the
 * target, the time limit and its overtime, the scoreboard text, and localized announcements. It
 * also feeds numbers straight into CombatRules, KillAttribution and DeathLedger. The internal
 * static helpers at the top are shared with RewardTests through a using static. Match starts a
 * world and a round, Kill lands a lethal hit and waits out the respawn, and Id, Score, Chat and
 * Hud read state back. Scene facts change DeathmatchPlugin settings after Match and then advance
 * time before asserting.
 */
using System.Globalization;
using System.Linq;
using TMPro;
using UnityEngine;
using Xunit;

namespace StraftatDeathmatch.Tests
{
    public class ScoreTests
    {
        // A match just past its round-start countdown; the first name is this peer's player.
        internal static DeathmatchPlugin Match(params string[] names)
        {
            // TestWorld.Start returns the plugin whose children the facts later search for HUD and
            // feedback objects.
            DeathmatchPlugin plugin = TestWorld.Start();
            TestWorld.Players(names);
            Lobby.StartRound();
            TestWorld.Wait(3.5f);
            return plugin;
        }

        // A kills B outright, then B's respawn is waited out.
        internal static void Kill(string killer, string victim)
        {
            // 150 damage is more than the 100 that kills a full-health body in these facts, and
            // 2.3 s covers the respawn.
            Lobby.Hit(killer, victim, 150f);
            TestWorld.Wait(2.3f);
        }

        internal static int Id(string name) => Lobby.Player(name).PlayerId;

        /// <summary>
        /// Goes through CombatRules.Get instead of the indexer; the facts expect 0 for a player
        /// with no points.
        /// </summary>
        internal static int Score(string name) => CombatRules.Get(ScoreKeeper.Scores, Id(name));

        /// <summary>
        /// Joins every match log line with newlines, so a single Contains searches them all.
        /// </summary>
        internal static string Chat => string.Join("\n", MatchLogs.Instance.lines);

        internal static string Hud(DeathmatchPlugin plugin)
        {
            // The 0.3 s wait lets the HUD refresh before its text is read. An inactive panel gives
            // null, as when the scoreboard is turned off.
            TestWorld.Wait(0.3f);
            GameObject panel = plugin.transform.Find("DeathmatchHud/DeathmatchPanel").gameObject;
            return panel.activeSelf ? panel.GetComponentInChildren<TextMeshProUGUI>(true).text : null;
        }

        [Fact]
        public void KillsPushedFallsAndMinesScoreAndTheTargetEndsTheRound()
        {
            Match("A", "B", "C");
            // The target is lowered to 3 after the match starts, so the mine kill below ends the
            // round.
            DeathmatchPlugin.KillsToWin.Value = 3;

            Lobby.Hit("A", "B", 100f);
            TestWorld.Wait(0.3f);
            Assert.Equal(1, Score("A"));
            Assert.Equal(1, ScoreKeeper.Kills[Id("A")]);
            Assert.Equal(1, ScoreKeeper.Deaths[Id("B")]);

            // A push, then a fall within Last Hit Credit Seconds: A's kill.
            Lobby.Push("A", "C");
            // C falls 2 s after the push, inside the credit window.
            TestWorld.Wait(2f);
            Lobby.Fall("C");
            TestWorld.Wait(2.3f);
            Assert.Equal(2, Score("A"));

            // A fall nobody caused: a death, no point.
            Lobby.Fall("B");
            // Total points stay at 2: the death counts, but no one scores.
            TestWorld.Wait(2.3f);
            Assert.Equal(2, ScoreKeeper.Deaths[Id("B")]);
            Assert.Equal(2, ScoreKeeper.Scores.Values.Sum());

            // A's mine kills C.
            Lobby.MoveTo("A", new Vector3(5f, 0f, 5f));
            // A places the mine at (5,0,5) and walks 9 units away. After 1.2 s C steps 0.5 from it
            // and is killed, giving A the third point and ending the match.
            Lobby.PlaceMine("A");
            Lobby.MoveTo("A", new Vector3(5f, 0f, 14f));
            TestWorld.Wait(1.2f);
            Lobby.MoveTo("C", new Vector3(5f, 0f, 5.5f));
            TestWorld.Wait(0.3f);
            Assert.Equal(3, Score("A"));
            Assert.True(ScoreKeeper.MatchOver);

            // Announced 1.5 s later; deaths meanwhile are ignored.
            TestWorld.Wait(1f);
            // 1 s after the kill there is no announcement yet. B's hit on A falls in the gap and
            // is ignored, so neither B's points nor A's deaths change, and by 1.6 s the win line
            // is in chat.
            Assert.DoesNotContain("wins the round", Chat);
            Lobby.Hit("B", "A", 100f);
            TestWorld.Wait(0.6f);
            Assert.Contains("A wins the round with 3 points!", Chat);
            Assert.Equal(0, Score("B"));
            Assert.Equal(0, CombatRules.Get(ScoreKeeper.Deaths, Id("A")));
            // The win reaches the game's own round records: A's round score, the count of ended
            // rounds, and A's id as the winning team.
            Assert.Equal(1, ScoreManager.Instance.roundScores[Id("A")]);
            Assert.Equal(1, RoundManager.Instance.roundsEnded);
            Assert.Equal(Id("A"), RoundManager.Instance.lastWinningTeam);

            // 4 s later the active scene is Map_Bunker and the deathmatch state is reset.
            TestWorld.Wait(4f);
            Assert.Equal("Map_Bunker", UnityEngine.SceneManagement.SceneManager.GetActiveScene().name);
            Assert.Empty(ScoreKeeper.Scores);
            Assert.False(ScoreKeeper.MatchOver);
        }

        [Fact]
        public void TimeLimitCountsDownAndTheSoleLeaderWinsAtZero()
        {
            DeathmatchPlugin plugin = Match("A", "B");
            // The limit is set to 1 minute after the match starts. The HUD reads 1:00, and 0:48 at
            // the read 11.3 s later.
            DeathmatchPlugin.TimeLimitMinutes.Value = 1;
            Assert.Contains("-  1:00", Hud(plugin));
            TestWorld.Wait(11f);
            Assert.Contains("-  0:48", Hud(plugin));

            // A's kill gives it a sole 1-0 lead. Host.Run steps 0.1 s at a time, and the match
            // ends only in the last second of the run.
            Kill("A", "B");
            Host.Run(45f, 0.1f);
            Assert.False(ScoreKeeper.MatchOver);
            Host.Run(1f, 0.1f);
            Assert.True(ScoreKeeper.MatchOver);
            Assert.Contains("(time is up)", TestWorld.Log);
            // At time-up the HUD shows 0:00 and "Round over"; 1.5 s later the winner is announced
            // with 1 point.
            string hud = Hud(plugin);
            Assert.Contains("-  0:00", hud);
            Assert.Contains("Round over", hud);
            TestWorld.Wait(1.5f);
            Assert.Contains("A wins the round with 1 points!", Chat);
        }

        [Fact]
        public void TiedLeadAtTimeUpGoesToOvertimeUntilOneLeadsAlone()
        {
            Match("A", "B", "C");
            DeathmatchPlugin.TimeLimitMinutes.Value = 1;
            // A and B trade kills for 1-1, so at the limit the lead is tied. The match goes on,
            // and the overtime line appears exactly once.
            Kill("A", "B");
            Kill("B", "A");
            Host.Run(60f, 0.1f);

            Assert.False(ScoreKeeper.MatchOver);
            Assert.Single(MatchLogs.Instance.lines, line => line.Contains("Time is up and the lead is tied. Overtime: take the sole lead to win!"));
            // C's kill makes a three-way tie at 1, so there is still no sole leader.
            Kill("C", "B");
            Assert.False(ScoreKeeper.MatchOver);

            // B's kill of C puts B alone at 2 and ends the match at once as sudden death; Kill's
            // 2.3 s wait covers the 1.5 s before the win line.
            Kill("B", "C");
            Assert.True(ScoreKeeper.MatchOver);
            Assert.Contains("(sudden death)", TestWorld.Log);
            Assert.Contains("B wins the round with 2 points!", Chat);
        }

        [Fact]
        public void ScoreboardSortsRowsAndTagsOwnLeaderAceAndCatchUp()
        {
            // C is this peer's player. The header shows the default 20-point target, no clock text
            // appears, and with everyone at 0 C's row is not bold.
            DeathmatchPlugin plugin = Match("C", "A", "B");
            string hud = Hud(plugin);
            Assert.StartsWith("<b><color=#FF4040>DEATHMATCH</color></b>  <color=#AAAAAA>Target: 20 pts</color>\n", hud);
            Assert.DoesNotContain("-  ", hud);
            Assert.DoesNotContain("<b>C", hud);

            foreach (string victim in new[] { "B", "C", "B", "C", "B" })
            {
                Kill("A", victim);
            }
            // Rows start after the first two HUD lines and give name and points, then kills and
            // deaths. A, at 5, 5 and 0, is the bold leader tagged ACE. C and B, both 5 behind,
            // carry the catch-up tag, and C's own row has its own colour.
            string[] rows = Hud(plugin).Split('\n').Skip(2).ToArray();
            Assert.Equal(3, rows.Length);
            Assert.Equal("<color=#DDDDDD><b>A  5 <color=#888888>/ 5 / 0</color></b></color> <color=#FFAD40>[ACE]</color>", rows[0]);
            // Equal points: fewer deaths first.
            Assert.Equal("<color=#FFD24A>C  0 <color=#888888>/ 0 / 2</color></color> <color=#72E6AE>[+25 HP / +20% speed]</color>", rows[1]);
            Assert.StartsWith("<color=#DDDDDD>B  0 <color=#888888>/ 0 / 3</color></color> <color=#72E6AE>", rows[2]);

            // With the scoreboard off the panel is inactive, so Hud returns null.
            DeathmatchPlugin.ShowScoreboard.Value = false;
            Assert.Null(Hud(plugin));
        }

        [Fact]
        public void AnnouncementsAreTaggedLocalizedAndNamesAreMadeSafe()
        {
            // The second name holds rich-text tags and a newline, to show how names are cleaned.
            DeathmatchPlugin plugin = Match("A", "B<b>\nX</b>");
            DeathmatchPlugin.KillFeedInChat.Value = true;
            Kill("A", "B<b>\nX</b>");
            // With the kill feed in chat, A's kill posts a tagged score line.
            Assert.Contains("[DM]</color></b> A: 1 points</size>", Chat);

            string[] kinds = { "nemesis", "revenge", "ace", "ace_score", "ace_lost", "shutdown", "revenge_shutdown",
                "bounty_claimed", "score", "win", "sudden_death" };
            var lines = new System.Collections.Generic.Dictionary<string, string[]>();
            // The UI culture is forced to es-ES on each pass so Auto can be compared against it;
            // finally restores the saved culture even if an assertion throws.
            CultureInfo culture = CultureInfo.CurrentUICulture;
            try
            {
                foreach (string language in new[] { "en", "zh-CN", "es", "Auto" })
                {
                    DeathmatchPlugin.Language.Value = language;
                    CultureInfo.CurrentUICulture = new CultureInfo("es-ES");
                    MatchLogs.Instance.lines.Clear();
                    foreach (string kind in kinds)
                    {
                        // All 11 kinds are broadcast with B's id first, A's second and 4 points,
                        // and each language's lines are kept.
                        plugin.BroadcastAnnouncement(kind, Id("B<b>\nX</b>"), Id("A"), 4);
                    }
                    lines[language] = MatchLogs.Instance.lines.ToArray();
                }
            }
            finally
            {
                CultureInfo.CurrentUICulture = culture;
            }

            // Each language gives one line per kind, all with the [DM] prefix. For every kind the
            // en, zh-CN and es lines differ, and Auto matches es because the UI culture is es-ES.
            Assert.All(lines.Values, set => Assert.Equal(kinds.Length, set.Length));
            Assert.All(lines.Values.SelectMany(set => set), line => Assert.StartsWith("<size=120%><b><color=#FF4040>[DM]</color></b> ", line));
            for (int i = 0; i < kinds.Length; i++)
            {
                Assert.Equal(3, new[] { lines["en"][i], lines["zh-CN"][i], lines["es"][i] }.Distinct().Count());
            }
            Assert.Equal(lines["es"], lines["Auto"]);
            // The name's angle brackets come back as fullwidth ＜ ＞ and its newline as a space, so
            // it can't open tags or break the line. Index 9 is the win line and index 1 the
            // revenge line.
            Assert.Contains("Bad blood: B＜b＞ X＜/b＞ is now A's nemesis!", lines["en"][0]);
            Assert.Contains("B＜b＞ X＜/b＞ 以 4 分赢得本局！", lines["zh-CN"][9]);
            Assert.Contains("¡Venganza! B＜b＞ X＜/b＞ derrotó a A. ¡+1 punto extra!", lines["es"][1]);
        }

        [Fact]
        public void CombatRulesCountRevengeAcesCatchUpAndForgetLeavers()
        {
            var rules = new CombatRules();
            int[] players = { 1, 2, 3 };
            // Kill passes the victim first to RecordDeath, with the three flags true and wasAce as
            // given.
            CombatRules.Result Kill(int killer, int victim, bool wasAce = false) =>
                rules.RecordDeath(victim, killer, true, true, true, players, wasAce);

            // Three unanswered kills make a nemesis once; a third player's kills don't break the chain.
            Assert.False(Kill(1, 2).NemesisCreated);
            // 3 kills 1 here and 1 kills 3 later, yet 1's third kill of 2 still makes a nemesis,
            // and a fourth makes no second one.
            rules.RecordDeath(1, 3, true, true, true, players, false);
            Assert.False(Kill(1, 2).NemesisCreated);
            Assert.True(Kill(1, 3).Credited);
            Assert.True(Kill(1, 2).NemesisCreated);
            Assert.False(Kill(1, 2).NemesisCreated);
            // IsNemesis takes the victim first: 1 is 2's nemesis, not the reverse. Rivalries lists
            // the pair as victim, then nemesis.
            Assert.True(rules.IsNemesis(2, 1));
            Assert.False(rules.IsNemesis(1, 2));
            Assert.Equal(new[] { new System.Collections.Generic.KeyValuePair<int, int>(2, 1) }, rules.Rivalries());

            // Revenge is +2 in all, and ends the rivalry; against an ace it is +1 with a shutdown.
            int before = CombatRules.Get(rules.Scores, 2);
            // Revenge gives 2 points in all, and a second kill of 1 is no revenge.
            CombatRules.Result revenge = Kill(2, 1);
            Assert.True(revenge.Revenge);
            Assert.Equal(before + 2, CombatRules.Get(rules.Scores, 2));
            Assert.False(rules.IsNemesis(2, 1));
            Assert.False(Kill(2, 1).Revenge);
            // 3 kills 2 three times and becomes 2's nemesis. 2's kill of 3 is then a revenge and,
            // with wasAce, a shutdown, with Bonus 0.
            for (int i = 0; i < 3; i++)
            {
                Kill(3, 2);
            }
            CombatRules.Result both = Kill(2, 3, wasAce: true);
            Assert.True(both.Revenge && both.Shutdown);
            Assert.Equal(0, both.Bonus);

            // Self-kills and unknown killers are deaths without credit, and reset the streak.
            Assert.False(rules.RecordDeath(3, 3, true, true, true, players, false).Credited);
            Assert.False(rules.RecordDeath(2, -1, true, true, true, players, false).Credited);
            Assert.Equal(0, CombatRules.Get(rules.Streaks, 2));
        }

        [Fact]
        public void AcesComeFromAStreakOrAFivePointSoleLeadAndLeaveWhenBothEnd()
        {
            var rules = new CombatRules();
            int[] players = { 1, 2, 3 };
            // The first refresh is enumerated and thrown away to set a baseline; later refreshes
            // report only changes, as the empty second one shows.
            rules.RefreshAces(players, true).ToList();
            for (int i = 0; i < 2; i++)
            {
                // 1 kills 2 twice: a streak of 2, no ace.
                Assert.False(rules.RecordDeath(2, 1, true, true, true, players, false).BecameAce);
            }
            // A kill resolved after the killer died adds no streak.
            Assert.False(rules.RecordDeath(2, 1, true, true, false, players, false).BecameAce);
            // The kill flagged as made after the killer died added no streak, so this kill of 3 is
            // the third streak kill and makes 1 an ace. The next kill, with the fourth argument
            // false, reports no ace for the killer and brings 1 to 5 points.
            Assert.True(rules.RecordDeath(3, 1, true, true, true, players, false).BecameAce);
            Assert.False(rules.RecordDeath(3, 1, true, false, true, players, false).KillerIsAce);
            Assert.Equal(new[] { "1:ace" }, rules.RefreshAces(players, true).Select(c => c.Key + ":" + c.Value));
            Assert.Empty(rules.RefreshAces(players, true));

            // 5 points, 0 and 0: the streak ends at death but the lead keeps the ace; a four-point lead does not.
            rules.RecordDeath(1, -1, true, true, true, players, false);
            // With its streak ended, 1 is still an ace through its 5-point sole lead. It is not an
            // ace when the last argument is false, and 2 is not an ace.
            Assert.True(rules.IsAce(1, players, true));
            Assert.False(rules.IsAce(1, players, false));
            Assert.False(rules.IsAce(2, players, true));
            // 2's kill of 3 makes the score 5 to 1, a 4-point lead, and the refresh reports
            // ace_lost.
            rules.RecordDeath(3, 2, true, true, true, players, false);
            Assert.Equal(new[] { "1:ace_lost" }, rules.RefreshAces(players, true).Select(c => c.Key + ":" + c.Value));

            // Catch-up: 5 behind the leader, not 4; a lone player never.
            Assert.True(rules.IsUnderdog(3, players));
            // 3, at 0, is 5 behind; 2, at 1, is only 4 behind.
            Assert.False(rules.IsUnderdog(2, players));
            Assert.False(rules.IsUnderdog(1, new[] { 1 }));
            Assert.False(rules.IsScoreAce(1, new[] { 1 }));

            // A leaver's score and rivalries go (here 1 was 2's nemesis and 2 had killed 3).
            rules.AwardBounty(1);
            // The bounty puts 1 at 6. 1 killed 2 three times above, the kill flagged as made after
            // the killer died included.
            Assert.True(rules.IsNemesis(2, 1));
            // Removing 2 zeroes its score and drops every rivalry it was part of, on either side.
            rules.RemovePlayer(2);
            Assert.Equal(0, CombatRules.Get(rules.Scores, 2));
            Assert.False(rules.IsNemesis(2, 1));
            Assert.Empty(rules.Rivalries());
        }

        [Fact]
        public void KillAttributionTakesTheLethalFramesKillerElseARecentAttacker()
        {
            // Killer written in the lethal frame, before the health.
            var a = new KillAttribution(victim: 5);
            // KillerWritten and Attacked take a player, a frame and a time; HealthWritten takes
            // old and new health, frame and time. In frame 20, 2 is written before the lethal
            // write and 3 after it, and 2 gets the kill.
            a.KillerWritten(1, 10, 1f);
            a.HealthWritten(4f, 3f, 10, 1f);
            a.KillerWritten(2, 20, 2f);
            a.HealthWritten(3f, 0f, 20, 2f);
            a.KillerWritten(3, 20, 2f);
            Assert.Equal(2, a.Credit(8f));

            // Killer written after the lethal write in the same frame; a later frame's writer is too late.
            var b = new KillAttribution(5);
            b.KillerWritten(1, 10, 1f);
            b.HealthWritten(1f, 0f, 30, 3f);
            b.KillerWritten(2, 30, 3f);
            // A writer after the lethal write in the same frame beats one from an earlier frame.
            // In c, 2 is written in frame 31, after the lethal frame 30, so credit falls back to
            // attacker 1, 2 s earlier and inside the window.
            Assert.Equal(2, b.Credit(8f));
            var c = new KillAttribution(5);
            c.Attacked(1, 10, 1f);
            c.HealthWritten(1f, 0f, 30, 3f);
            c.KillerWritten(2, 31, 3.1f);
            Assert.Equal(1, c.Credit(8f));

            // No killer (a fall) or the victim itself: the last attacker within the window, inclusive.
            foreach ((float window, float died, int credit) in new[] { (8f, 9f, 1), (8f, 9.01f, -1), (0f, 1f, -1) })
            {
                // With the victim as its own killer, attacker 1 at time 1 still counts at exactly
                // 8 s later but not at 9.01. A window of 0 gives no credit even when the attack
                // and death share time 1.
                var d = new KillAttribution(5);
                d.Attacked(1, 10, 1f);
                d.KillerWritten(5, 40, died);
                d.HealthWritten(1f, 0f, 40, died);
                Assert.Equal(credit, d.Credit(window));
            }
            var alive = new KillAttribution(5);
            alive.KillerWritten(1, 10, 1f);
            // With no lethal health write yet, there is no credit.
            Assert.Equal(-1, alive.Credit(8f));
        }

        [Fact]
        public void DeathLedgerCountsEachBodyOnce()
        {
            var ledger = new DeathLedger();
            // Begin takes a player, a second id, whether dead, and a time, and returns whether to
            // count this death. A live report or a second id of 0 is refused. The first dead
            // report of player 1 with 100 counts, but the same pair at 5 s does not.
            Assert.False(ledger.Begin(1, 100, dead: false, 0f));
            Assert.False(ledger.Begin(1, 0, true, 0f));
            Assert.True(ledger.Begin(1, 100, true, 0f));
            Assert.False(ledger.Begin(1, 100, true, 5f));
            // A new id for 1 only 0.05 s later is refused, while another player at that time
            // counts. By 5 s the new id counts, and after Remove(1) the same pair counts again.
            Assert.False(ledger.Begin(1, 101, true, 0.05f));
            Assert.True(ledger.Begin(2, 200, true, 0.05f));
            Assert.True(ledger.Begin(1, 101, true, 5f));
            ledger.Remove(1);
            Assert.True(ledger.Begin(1, 101, true, 5f));
        }
    }
}
