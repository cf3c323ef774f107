/*
 * Tests how the deathmatch mod keeps clients in step with the host, localises its Mod Menu entries
 * and finds a Chinese font. Host runs record the RPCs they send through MyceliumNetwork, and
 * client runs replay them with the original sender. Other tests hand-craft snapshots, rivalry
 * strings and bounty strings to check the acceptance rules and the skipping of malformed entries.
 * Each test calls TestWorld.Start first, which clears other modules' patches and the log and loads
 * a fresh session. The font tests also reset ChineseFont's static state and limit the system font
 * folders.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using Example;
using ModMenu;
using ModMenu.Behaviours.OptionList;
using ModMenu.Behaviours.OptionList.ValueControllers;
using ModMenu.Options;
using MyceliumNetworking;
using StraftatDeathmatch.Reloading;
using Steamworks;
using TMPro;
using UnityEngine;
using Xunit;

namespace StraftatDeathmatch.Tests
{
    public class SyncTests
    {
        /// <summary>
        /// Same Steam id that JoinAll gives Host, so messages sent with it come from the lobby
        /// host.
        /// </summary>
        private static readonly CSteamID HostId = new CSteamID(100);

        /// <summary>
        /// The join order gives Host, Bob and Carl player ids 0, 1 and 2, as Statuses shows. asHost
        /// picks whether Host or Bob is this peer's own player, so a client run plays as Bob.
        /// </summary>
        private static void JoinAll(bool asHost)
        {
            Lobby.Join("Host", 100, own: asHost);
            Lobby.Join("Bob", 200, own: !asHost);
            Lobby.Join("Carl", 300, own: false);
        }

        /// <summary>
        /// Replays a recorded RPC under its original sender, so the client's host-only checks still
        /// pass.
        /// </summary>
        private static void Deliver(SentRpc rpc) => MyceliumNetwork.Receive(rpc.ModId, rpc.Method, rpc.Sender, rpc.Args);

        /// <summary>
        /// Passing true to GetComponentInChildren also finds the text when it sits under an
        /// inactive object.
        /// </summary>
        private static string Hud() => Object.FindObjectOfType<DeathmatchHud>().GetComponentInChildren<TextMeshProUGUI>(true).text;

        private static Transform[] Heads() =>
            Object.FindObjectsOfType<Transform>().Where(t => t.name == "Deathmatch Ace Bounty").ToArray();

        /// <summary>
        /// Builds the 17 arguments of a SyncDeathmatchStateV6 message. Only the scores string
        /// (index 6), the reload flag (index 13) and the scene (index 16) vary. The rest stay fixed
        /// for every test.
        /// </summary>
        private static object[] Snapshot(string scores, string scene = Session.FirstMap, bool reload = false) =>
            new object[] { true, true, 20, 300, true, false, scores, true, "Gun", "DualLauncher", "", false, true, reload, "", "", scene };

        /// <summary>
        /// Each row reads id:score/kills/deaths, with A for the ace and U for the underdog, in
        /// GetRows order. For example "0:3/3/0A" is player 0 with 3 points, 3 kills, 0 deaths,
        /// holding ace.
        /// </summary>
        private static string Statuses() => string.Join(",", ScoreKeeper.GetRows().Select(r =>
            $"{r.PlayerId}:{r.Score}/{r.Kills}/{r.Deaths}{(ScoreKeeper.IsAce(r.PlayerId) ? "A" : "")}{(ScoreKeeper.IsUnderdog(r.PlayerId) ? "U" : "")}"));

        // A host run's RPCs handed to a client run with the same players: Bob's peer follows the host.
        [Fact]
        public void ClientFollowsWhatTheHostSent()
        {
            TestWorld.Start();
            // These host settings differ from the client's own, so the checks at the end of the
            // client half show they arrive through the snapshot.
            DeathmatchPlugin.TimeLimitMinutes.Value = 10;
            DeathmatchPlugin.RemoveDamageZones.Value = true;
            DeathmatchPlugin.DefaultWeapon.Value = "Glock";
            DeathmatchPlugin.ReloadRebalance.Value = true;
            Lobby.LoadMap(Session.FirstMap);
            JoinAll(asHost: true);
            Lobby.StartRound();
            TestWorld.Wait(4f);
            for (int i = 0; i < 3; i++)
            {
                Lobby.Hit("Host", "Bob", 100f);
                TestWorld.Wait(2.5f);
                Lobby.Hit("Host", "Carl", 200f);
                TestWorld.Wait(2.5f);
            }
            Lobby.Hit("Host", "Bob", 50f);
            Lobby.MoveTo("Host", new Vector3(5f, 0f, 5f));
            Lobby.Hit("Bob", "Host", 100f);
            TestWorld.Wait(3f);
            string hostView = Statuses();
            List<SentRpc> live = MyceliumNetwork.Sent.ToList();
            // Field 15 of the last snapshot before the round ends holds the bounty drop. Its parts
            // 1 and 3 are later compared with the head's x and z.
            string[] drop = ((string)live.Last(s => s.Method == "SyncDeathmatchStateV6").Args[15]).Split(':');
            // Bob's kill of Host produces the only kill-heal message, and it goes to Bob alone
            // rather than to every peer.
            Assert.Equal(new CSteamID(200), Assert.Single(live, s => s.Method == "ReceiveKillHeal").Target);
            // Lowering the target lets the next Carl kill end the round. That snapshot is kept in
            // `over` and only delivered at the end, so the live state can be checked first.
            DeathmatchPlugin.KillsToWin.Value = 7;
            Lobby.Hit("Host", "Carl", 200f);
            TestWorld.Wait(1f);
            SentRpc over = MyceliumNetwork.Sent.Last(s => s.Method == "SyncDeathmatchStateV6");
            Assert.Contains("A", hostView);
            Assert.Contains("U", hostView);

            TestWorld.Start(asHost: false);
            JoinAll(asHost: false);
            Lobby.StartRound();
            TestWorld.Wait(1f);
            // Only broadcasts are replayed. The targeted ReceiveKillHeal is left out and is
            // exercised by hand below.
            live.Where(s => s.Target == CSteamID.Nil).ToList().ForEach(Deliver);
            TestWorld.Wait(0.5f);
            Assert.Equal(hostView, Statuses());
            Assert.Contains("[ACE]", Hud());
            Assert.Contains("[+25 HP / +20% speed]", Hud());
            Assert.Contains("Target: 20 pts", Hud());
            Assert.Contains("-  9:", Hud());
            int secondsLeft = ScoreKeeper.SecondsLeft;
            TestWorld.Wait(2f);
            // The client counts the clock down by itself between snapshots. The range allows about
            // a second of rounding either way over the 2 s wait.
            Assert.InRange(ScoreKeeper.SecondsLeft, secondsLeft - 3, secondsLeft - 1);
            // Host's three kills of Carl leave Carl with a nemesis. Bob's revenge on Host leaves
            // him none.
            Assert.True(ScoreKeeper.IsNemesis(2, 0) && !ScoreKeeper.IsNemesis(1, 0));
            Transform head = Assert.Single(Heads());
            Assert.Equal(float.Parse(drop[1], System.Globalization.CultureInfo.InvariantCulture), head.position.x, 0.01f);
            Assert.Equal(float.Parse(drop[3], System.Globalization.CultureInfo.InvariantCulture), head.position.z, 0.01f);
            Assert.True(ScoreKeeper.RemoveDamageZonesEffective && ReloadBalance.Active);
            Assert.Equal("Glock", LoadoutRules.DefaultWeapon);
            Assert.Contains(MatchLogs.Instance.lines, l => l.Contains("Revenge and shutdown! Bob defeated ace Host."));

            Canvas flash = Object.FindObjectOfType<KillHealFlash>().GetComponent<Canvas>();
            // First message names player 2 and Carl's body. This peer plays Bob, so the flash must
            // stay off.
            MyceliumNetwork.Receive(DeathmatchPlugin.ModId, "ReceiveKillHeal", HostId, 2, TestWorld.BodyId("Carl"), Session.FirstMap);
            Host.Frame();
            Assert.False(flash.enabled);
            MyceliumNetwork.Receive(DeathmatchPlugin.ModId, "ReceiveKillHeal", HostId, 1, TestWorld.BodyId("Bob"), Session.FirstMap);
            Host.Frame();
            Assert.True(flash.enabled);

            // Delivering the round-end snapshot clears the bounty head and the rivalries.
            Deliver(over);
            TestWorld.Wait(0.5f);
            Assert.Contains("Round over", Hud());
            Assert.Empty(Heads());
            Assert.False(ScoreKeeper.IsNemesis(2, 0));
        }

        // Snapshots count only from the lobby host, for this scene, for 6 s, while in its lobby.
        [Fact]
        public void ClientRefusesSnapshotsFromOthersOtherScenesAndLapsedOnes()
        {
            TestWorld.Start(asHost: false);
            JoinAll(asHost: false);
            // Each refused snapshot below differs from the accepted one in one condition: the
            // sender at 124, the scene at 126.
            string sync = "SyncDeathmatchStateV6";
            MyceliumNetwork.Receive(DeathmatchPlugin.ModId, sync, new CSteamID(300), Snapshot("0:3:0:3:3:0:1"));
            Assert.False(ScoreKeeper.ModeActiveLocally());
            MyceliumNetwork.Receive(DeathmatchPlugin.ModId, sync, HostId, Snapshot("0:3:0:3:3:0:1", "Map_Other", reload: true));
            Assert.Empty(ScoreKeeper.Scores);
            Assert.False(ReloadBalance.Active);

            MyceliumNetwork.Receive(DeathmatchPlugin.ModId, sync, HostId, Snapshot("0:3:0:3:3:0:1;1:0:3:0:0:1:0", reload: true));
            Assert.Equal("0:3/3/0A,2:0/0/0,1:0/0/3U", Statuses());
            Assert.True(ReloadBalance.Active);
            // After the 6 s window lapses the ace and underdog marks drop, while scores and the
            // reload flag stay until the map is loaded again.
            TestWorld.Wait(6.1f);
            Assert.Equal("0:3/3/0,2:0/0/0,1:0/0/3", Statuses());
            Assert.True(ReloadBalance.Active);
            Lobby.LoadMap(Session.FirstMap);
            Assert.False(ReloadBalance.Active);

            MyceliumNetwork.Receive(DeathmatchPlugin.ModId, sync, HostId, Snapshot("0:3:0:3:3:0:1"));
            Assert.True(ScoreKeeper.ModeActiveLocally() && ScoreKeeper.IsAce(0));
            // Leaving the lobby ends the mode locally and clears the ace without any message from
            // the host.
            MyceliumNetwork.LeaveLobby();
            Assert.False(ScoreKeeper.ModeActiveLocally() || ScoreKeeper.IsAce(0));
        }

        // Malformed rows, rivalries and bounty entries are skipped; the well-formed ones are kept.
        [Fact]
        public void SyncedPartsSkipMalformedEntries()
        {
            TestWorld.Start(asHost: false);
            JoinAll(asHost: false);
            // Going by the assertion, a row is id:kills:deaths:score plus three more fields, and
            // the last two set U and A. "junk", the row with "x", the eight-field row and the
            // empty entry are dropped. The two well-formed rows are kept. Carl still shows 0/0/0
            // because joined players get a row anyway.
            ScoreKeeper.ApplySynced(true, true, 20, -1, true, false,
                "0:4:1:5:2:0:1;junk;1:2:x:0:0:0:0;2:1:1:1:0:1:0:9;;1:0:2:0:0:1:0", true, "Gun", "", "", false, true);
            Assert.Equal("0:5/4/1A,2:0/0/0,1:0/0/2U", Statuses());

            // Pairs are read as player:nemesis. "bad", "2:x", the three-part entry and the empty
            // one are skipped, and the direction of a pair matters.
            ScoreKeeper.ApplyRivalries("1:0;bad;2:x;2:1:0;;2:0");
            Assert.True(ScoreKeeper.IsNemesis(1, 0) && ScoreKeeper.IsNemesis(2, 0));
            Assert.False(ScoreKeeper.IsNemesis(2, 1) || ScoreKeeper.IsNemesis(0, 1));

            ScoreKeeper.ApplyHostMode(true);
            // Entries read id:x:y:z plus a last number. The four-field entry, the non-numeric "a",
            // "NaN" and "x" fields and the negative last number are rejected. That leaves heads at
            // x = 1 and x = 4.5.
            BountyManager.ApplySynced("1:1:0:2:10;2:1:2:3;3:a:0:0:5;4:1:0:1:-1;5:NaN:0:0:5;6:4.5:0:-4:99;x:0:0:0:5");
            // A frame has to run before the accepted bounties appear as head objects.
            Host.Frame();
            float[] xs = Heads().Select(t => t.position.x).OrderBy(x => x).ToArray();
            Assert.Equal(new[] { 1f, 4.5f }, xs);
        }

        [Fact]
        public void ModMenuShowsTheChosenLanguageAndRelabelsOpenPanels()
        {
            TestWorld.Start();
            ConfigEntry<bool> foreign = Object.FindObjectOfType<ModMenuPlugin>().Config.Bind("General", "Enabled", true, "Mod Menu's own switch.");
            DeathmatchPlugin.Language.Value = "zh-CN";
            OptionListPanel list = new GameObject("List").AddComponent<OptionListPanel>();
            list.ShowListFor(DeathmatchPlugin.PluginGuid);
            OptionInfoPanel info = new GameObject("Info").AddComponent<OptionInfoPanel>();
            info.ShowInfoFor(new Option(DeathmatchPlugin.KillsToWin));
            // Reads a row's label from the open list panel, so the language switches below check
            // that panels already on screen are relabelled.
            string Row(string key) => list.m_optionCache[DeathmatchPlugin.PluginGuid].Select(r => r.GetComponent<BoxedValueController>())
                .Single(r => r != null && r.sourceOption.BaseEntry.Definition.Key == key).nameText.text;
            string Info() => info.nameText.text + " / " + info.categoryText.text + " / " + info.descriptionText.text;

            Assert.Equal("获胜积分", Row("Kills To Win"));
            Assert.Equal("常规", list.m_optionCache[DeathmatchPlugin.PluginGuid][0].GetComponent<OptionListItem>().nameText.text);
            Assert.Equal("获胜积分 / 常规 | Int32 / 达到此积分获胜，包含复仇奖励和拾取高手赏金的积分。", Info());
            // 21 of this mod's entries get a value row. The four below are left out through Mod
            // Menu's hidden list.
            Assert.Equal(21, list.m_optionCache[DeathmatchPlugin.PluginGuid].Count(r => r.GetComponent<BoxedValueController>() != null));
            foreach (ConfigEntryBase hidden in new ConfigEntryBase[] { DeathmatchPlugin.KillSelfShortcut, DeathmatchPlugin.MinEnemyDistance,
                DeathmatchPlugin.AvoidLineOfSight, DeathmatchPlugin.SpawnJitter })
            {
                Assert.Contains(hidden, ModMenu.Api.ModMenuCustomisation.HiddenEntries);
            }
            // An entry bound by Mod Menu itself keeps its own wording while this mod's language is
            // Chinese.
            Option other = new Option(foreign);
            Assert.Equal("Enabled / General / Mod Menu's own switch.", other.Name + " / " + other.Section + " / " + other.Description);

            DeathmatchPlugin.Language.Value = "es";
            Assert.Equal("Puntos para ganar", Row("Kills To Win"));
            Assert.StartsWith("Puntos para ganar / General | Int32 / Puntos necesarios para ganar", Info());

            DeathmatchPlugin.Language.Value = "en";
            Assert.Equal("Points To Win / General | Int32 / " + DeathmatchPlugin.KillsToWin.Description.Description, Info());
            Assert.Equal(("Ace Rules", "Catch-up Assistance", "Respawn Delay"), (Row("Ace Shutdown"), Row("Underdog Bonus"), Row("Respawn Delay")));
        }

        // ChineseFont remembers its one attempt for the process; its patch is removed by TestWorld.Start.
        private static void ForgetFont()
        {
            // Literal constants are skipped because they cannot be set. Every other static goes
            // back to false or null so the next run makes a new font attempt.
            foreach (FieldInfo field in typeof(ChineseFont).GetFields(BindingFlags.NonPublic | BindingFlags.Static).Where(f => !f.IsLiteral))
            {
                field.SetValue(null, field.FieldType == typeof(bool) ? false : null);
            }
        }

        // Host kills Bob three times in Chinese, with the system's fonts looked for in fontFolder only: the scoreboard shows and the ace announcement reaches the chat.
        private static TMP_FontAsset PlayInChinese(string fontFolder)
        {
            string[] folders = Font.OSFontFolders;
            // Only the given folder is searched. The finally block restores the real list so later
            // tests are not affected.
            Font.OSFontFolders = new[] { fontFolder };
            try
            {
                ForgetFont();
                TestWorld.Start();
                DeathmatchPlugin.Language.Value = "zh-CN";
                // A fresh asset on the chat line prefab starts with an empty fallback table, so
                // the callers can see exactly what gets attached.
                TMP_FontAsset chatFont = new TMP_FontAsset { name = "Chat" };
                MatchLogs.Instance.chatLinePrefab.GetComponentInChildren<TMP_Text>().font = chatFont;
                JoinAll(asHost: true);
                Lobby.StartRound();
                TestWorld.Wait(4f);
                // Three kills of Bob make Host ace, which produces the announcement checked in the
                // chat log.
                for (int i = 0; i < 3; i++)
                {
                    Lobby.Hit("Host", "Bob", 100f);
                    TestWorld.Wait(2.5f);
                }
                Assert.Contains("死亡竞赛", Hud());
                Assert.Contains(MatchLogs.Instance.lines, l => l.Contains("晋升高手"));
                return chatFont;
            }
            finally
            {
                Font.OSFontFolders = folders;
            }
        }

        [Fact]
        public void ASystemCjkFontIsAttachedAsFallbackOnce()
        {
            string fontFolder = Path.Combine(Path.GetTempPath(), "cjk-font-here");
            Directory.CreateDirectory(fontFolder);
            // An empty file is enough here, since the test checks which face file is chosen and
            // that the probe is logged, not glyph data.
            File.WriteAllBytes(Path.Combine(fontFolder, "wqy-microhei.ttc"), new byte[0]);
            TMP_FontAsset chatFont = PlayInChinese(fontFolder);
            // One fallback on the chat font and one log line, even after several Chinese texts,
            // show the font is attached only once.
            TMP_FontAsset cjk = Assert.Single(chatFont.fallbackFontAssetTable);
            Assert.Contains(cjk, TMP_Settings.defaultFontAsset.fallbackFontAssetTable);
            Assert.Equal("wqy-microhei.ttc", Path.GetFileName(cjk.faceFile));
            Assert.Single(BepInEx.Logging.Logger.Lines, l => l.Contains("[Localization] Chinese glyph probe passed using wqy-microhei.ttc"));
        }

        [Fact]
        public void WithoutACjkFontItWarnsOnceAndStillSetsTheText()
        {
            // This folder is never created, so no system font can be found. The text is still set
            // and the warning appears once.
            TMP_FontAsset chatFont = PlayInChinese(Path.Combine(Path.GetTempPath(), "no-fonts-here"));
            Assert.Empty(chatFont.fallbackFontAssetTable);
            Assert.Single(BepInEx.Logging.Logger.Lines, l => l.Contains("[Localization] No CJK font available."));
        }
    }
}
