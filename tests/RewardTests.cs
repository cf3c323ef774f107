/*
 * Exercises the deathmatch reward systems: nemesis rivalries and their see-through highlight, aces
 * with their outline and golden-head bounty, kill healing with its flash or remote notice, the
 * catch-up bonus, and the on-screen reward cues. The scene facts build a match with the Match and
 * Kill helpers from ScoreTests, move bodies through Lobby, and advance time with TestWorld.Wait or
 * Host.Frame. They then read chat, scores, health, renderer property blocks and camera command
 * buffers. The later facts feed chosen numbers straight into the rule types: RewardFeedbackRules,
 * BountyRules, BountyPlacement, UnderdogHealthState and CombatVisuals.AceVisible.
 */
using System.Collections.Generic;
using System.Linq;
using MyceliumNetworking;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;
using Xunit;
using static StraftatDeathmatch.Tests.ScoreTests;

namespace StraftatDeathmatch.Tests
{
    public class RewardTests
    {
        /// <summary>
        /// In these facts full health is 4; a 50-damage hit takes off 2, and a kill heal adds 1.
        /// </summary>
        private static PlayerHealth Health(string name) => Lobby.Body(name).GetComponent<PlayerHealth>();

        /// <summary>
        /// Returns the widest red outline among the body's renderers. Each renderer's property
        /// block is read, and a renderer whose _ASEOutlineColor is not exactly red counts as 0, so
        /// a result of 0 means no part carries the red outline. A body with no renderers would make
        /// Max throw.
        /// </summary>
        private static float Outline(string name) => CombatVisuals.BodyRenderers(Lobby.Body(name)).Max(renderer =>
        {
            var block = new MaterialPropertyBlock();
            renderer.GetPropertyBlock(block);
            // Color.Equals compares all four channels exactly, so any other colour or alpha reads
            // as width 0.
            return block.GetColor("_ASEOutlineColor").Equals(Color.red) ? block.GetFloat("_ASEOutlineWidth") : 0f;
        });

        // The bounty drops the host keeps, as (x, y, z, seconds left).
        private static float[][] Drops() => BountyManager.Serialize().Split(';', System.StringSplitOptions.RemoveEmptyEntries)
            .Select(drop => drop.Split(':').Skip(1).Select(v => float.Parse(v, System.Globalization.CultureInfo.InvariantCulture)).ToArray())
            .ToArray();

        /// <summary>
        /// Inactive transforms are included, so a head that is blinked off still counts; the facts
        /// expect one object of this name per live drop.
        /// </summary>
        private static GameObject[] Heads() => Object.FindObjectsOfType<Transform>(true)
            .Where(t => t.name == "Deathmatch Ace Bounty").Select(t => t.gameObject).ToArray();

        [Fact]
        public void ThreeUnansweredKillsRevealTheNemesisToItsVictimUntilRevenge()
        {
            // B is this peer's player. With shutdowns off, A's four straight kills below bring no
            // ace announcement.
            Match("B", "A", "C");
            DeathmatchPlugin.ShutdownEnabled.Value = false;
            Kill("A", "B");
            Kill("A", "B");
            // A's kill of C between its kills of B does not reset the count toward B's nemesis.
            Kill("A", "C");
            Assert.DoesNotContain("nemesis", Chat);
            // The third kill of B with no kill back makes A into B's nemesis, and the line appears
            // exactly once.
            Kill("A", "B");
            Assert.Single(MatchLogs.Instance.lines, line => line.Contains("Bad blood: A is now B's nemesis!"));
            Assert.DoesNotContain("an ace", Chat);

            // A behind the wall between the rooms: this peer's camera draws A's parts each frame.
            Lobby.MoveTo("B", new Vector3(5f, 0f, 5f));
            Lobby.MoveTo("A", new Vector3(5f, 0f, -5f));
            Host.Frame();
            Camera camera = Lobby.Body("B").GetComponent<FirstPersonController>().playerCamera;
            CommandBuffer buffer = camera.GetCommandBuffers(CameraEvent.AfterForwardOpaque).Single();
            List<Renderer> parts = CombatVisuals.BodyRenderers(Lobby.Body("A"));
            // Single() needs exactly one buffer on this camera event. The nemesis-material draws
            // are A's two renderers, in BodyRenderers order, and the other six of the eight draws
            // use other materials.
            Assert.Equal(2, parts.Count);
            Assert.Equal(parts, buffer.Draws.Where(d => d.material.name == "Deathmatch Occluded Nemesis").Select(d => d.renderer));
            Assert.Equal(8, buffer.Draws.Count);

            // Revenge ends the rivalry: B scores 1 for the kill plus 1 bonus, and the next frame
            // leaves the same buffer object with no draws.
            Kill("B", "A");
            Assert.Contains("Revenge! B defeated A. Bonus +1 point!", Chat);
            Assert.Equal(2, Score("B"));
            Host.Frame();
            Assert.Empty(buffer.Draws);
        }

        [Fact]
        public void AceIsOutlinedInSightUnhealedAndDropsAGoldenHeadThatIsClaimedOrExpires()
        {
            // A kills B and C, takes 50 from C, then kills B again, for a 3-kill streak. A stays
            // at 2, its full 4 less 2 for the hit, because this kill brings no heal.
            Match("B", "A", "C");
            Kill("A", "B");
            Kill("A", "C");
            Lobby.Hit("C", "A", 50f);
            Kill("A", "B");
            Assert.Contains("A is on a 3-kill streak — an ace!", Chat);
            Assert.Equal(2f, Health("A").health);

            Lobby.MoveTo("B", new Vector3(5f, 0f, 5f));
            Lobby.MoveTo("A", new Vector3(5f, 0f, 9f));
            Host.Frame();
            // With A 4 units ahead and nothing between, the outline is red at width 0.045; behind
            // the wall at (5,0,-5) it is 0.
            Assert.Equal(0.045f, Outline("A"));
            Lobby.MoveTo("A", new Vector3(5f, 0f, -5f));
            Host.Frame();
            Assert.Equal(0f, Outline("A"));

            // Killed in the damage zone: the head lands on safe floor nearby.
            Lobby.MoveTo("A", new Vector3(15f, 0f, 15f));
            // A has 2 health left, so 100 damage kills it; the 2 s wait lets the drop be placed
            // and announced.
            Lobby.Hit("B", "A", 100f);
            TestWorld.Wait(2f);
            Assert.Contains("Ace down! B defeated ace A. Grab the golden head: +1 point!", Chat);
            // Drops() splits BountyManager.Serialize() on ';', dropping empty entries. It skips
            // each entry's field before the first ':' and parses the rest with the invariant
            // culture, so '.' is the decimal mark whatever the locale.
            float[] drop = Drops().Single();
            Assert.NotNull(Heads().Single().transform.Find("Golden Aboubi Head"));
            // The head sits at height 1 and lands more than 2 units from (15,15) on at least one
            // axis, on floor that SafeFloor accepts.
            Assert.Equal(1f, drop[1]);
            Assert.True(System.Math.Abs(drop[0] - 15f) > 2f || System.Math.Abs(drop[2] - 15f) > 2f);
            Assert.True(BountyPlacement.SafeFloor(new Vector3(drop[0], 0f, drop[2])));

            // At 1.3 units to the side, C is outside the 1.25 claim radius checked in the
            // BountyRules fact, so the drop stays. At 1.1 C is inside and claims it, scoring 1
            // point and removing both the drop and its head object.
            Lobby.MoveTo("C", new Vector3(drop[0] + 1.3f, 0f, drop[2]));
            TestWorld.Wait(0.2f);
            Assert.Single(Drops());
            Lobby.MoveTo("C", new Vector3(drop[0] + 1.1f, 0f, drop[2]));
            TestWorld.Wait(0.2f);
            Assert.Contains("Bounty claimed! C grabbed the golden head. +1 point!", Chat);
            Assert.Equal(1, Score("C"));
            Assert.Empty(Drops());
            Assert.Empty(Heads());

            // Unclaimed, a head blinks from 25 s and is gone at 30 s.
            Kill("A", "B");
            // A's three kills make it an ace again. C then kills A alone at (-5,0,-5), leaving a
            // head that nobody claims.
            Kill("A", "C");
            Kill("A", "B");
            Lobby.MoveTo("A", new Vector3(-5f, 0f, -5f));
            Kill("C", "A");
            TestWorld.Wait(20f);
            // Some 22.3 s after the killing hit (Kill's 2.3 s plus 20 s), the head is still shown
            // steadily.
            GameObject head = Heads().Single();
            Assert.True(head.activeSelf);
            // With the local camera destroyed and none left, the head is no longer drawn through walls.
            CommandBuffer overlay = CombatVisuals.LocalCamera().GetCommandBuffers(CameraEvent.AfterEverything).Single();
            Assert.NotEmpty(overlay.Draws);
            foreach (Camera camera in Object.FindObjectsOfType<Camera>(true))
            {
                Object.DestroyImmediate(camera);
            }
            // Destroying every camera leaves LocalCamera nothing to return. The overlay buffer,
            // held from before, is emptied on the next frame.
            Host.Frame();
            Assert.Empty(overlay.Draws);
            // 3.5 s more puts the head inside its blink window, so over 60 frames activeSelf takes
            // both values.
            TestWorld.Wait(3.5f);
            var shown = new HashSet<bool>();
            for (int i = 0; i < 60; i++)
            {
                Host.Frame();
                shown.Add(head.activeSelf);
            }
            Assert.Equal(2, shown.Count);
            // Another 3.5 s passes the 30 s lifetime, and both the drop and its object are gone.
            TestWorld.Wait(3.5f);
            Assert.Empty(Drops());
            Assert.Empty(Heads());
        }

        [Fact]
        public void KillsHealTwentyFiveWithAShortOwnFlashOrARemoteNotice()
        {
            // A is this peer's player. The flash is a child of the plugin; its Canvas is switched
            // on and off, and the RawImage alpha gives its strength.
            DeathmatchPlugin plugin = Match("A", "B", "C");
            GameObject flash = plugin.transform.Find("Deathmatch Heal Flash").gameObject;
            Canvas canvas = flash.GetComponent<Canvas>();
            RawImage image = flash.GetComponentInChildren<RawImage>(true);

            // B's hit takes A from 4 to 2, and A's kill heals it to 3. The flash is on at low
            // alpha after 0.2 s and off by 0.6 s.
            Lobby.Hit("B", "A", 50f);
            Lobby.Hit("A", "B", 100f);
            TestWorld.Wait(0.2f);
            Assert.Equal(3f, Health("A").health);
            Assert.True(canvas.enabled);
            Assert.InRange(image.color.a, 0.01f, 0.28f);
            TestWorld.Wait(0.4f);
            Assert.False(canvas.enabled);

            // The flash stops at once when the body dies.
            Lobby.Hit("A", "C", 100f);
            // A's kill of C heals it from 3 to 4 and starts the flash again. Fall kills A, and one
            // frame later the canvas is off.
            TestWorld.Wait(0.15f);
            Assert.Equal(4f, Health("A").health);
            Assert.True(canvas.enabled);
            Lobby.Fall("A");
            Host.Frame();
            Assert.False(canvas.enabled);

            // A remote killer is told privately, at its own Steam id.
            TestWorld.Wait(2.5f);
            // After A respawns, A's hit takes B to 2. Clearing Sent leaves only the messages from
            // B's kill.
            Lobby.Hit("A", "B", 50f);
            MyceliumNetwork.Sent.Clear();
            Lobby.Hit("B", "C", 100f);
            TestWorld.Wait(0.2f);
            Assert.Equal(3f, Health("B").health);
            // Single() needs exactly one ReceiveKillHeal. It must be addressed to SteamBase + 1,
            // which this fact expects to be B's Steam id, and carry B's player id first.
            var notice = MyceliumNetwork.Sent.Single(s => s.Method == "ReceiveKillHeal");
            Assert.Equal(new Steamworks.CSteamID(TestWorld.SteamBase + 1), notice.Target);
            Assert.Equal(Id("B"), notice.Args[0]);

            // With KillHealing off, B's next kill, after C respawns, leaves it at 3.
            DeathmatchPlugin.KillHealing.Value = false;
            TestWorld.Wait(2.3f);
            Lobby.Hit("B", "C", 100f);
            TestWorld.Wait(0.2f);
            Assert.Equal(3f, Health("B").health);
        }

        [Fact]
        public void FiveBehindGivesBonusHealthAndSpeedThatIsNotRefilled()
        {
            // B is this peer's player. Shutdowns, kill healing and the underdog bonus start off,
            // so A's five kills leave B at full 4 health and 5 points behind.
            Match("B", "A", "C");
            DeathmatchPlugin.ShutdownEnabled.Value = false;
            DeathmatchPlugin.KillHealing.Value = false;
            DeathmatchPlugin.UnderdogEnabled.Value = false;
            foreach (string victim in new[] { "C", "B", "C", "B", "C" })
            {
                Kill("A", victim);
            }
            FirstPersonController own = Lobby.Body("B").GetComponent<FirstPersonController>();
            // Run holds forward input for 1 s and returns the straight-line distance covered;
            // without the bonus that is about 6 units.
            float Run()
            {
                Vector3 start = own.transform.position;
                own.moveInput = Vector3.forward;
                TestWorld.Wait(1f);
                own.moveInput = Vector3.zero;
                return Vector3.Distance(start, own.transform.position);
            }
            Assert.Equal(4f, Health("B").health);
            Assert.Equal(6f, Run(), 1);

            // Turning the bonus on raises health from 4 to 5 within 0.1 s and the run from 6 to
            // 7.2, a 20% gain, while movementFactor stays 1.
            DeathmatchPlugin.UnderdogEnabled.Value = true;
            TestWorld.Wait(0.1f);
            Assert.Equal(5f, Health("B").health);
            Assert.Equal(7.2f, Run(), 1);
            Assert.Equal(1f, own.movementFactor);

            // Spent bonus HP stays spent when the gap closes and opens again.
            Lobby.Hit("A", "B", 50f);
            // A's hit takes B from 5 to 3. B's kill makes the score 1 to 5, a 4-point gap, which
            // ends the bonus, and B stays at 3 with healing off. A's next kill reopens the gap to
            // 5, but the spent bonus is not given back.
            Kill("B", "A");
            Assert.False(ScoreKeeper.IsUnderdog(Id("B")));
            Assert.Equal(3f, Health("B").health);
            Kill("A", "C");
            Assert.True(ScoreKeeper.IsUnderdog(Id("B")));
            Assert.Equal(3f, Health("B").health);
        }

        [Fact]
        public void RewardCuesShowTheirIconAndSoundFadeOutAndQueueAtMostFour()
        {
            // A is this peer's player. Going by the announcement texts in ScoreTests,
            // BroadcastAnnouncement's first id is the nemesis, killer or claimer and the second
            // the other player. So here B is made A's nemesis, and A earns the Nemesis cue.
            DeathmatchPlugin plugin = Match("A", "B");
            GameObject feedback = plugin.transform.Find("Deathmatch Reward Feedback").gameObject;
            Canvas canvas = feedback.GetComponent<Canvas>();
            Image image = feedback.GetComponentInChildren<Image>(true);
            AudioSource audio = feedback.GetComponent<AudioSource>();
            int a = Id("A"), b = Id("B");

            plugin.BroadcastAnnouncement("nemesis", b, a, 0);
            Assert.True(canvas.enabled);
            // Each cue picks its own sprite rect and clip; the expected volume is the product
            // 0.52.
            Assert.Equal(new Rect(488f, 306f, 587f, 350f), image.sprite.rect);
            Assert.Equal("Deathmatch Nemesis cue", audio.clip.name);
            Assert.Equal(0.8f * 0.65f, audio.volume, 4);
            // The icon is fully opaque at 0.5 s and nearly faded at 1.25 s, and the canvas is off
            // by 1.35 s.
            TestWorld.Wait(0.5f);
            Assert.Equal(1f, image.color.a, 2);
            TestWorld.Wait(0.75f);
            Assert.InRange(image.color.a, 0.001f, 0.1f);
            TestWorld.Wait(0.1f);
            Assert.False(canvas.enabled);

            // The bounty cue shows at once; five more cues then arrive while it is still showing.
            plugin.BroadcastAnnouncement("bounty_claimed", a, -1, 0);
            Assert.Equal(new Rect(0f, 226f, 488f, 510f), image.sprite.rect);
            foreach (string kind in new[] { "revenge", "revenge_shutdown", "bounty_claimed", "revenge", "bounty_claimed" })
            {
                plugin.BroadcastAnnouncement(kind, a, b, 0);
            }
            // After 1.35 s the bounty cue has ended and a revenge cue shows. Only four of the five
            // wait in line: the clips played after the first two cues are Revenge, Bounty,
            // Revenge, Bounty, so one of the two leading revenge cues was dropped. Four cues take
            // about 5.4 s, within the 6 s wait.
            TestWorld.Wait(1.35f);
            Assert.Equal(new Rect(1075f, 306f, 597f, 350f), image.sprite.rect);
            TestWorld.Wait(6f);
            Assert.False(canvas.enabled);
            // Each clip name is split on spaces and its second word kept, as in "Deathmatch
            // Nemesis cue".
            Assert.Equal(new[] { "Nemesis", "Bounty", "Revenge", "Bounty", "Revenge", "Bounty" },
                audio.Played.Select(clip => clip.name.Split(' ')[1]));
        }

        [Fact]
        public void CuesGoOnlyToThePlayerWhoEarnedThem()
        {
            // ForEvent takes the kind, the first and second ids and the local id. It returns a cue
            // only when the local player earned it: as the second id of a nemesis, or the first id
            // of a revenge, revenge_shutdown or bounty_claimed. A plain shutdown yields none, and
            // a local id of -1 never matches, not even a second id of -1.
            Assert.Equal(RewardCue.Nemesis, RewardFeedbackRules.ForEvent("nemesis", 2, 1, 1));
            Assert.Equal(RewardCue.None, RewardFeedbackRules.ForEvent("nemesis", 1, 2, 1));
            Assert.Equal(RewardCue.Bounty, RewardFeedbackRules.ForEvent("bounty_claimed", 1, -1, 1));
            Assert.Equal(RewardCue.Revenge, RewardFeedbackRules.ForEvent("revenge", 1, 2, 1));
            Assert.Equal(RewardCue.Revenge, RewardFeedbackRules.ForEvent("revenge_shutdown", 1, 2, 1));
            Assert.Equal(RewardCue.None, RewardFeedbackRules.ForEvent("revenge", 2, 1, 1));
            Assert.Equal(RewardCue.None, RewardFeedbackRules.ForEvent("bounty_claimed", 2, -1, 1));
            Assert.Equal(RewardCue.None, RewardFeedbackRules.ForEvent("shutdown", 1, 2, 1));
            Assert.Equal(RewardCue.None, RewardFeedbackRules.ForEvent("nemesis", 2, -1, -1));
        }

        [Fact]
        public void BountiesAreClaimedWithinRadiusOnAClearPathBlinkAndExpire()
        {
            var rules = new BountyRules();
            // TryClaim takes the drop id, whether the claimer is alive, a distance compared in
            // squared form, whether the path is clear, and the time.
            BountyRules.Drop drop = rules.Spawn(1f, 1f, 1f, now: 10f);
            Assert.False(rules.TryClaim(drop.Id, alive: false, 0f, true, 11f));
            Assert.False(rules.TryClaim(drop.Id, true, 0f, clearPath: false, 11f));
            // 1.26² fails and 1.25² passes, so the 1.25 radius is inclusive. NaN is refused, and a
            // drop already claimed can't be claimed again.
            Assert.False(rules.TryClaim(drop.Id, true, 1.26f * 1.26f, true, 11f));
            Assert.False(rules.TryClaim(drop.Id, true, float.NaN, true, 11f));
            Assert.True(rules.TryClaim(drop.Id, true, 1.25f * 1.25f, true, 11f));
            Assert.False(rules.TryClaim(drop.Id, true, 0f, true, 11f));

            BountyRules.Drop late = rules.Spawn(1f, 1f, 1f, now: 10f);
            // Spawned at 10, the drop lives 30: nothing expires at 39.9, and at 40 TryClaim
            // refuses it even before Expire removes it.
            Assert.False(rules.Expire(39.9f));
            Assert.False(rules.TryClaim(late.Id, true, 0f, true, 40f));
            Assert.True(rules.Expire(40f));
            Assert.Empty(rules.Drops);

            // Above 5 the head always shows; below that it alternates, with 4.9 and 4.6 shown and
            // 4.8 and 0 hidden.
            Assert.True(BountyRules.IsVisible(5.01f));
            Assert.True(BountyRules.IsVisible(4.9f));
            Assert.False(BountyRules.IsVisible(4.8f));
            Assert.True(BountyRules.IsVisible(4.6f));
            Assert.False(BountyRules.IsVisible(0f));
        }

        [Fact]
        public void SafeFloorRefusesWallsLedgesHazardsAndVoid()
        {
            TestWorld.Start();
            // The step's box spans x -6 to -4 and z 4 to 6, with its top at y 0.5.
            GameObject step = new GameObject("Step");
            step.transform.position = new Vector3(-5f, 0.25f, 5f);
            step.AddComponent<BoxCollider>().size = new Vector3(2f, 0.5f, 2f);

            Assert.True(BountyPlacement.SafeFloor(new Vector3(5f, 0f, 5f)));
            // The middle of the step's top is accepted, but (-4.2,0.5,5), 0.2 in from the edge at
            // x -4, is refused. At x 15, z 18.2 is accepted and z 17.5 refused, so the limit lies
            // between them.
            Assert.True(BountyPlacement.SafeFloor(new Vector3(-5f, 0.5f, 5f)));
            Assert.True(BountyPlacement.SafeFloor(new Vector3(15f, 0f, 18.2f)));
            Assert.False(BountyPlacement.SafeFloor(new Vector3(10f, 0f, 0.5f)));
            Assert.False(BountyPlacement.SafeFloor(new Vector3(-4.2f, 0.5f, 5f)));
            Assert.False(BountyPlacement.SafeFloor(new Vector3(15f, 0f, 17.5f)));
            Assert.False(BountyPlacement.SafeFloor(new Vector3(25f, 0f, 5f)));
        }

        [Fact]
        public void HealthBonusIsSpentNotRefilledAndKillHealStopsAtFull()
        {
            // Update takes the health and the underdog flag and returns the health to apply. Full
            // 4 gains the bonus to 5, and a hit to 4.5 is kept. Losing the status caps health at
            // 4, and regaining it gives back only the unspent 0.5. Once health is down to 3,
            // nothing is left to give.
            var state = new UnderdogHealthState();
            Assert.Equal(5f, state.Update(4f, true));
            Assert.Equal(4.5f, state.Update(4.5f, true));
            Assert.Equal(4f, state.Update(4.5f, false));
            Assert.Equal(4.5f, state.Update(4f, true));
            Assert.Equal(3f, state.Update(3f, true));
            Assert.Equal(3f, state.Update(3f, false));
            Assert.Equal(3f, state.Update(3f, true));

            // Without the bonus, HealOnKill heals up to 4: from 3.5 it restores 0.5, and at 4 it
            // restores nothing.
            Assert.Equal(4f, state.HealOnKill(3.5f, false, out float restored));
            Assert.Equal(0.5f, restored);
            Assert.Equal(4f, state.HealOnKill(4f, false, out restored));
            Assert.Equal(0f, restored);
            var bonus = new UnderdogHealthState();
            // An underdog at 4 gets 5 back from a kill but 0 reported as restored, since the extra
            // point is the bonus. At 0 health nothing is added, and a later Update at 4 grants no
            // bonus again.
            Assert.Equal(5f, bonus.HealOnKill(4f, true, out restored));
            Assert.Equal(0f, restored);
            Assert.Equal(0f, bonus.HealOnKill(0f, true, out restored));
            Assert.Equal(0f, bonus.Update(4f, true) - 4f);
        }

        [Fact]
        public void AceOutlineNeedsAnUnblockedPartInSight()
        {
            Match("B", "A");
            // B at (5,0,5) looks toward A, 4 units ahead at (5,0,9).
            Lobby.MoveTo("B", new Vector3(5f, 0f, 5f));
            Camera camera = Lobby.Body("B").GetComponent<FirstPersonController>().playerCamera;
            List<Renderer> parts = CombatVisuals.BodyRenderers(Lobby.Body("A"));

            Lobby.MoveTo("A", new Vector3(5f, 0f, 9f));
            Assert.True(CombatVisuals.AceVisible(camera, parts));
            GameObject low = new GameObject("Low Wall");
            // Only the top of the head shows over it.
            low.transform.position = new Vector3(5f, 0.85f, 7f);
            // The wall stands halfway between them, 1.7 high. Doubling its height hides every part
            // of A, so AceVisible turns false.
            low.AddComponent<BoxCollider>().size = new Vector3(4f, 1.7f, 0.3f);
            Assert.True(CombatVisuals.AceVisible(camera, parts));
            low.transform.localScale = new Vector3(1f, 2f, 1f);
            Assert.False(CombatVisuals.AceVisible(camera, parts));
            // DestroyImmediate removes the wall at once, so the checks below don't see it.
            Object.DestroyImmediate(low);

            Lobby.MoveTo("A", new Vector3(5f, 0f, -5f));
            // Out of sight, with every renderer disabled, or with no camera at all, AceVisible
            // gives false.
            Assert.False(CombatVisuals.AceVisible(camera, parts));
            Lobby.MoveTo("A", new Vector3(5f, 0f, 9f));
            parts.ForEach(renderer => renderer.enabled = false);
            Assert.False(CombatVisuals.AceVisible(camera, parts));
            Assert.False(CombatVisuals.AceVisible(null, parts));
        }
    }
}
