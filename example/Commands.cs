// The example's commands: each plays one of the game's events through the stand-in game's Lobby, runs a frame,
// or reads what this peer's player sees from the world (objects, components, materials, camera command buffers).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using StraftatDeathmatch;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;

namespace Example
{
    /// <summary>
    /// Keeps state between commands: how many chat lines were printed, how many players joined, and
    /// when the heal flash, reward icon and bounty heads last showed. Each command checks its
    /// words, acts, then usually runs one Frame so the game's reaction appears before the next
    /// command.
    /// </summary>
    public sealed class Commands
    {
        /// <summary>
        /// Sixty frames make one second, so "wait 1" runs 60 frames.
        /// </summary>
        private const float Step = 1f / 60f;
        /// <summary>
        /// Each join adds the number of earlier joins to this id, so the third player gets
        /// FirstSteamId + 2.
        /// </summary>
        private const ulong FirstSteamId = 76561198000000001UL;
        private readonly DeathmatchPlugin _plugin;
        /// <summary>
        /// Instance ID of a bounty head mapped to the unscaled time of the last frame it ended
        /// inactive; Screen reads it to tell a blinking head.
        /// </summary>
        private readonly Dictionary<int, float> _bountyHiddenAt = new Dictionary<int, float>();
        /// <summary>
        /// Count of MatchLogs lines already printed, so each chat line is printed exactly once.
        /// </summary>
        private int _chatShown;
        /// <summary>
        /// Joins so far; while it is 0 the next join becomes this peer's own player.
        /// </summary>
        private int _joined;
        /// <summary>
        /// -1 means never seen, which Seen prints as "none".
        /// </summary>
        private float _healSeenAt = -1f;
        private float _rewardSeenAt = -1f;
        /// <summary>
        /// Sprite name, without its "Deathmatch " prefix, of the reward icon at the last frame its
        /// canvas was enabled.
        /// </summary>
        private string _rewardCue;

        /// <summary>
        /// Marks a mistake in the typed command; Run prints it with "?" instead of the "!" used for
        /// failures inside the game.
        /// </summary>
        private sealed class BadInput : Exception
        {
            public BadInput(string message) : base(message)
            {
            }
        }

        public Commands(DeathmatchPlugin plugin)
        {
            _plugin = plugin;
            // Prints the chat lines logged while loading and moves the cursor past them.
            Chat();
        }

        public void Run(string line)
        {
            // Runs of spaces count as one; the command word is matched case-insensitively, while
            // arguments keep their case.
            string[] w = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (w.Length == 0)
            {
                return;
            }
            try
            {
                switch (w[0].ToLowerInvariant())
                {
                    // Args hands back the whole word array, so index 1 is the first argument.
                    case "join": Join(Args(w, 1, 1)[1]); break;
                    case "start": Args(w, 0, 0); Act(Lobby.StartRound); break;
                    case "shoot": Shoot(Args(w, 3, 3)); break;
                    case "push": Push(Args(w, 2, 2)); break;
                    case "fall": Fall(Args(w, 1, 1)[1]); break;
                    case "pick": Pick(Args(w, 2, 9)); break;
                    case "fire": Fire(Args(w, 1, 3)); break;
                    case "mine": Mine(Args(w, 1, 1)[1]); break;
                    case "switch": Switch(Args(w, 1, 1)[1]); break;
                    case "move": Move(Args(w, 3, 3)); break;
                    // The first player must be alive and the second must have a body before
                    // Lobby.Face runs.
                    case "face": Args(w, 2, 2); Living(w[1]); Body(w[2]); Act(() => Lobby.Face(w[1], w[2])); break;
                    case "press": Press(Args(w, 1, 1)[1]); break;
                    // Takes the raw text after "set" because setting names such as "Kills To Win"
                    // contain spaces that the word split would break.
                    case "set": Set(line.TrimStart().Substring(3).Trim()); break;
                    case "wait": Wait(Number(Args(w, 1, 1)[1], 0f, 3600f)); break;
                    case "map": Args(w, 1, 1); Act(() => Lobby.LoadMap(w[1])); break;
                    case "screen": Args(w, 0, 0); Screen(); break;
                    case "players": Args(w, 0, 0); Players(); break;
                    default: throw new BadInput("unknown command '" + w[0] + "' (join, start, shoot, push, fall, pick, fire, mine, switch, move, face, press, set, wait, map, screen, players)");
                }
            }
            catch (BadInput e)
            {
                Console.WriteLine("? " + e.Message);
            }
            catch (Exception e)
            {
                // Any other exception is reported with its type and the loop goes on to the next
                // line.
                Console.WriteLine("! " + w[0] + " failed: " + e.GetType().Name + ": " + e.Message);
            }
        }

        private void Join(string name)
        {
            if (Lobby.Player(name) != null)
            {
                throw new BadInput(name + " has already joined");
            }
            // Only the very first join is this peer's own player.
            bool own = _joined == 0;
            // The post-increment makes the first join use FirstSteamId itself.
            ClientInstance client = Lobby.Join(name, FirstSteamId + (ulong)_joined++, own);
            Console.WriteLine(name + " joined as player " + client.PlayerId + (own ? " (this peer's own player)" : ""));
            Frame();
        }

        private void Shoot(string[] w)
        {
            // The shooter only has to exist; the target must be alive.
            Player(w[1]);
            PlayerHealth target = Living(w[2]).GetComponent<PlayerHealth>();
            float hp = Number(w[3], 0f, 1000f);
            // Health is printed multiplied by 25, so a stored 4 prints as 100 HP.
            float before = target.health * 25f;
            Lobby.Hit(w[1], w[2], hp);
            // Read right after Lobby.Hit, before the frame runs.
            Console.WriteLine(w[2] + ": " + Hp(before) + " -> " + Hp(target.health * 25f) + " HP" + (target.isKilled ? ", killed" : ""));
            Frame();
        }

        private void Push(string[] w)
        {
            // Both players must be alive; the position is printed before the frame.
            Living(w[1]);
            GameObject target = Living(w[2]);
            Lobby.Push(w[1], w[2]);
            Console.WriteLine(w[2] + " pushed to " + At(target.transform.position));
            Frame();
        }

        private void Fall(string name)
        {
            Living(name);
            Act(() => Lobby.Fall(name));
        }

        private void Pick(string[] w)
        {
            // "left" is a hand flag only when at least two words follow the name. "pick Ann Blank
            // State left" gives Take(5 - 2 - 1) = "Blank State" in the left hand, while "pick Ann
            // left" searches for a weapon called "left".
            bool left = w.Length > 3 && w[^1].Equals("left", StringComparison.OrdinalIgnoreCase);
            string wanted = string.Join(' ', w.Skip(2).Take(w.Length - 2 - (left ? 1 : 0)));
            Living(w[1]);
            SpawnerManager.PopulateAllWeapons();
            // Case-insensitive match that passes the table's own spelling on to PickUp.
            string weapon = SpawnerManager.NameToWeaponDict.Keys.FirstOrDefault(k => k.Equals(wanted, StringComparison.OrdinalIgnoreCase));
            if (weapon == null)
            {
                throw new BadInput("no weapon named '" + wanted + "' (" + string.Join(", ", SpawnerManager.NameToWeaponDict.Keys) + ")");
            }
            Lobby.PickUp(w[1], weapon, left);
            Frame();
            Console.WriteLine(w[1] + " holds " + Hands(Body(w[1])));
        }

        private void Fire(string[] w)
        {
            bool aimed = false, left = false;
            // The flags may come in any order and may repeat; any other word is refused before the
            // weapon is looked at.
            foreach (string flag in w.Skip(2))
            {
                aimed |= flag.Equals("aim", StringComparison.OrdinalIgnoreCase);
                left |= flag.Equals("left", StringComparison.OrdinalIgnoreCase);
                if (!flag.Equals("aim", StringComparison.OrdinalIgnoreCase) && !flag.Equals("left", StringComparison.OrdinalIgnoreCase))
                {
                    throw new BadInput("fire takes 'aim' and/or 'left', not '" + flag + "'");
                }
            }
            PlayerPickup hands = Living(w[1]).GetComponent<PlayerPickup>();
            GameObject held = left ? hands.objInLeftHand : hands.objInHand;
            Weapon weapon = held != null ? held.GetComponent<Weapon>() : null;
            if (weapon == null)
            {
                throw new BadInput(w[1] + " holds no weapon in the " + (left ? "left" : "right") + " hand");
            }
            // The change in ShotsFired across the trigger pull is the number of rounds that went
            // off.
            int before = weapon.ShotsFired;
            Lobby.Fire(w[1], aimed, left);
            // A burst goes on over the next frames; it is part of this one trigger pull.
            for (int i = 0; i < 10 && (i == 0 || (weapon is Gun gun && gun != null && gun.isBursting)); i++)
            {
                Frame();
            }
            int shots = weapon.ShotsFired - before;
            string rounds = shots == 0 ? "no round went off" : shots == 1 ? "a round went off" : shots + " rounds went off";
            // When the held object is no longer in either hand, or has been destroyed, the weapon
            // is reported as gone rather than read.
            string remaining = weapon != null && (hands.objInHand == held || hands.objInLeftHand == held)
                ? weapon.currentAmmo + " left in the magazine" : "0 left, the empty weapon is gone from the hand";
            Console.WriteLine(w[1] + " fires " + Name(held) + (aimed ? " aimed" : " from the hip") + ": " + rounds + ", " + remaining);
        }

        private void Switch(string name)
        {
            // Calls the component directly rather than through Lobby and prints the hands before
            // the frame.
            Living(name).GetComponent<PlayerPickup>().SwitchWeapons();
            Console.WriteLine(name + " holds " + Hands(Body(name)));
            Frame();
        }

        private void Mine(string name)
        {
            GameObject body = Living(name);
            Lobby.PlaceMine(name);
            Console.WriteLine(name + " placed a mine at " + At(body.transform.position));
            Frame();
        }

        private void Move(string[] w)
        {
            GameObject body = Living(w[1]);
            // Only x and z are taken, each from -100 to 100; the height stays as it is, so "move
            // Ann 5 -3" goes to (5, y, -3).
            Vector3 to = new Vector3(Number(w[2], -100f, 100f), body.transform.position.y, Number(w[3], -100f, 100f));
            Act(() => Lobby.MoveTo(w[1], to));
        }

        private void Press(string key)
        {
            // Enum.TryParse also accepts numbers and comma lists; IsDefined drops values that are
            // not a single key, and the int check refuses bare numbers even when they match a key,
            // so only key names pass.
            if (!Enum.TryParse(key, true, out KeyCode code) || !Enum.IsDefined(code) || int.TryParse(key, out _))
            {
                throw new BadInput("no key named '" + key + "' (e.g. F6, R)");
            }
            Host.Press(code);
            Frame();
        }

        // "Section.Key VALUE": the longest setting name the text starts with; the rest is the value.
        private void Set(string text)
        {
            // Picks the longest setting name that the text starts with and that is followed by a
            // space. "General.Kills To Win 3" therefore selects "General.Kills To Win" even if a
            // shorter name also matches, and a name with no value after it never matches.
            string found = null;
            ConfigEntryBase entry = null;
            foreach (KeyValuePair<ConfigDefinition, ConfigEntryBase> pair in _plugin.Config)
            {
                string name = pair.Key.Section + "." + pair.Key.Key;
                if (text.StartsWith(name + " ", StringComparison.OrdinalIgnoreCase) && (found == null || name.Length > found.Length))
                {
                    found = name;
                    entry = pair.Value;
                }
            }
            if (entry == null)
            {
                throw new BadInput("no setting at the start of '" + text + "' (Section.Key VALUE, e.g. General.Kills To Win 3)");
            }
            string value = text.Substring(found.Length).Trim();
            Type type = entry.SettingType;
            // Checks bool, int, float and enum values with invariant culture before storing; other
            // types go straight to SetSerializedValue.
            if (type == typeof(bool) ? !bool.TryParse(value, out _)
                : type == typeof(int) ? !int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out _)
                : type == typeof(float) ? !float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out _)
                : type.IsEnum && !Enum.TryParse(type, value, true, out _))
            {
                throw new BadInput("'" + value + "' is not a valid " + type.Name + " for " + found);
            }
            entry.SetSerializedValue(value);
            // Prints the value read back from the entry, in its stored form.
            Console.WriteLine(found + " = " + entry.GetSerializedValue());
            Frame();
        }

        private void Wait(float seconds)
        {
            // Rounds to whole frames: 0.5 s gives 30 frames, while 0.008 s gives 0.48, which
            // rounds to no frame at all.
            for (int i = (int)Math.Round(seconds / Step); i > 0; i--)
            {
                Frame();
            }
        }

        // What this peer's player sees.
        private void Screen()
        {
            // Searches the plugin's children including inactive ones, but the board counts as
            // shown only when it is active in the hierarchy.
            TextMeshProUGUI board = _plugin.GetComponentsInChildren<TextMeshProUGUI>(true).FirstOrDefault(t => t.name == "DeathmatchText");
            Console.WriteLine("scoreboard:" + (board != null && board.gameObject.activeInHierarchy
                ? "\n  " + Plain(board.text).Replace("\n", "\n  ") : " hidden"));
            Console.WriteLine("heal flash: " + Seen(Canvas("Deathmatch Heal Flash").enabled, _healSeenAt, null));
            Console.WriteLine("reward icon: " + Seen(Canvas("Deathmatch Reward Feedback").enabled, _rewardSeenAt, _rewardCue));

            List<string> outlined = new List<string>(), revealed = new List<string>();
            foreach (ClientInstance client in Clients())
            {
                GameObject body = Lobby.Body(client.PlayerName);
                // A player counts as outlined when any renderer under their hidden-for-self parts
                // carries the red outline.
                if (body != null && Renderers(body).Any(Outlined))
                {
                    outlined.Add(client.PlayerName);
                }
            }
            Camera camera = OwnCamera();
            // Every renderer drawn by any command buffer on the own camera, at any camera event,
            // that belongs to a player names that player once.
            foreach (CameraEvent when in Enum.GetValues<CameraEvent>())
            {
                foreach (CommandBuffer buffer in camera != null ? camera.GetCommandBuffers(when) : new CommandBuffer[0])
                {
                    foreach (CommandBuffer.Draw draw in buffer.Draws)
                    {
                        PlayerValues values = draw.renderer != null ? draw.renderer.GetComponentInParent<PlayerValues>() : null;
                        string name = values != null && values.playerClient != null ? values.playerClient.PlayerName : null;
                        if (name != null && !revealed.Contains(name))
                        {
                            revealed.Add(name);
                        }
                    }
                }
            }
            Console.WriteLine("outlined red: " + List(outlined));
            Console.WriteLine("hidden parts revealed: " + List(revealed));
            List<string> heads = new List<string>();
            foreach (GameObject head in Bounties())
            {
                // A head counts as blinking when it ended some frame hidden within the last 0.5 s
                // of unscaled time, even if it is shown now.
                bool blinking = _bountyHiddenAt.TryGetValue(head.GetInstanceID(), out float hidden) && Time.unscaledTime - hidden < 0.5f;
                heads.Add("at " + At(head.transform.position) + " " + (head.activeSelf ? "shown" : "hidden") + (blinking ? ", blinking" : ""));
            }
            Console.WriteLine("bounty heads: " + List(heads));
            GameObject own = ClientInstance.Instance != null ? Lobby.Body(ClientInstance.Instance.PlayerName) : null;
            Console.WriteLine("held weapons: " + (own != null && own.activeSelf ? Hands(own) : "none (no living body)"));
        }

        private void Players()
        {
            foreach (ClientInstance client in Clients())
            {
                GameObject body = Lobby.Body(client.PlayerName);
                PlayerHealth health = body != null ? body.GetComponent<PlayerHealth>() : null;
                // "no body" covers both a missing body and a body without PlayerHealth.
                string state = health == null ? "no body"
                    : At(body.transform.position) + ", " + Hp(health.health * 25f) + " HP, " + (health.isKilled ? "dead" : "alive") + ", holds " + Hands(body);
                Console.WriteLine("  " + client.PlayerName + (client == ClientInstance.Instance ? " (you)" : "") + ": " + state);
            }
        }

        // One frame at the fixed step, then what showed during it is noted and new chat lines printed.
        private void Frame()
        {
            // Only the state at the end of each frame is sampled, so a canvas switched on and off
            // within one frame is not recorded.
            Host.Frame(Step);
            if (Canvas("Deathmatch Heal Flash").enabled)
            {
                _healSeenAt = Time.unscaledTime;
            }
            Canvas reward = Canvas("Deathmatch Reward Feedback");
            if (reward.enabled)
            {
                _rewardSeenAt = Time.unscaledTime;
                Sprite icon = reward.GetComponentInChildren<Image>(true).sprite;
                // "?" when the Image has no sprite.
                _rewardCue = icon != null ? icon.name.Replace("Deathmatch ", "") : "?";
            }
            foreach (GameObject head in Bounties())
            {
                if (!head.activeSelf)
                {
                    // Rewritten on every frame the head ends hidden, so the time kept is that of
                    // the latest hidden frame.
                    _bountyHiddenAt[head.GetInstanceID()] = Time.unscaledTime;
                }
            }
            Chat();
        }

        private void Act(Action action)
        {
            // If the action throws, no frame runs.
            action();
            Frame();
        }

        // Chat lines with their rich-text tags stripped.
        private void Chat()
        {
            // Without a MatchLogs instance nothing prints and the cursor stays put; if the list
            // becomes shorter than the cursor, nothing prints until it grows past it again.
            List<string> lines = MatchLogs.Instance != null ? MatchLogs.Instance.lines : new List<string>();
            for (; _chatShown < lines.Count; _chatShown++)
            {
                Console.WriteLine("[chat] " + Plain(lines[_chatShown]));
            }
        }

        private Canvas Canvas(string name)
        {
            // The canvas is looked up by name among the plugin object's children.
            return _plugin.transform.Find(name).GetComponent<Canvas>();
        }

        private static string Seen(bool now, float seenAt, string what)
        {
            string label = what != null ? what + " " : "";
            // Three results. "shows" while enabled, "none" if it never showed, otherwise the age,
            // so seenAt 10.0 at time 12.34 gives "none now (last shown 2.3 s ago)".
            return now ? label + "shows" : seenAt < 0f ? "none" : "none now (" + label + "last shown "
                + (Time.unscaledTime - seenAt).ToString("0.0", CultureInfo.InvariantCulture) + " s ago)";
        }

        private static IEnumerable<GameObject> Bounties()
        {
            // Includes inactive objects, so hidden heads are found too.
            return UnityEngine.Object.FindObjectsOfType<GameObject>(true).Where(go => go.name == "Deathmatch Ace Bounty");
        }

        private static IEnumerable<ClientInstance> Clients()
        {
            // A null-free snapshot sorted by PlayerId, so listings keep join order.
            return ClientInstance.playerInstances.Values.Where(c => c != null).OrderBy(c => c.PlayerId).ToList();
        }

        private static Camera OwnCamera()
        {
            GameObject own = ClientInstance.Instance != null ? Lobby.Body(ClientInstance.Instance.PlayerName) : null;
            FirstPersonController controller = own != null ? own.GetComponent<FirstPersonController>() : null;
            // Falls back to Camera.main when there is no own body or its controller has no camera.
            return controller != null && controller.playerCamera != null ? controller.playerCamera : Camera.main;
        }

        private static IEnumerable<Renderer> Renderers(GameObject body)
        {
            PlayerSetup setup = body.GetComponent<PlayerSetup>();
            // Includes inactive renderers under each listed part and skips null parts.
            return setup.gameObjectsToDisableForMe.Where(part => part != null).SelectMany(part => part.GetComponentsInChildren<Renderer>(true));
        }

        private static bool Outlined(Renderer renderer)
        {
            MaterialPropertyBlock block = new MaterialPropertyBlock();
            renderer.GetPropertyBlock(block);
            Color color = block.GetColor("_ASEOutlineColor");
            // Near-pure red: width above 0, red above 0.9, green and blue below 0.1, and alpha
            // above 0.
            return block.GetFloat("_ASEOutlineWidth") > 0f && color.r > 0.9f && color.g < 0.1f && color.b < 0.1f && color.a > 0f;
        }

        private static string Hands(GameObject body)
        {
            PlayerPickup hands = body.GetComponent<PlayerPickup>();
            return "right " + Held(hands.objInHand) + ", left " + Held(hands.objInLeftHand);
        }

        private static string Held(GameObject item)
        {
            Weapon weapon = item != null ? item.GetComponent<Weapon>() : null;
            // "-" for an empty hand; "(current/max)" is added only for weapons that need ammo.
            return item == null ? "-" : Name(item) + (weapon != null && weapon.needsAmmo ? " (" + weapon.currentAmmo + "/" + weapon.maxAmmo + ")" : "");
        }

        private static string Name(GameObject item)
        {
            // Drops the 7-character "(Clone)" suffix, so "Glock(Clone)" prints as "Glock".
            return item.name.EndsWith("(Clone)") ? item.name.Substring(0, item.name.Length - 7) : item.name;
        }

        private static ClientInstance Player(string name)
        {
            return Lobby.Player(name) ?? throw new BadInput("no player named '" + name + "'");
        }

        private static GameObject Body(string name)
        {
            Player(name);
            // The player is checked first, so an unknown name gets the "no player" message rather
            // than "no body".
            return Lobby.Body(name) ?? throw new BadInput(name + " has no body yet (start the round)");
        }

        private static GameObject Living(string name)
        {
            GameObject body = Body(name);
            // Living implies Body, and Body implies Player, so one call covers all three checks.
            return body.GetComponent<PlayerHealth>().isKilled ? throw new BadInput(name + " is dead") : body;
        }

        private static string[] Args(string[] w, int min, int max)
        {
            // Counts the words after the command, so "fire Ann aim" has 2 arguments and fits 1 to
            // 3.
            if (w.Length - 1 < min || w.Length - 1 > max)
            {
                throw new BadInput(w[0] + " takes " + (min == max ? min.ToString() : min + " to " + max) + " argument(s), got " + (w.Length - 1));
            }
            return w;
        }

        private static float Number(string text, float min, float max)
        {
            // Invariant culture, so "1.5" always reads as one and a half; both bounds are
            // inclusive.
            if (!float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out float value) || value < min || value > max)
            {
                throw new BadInput("'" + text + "' is not a number from " + min + " to " + max);
            }
            return value;
        }

        private static string Plain(string text)
        {
            // Removes anything from "<" to ">", so "<b>Ann</b> won" becomes "Ann won"; null gives
            // an empty string.
            return Regex.Replace(text ?? "", "<[^>]*>", "");
        }

        private static string List(List<string> items)
        {
            return items.Count > 0 ? string.Join("; ", items) : "none";
        }

        private static string Hp(float hp)
        {
            // At most one decimal: 87.5 stays "87.5", 100 prints "100", and 33.33 prints "33.3".
            return hp.ToString("0.#", CultureInfo.InvariantCulture);
        }

        private static string At(Vector3 p)
        {
            // One decimal per axis, for example "(1.0, 0.0, -2.5)".
            return string.Format(CultureInfo.InvariantCulture, "({0:0.0}, {1:0.0}, {2:0.0})", p.x, p.y, p.z);
        }
    }
}
