/*
 * Groups client-side helpers: an identity guard for body cleanup, language selection with
 * announcement text in three languages, and a fallback font for Chinese text.
 * LocalBodyCleanupGuard records the owner's latest PlayerSetup body and, in Allow, gathers
 * instance IDs for the source, that body, the PlayerManager's player and the settings' local
 * player, leaving the decision to LocalBodyCleanupRules. Localization resolves a language code
 * from config or the system, and every text lookup goes through Text. ChineseFont searches once
 * for a font covering a probe string, first among loaded TextMeshPro assets, then in system font
 * files loaded through a Harmony patch, and attaches the result as a fallback to text components.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using FishNet;

namespace StraftatDeathmatch
{
    internal static class LocalBodyCleanupGuard
    {
        /// <summary>
        /// GameObject of the last PlayerSetup owned by this client; once destroyed, Unity's null
        /// comparison makes Id map it to 0.
        /// </summary>
        private static UnityEngine.GameObject latestLocalBody;
        /// <summary>
        /// Limits Warn to one log line until Record succeeds again.
        /// </summary>
        private static bool warned;

        /// <summary>
        /// 0 means unknown in the rules; null or destroyed objects map to it.
        /// </summary>
        private static int Id(UnityEngine.GameObject body)
        {
            return body != null ? body.GetInstanceID() : 0;
        }

        public static void Record(PlayerSetup setup)
        {
            try
            {
                // Only owner setups are recorded, so a remote player's setup never replaces the
                // local body.
                if (setup == null || !setup.IsOwner) return;
                latestLocalBody = setup.gameObject;
                warned = false;
            }
            catch (System.Exception ex)
            {
                Warn(ex);
            }
        }

        /// <summary>
        /// Any exception yields false, so a failed identity lookup refuses the cleanup.
        /// </summary>
        public static bool Allow(FishNet.Object.NetworkBehaviour source)
        {
            try
            {
                if (source == null) return false;
                var client = ClientInstance.Instance;
                // ClientInstance, its PlayerManager or the player may each be missing; a missing
                // link gives ID 0, which the rules treat as unknown rather than as a mismatch.
                var managed = client != null ? client.GetComponent<PlayerManager>() : null;
                var current = managed != null && managed.player != null
                    ? managed.player.gameObject
                    : null;
                var settings = Settings.Instance != null ? Settings.Instance.localPlayer : null;
                return LocalBodyCleanupRules.Allow(
                    Id(source.gameObject),
                    Id(latestLocalBody),
                    Id(current),
                    settings != null ? Id(settings.gameObject) : 0,
                    source.IsOwner);
            }
            catch (System.Exception ex)
            {
                Warn(ex);
                return false;
            }
        }

        private static void Warn(System.Exception ex)
        {
            if (warned) return;
            warned = true;
            UnityEngine.Debug.LogWarning(
                "[StraftatDeathmatch] Body cleanup identity unavailable; preserving local HUD: " +
                ex.GetType().Name);
        }
    }

    internal static class LocalBodyCleanupRules
    {
        /// <summary>
        /// Every known (nonzero) identity must equal source; then at least one must match or the
        /// source must be locally owned. E.g. source 5, latest 5, managed 0, settings 7 gives false
        /// since settings disagrees; source 5 with all others 0 gives false unless owner is true.
        /// </summary>
        public static bool Allow(int source, int latest, int managed,
                                 int settings, bool owner)
        {
            // A zero source is refused even when owned.
            if (source == 0) return false;
            if ((latest != 0 && latest != source) ||
                (managed != 0 && managed != source) ||
                (settings != 0 && settings != source))
            {
                return false;
            }

            return latest == source || managed == source || settings == source || owner;
        }
    }

    internal static class Localization
    {
        public static string LanguageCode
        {
            get
            {
                // A null config entry counts as "en".
                string configured = DeathmatchPlugin.Language?.Value ?? "en";
                if (configured == "Auto")
                {
                    // Auto checks the UI culture's two-letter code first, then Unity's system
                    // language, treating every Chinese variant including Traditional as "zh-CN";
                    // anything else becomes "en".
                    string culture = System.Globalization.CultureInfo
                        .CurrentUICulture.TwoLetterISOLanguageName;
                    if (culture == "zh") return "zh-CN";
                    if (culture == "es") return "es";

                    var system = UnityEngine.Application.systemLanguage;
                    if (system == UnityEngine.SystemLanguage.Chinese ||
                        system == UnityEngine.SystemLanguage.ChineseSimplified ||
                        system == UnityEngine.SystemLanguage.ChineseTraditional)
                        return "zh-CN";
                    if (system == UnityEngine.SystemLanguage.Spanish)
                        return "es";
                    return "en";
                }

                // Explicit values other than the two supported codes, matched case-sensitively,
                // fall back to "en".
                return configured == "zh-CN" || configured == "es" ? configured : "en";
            }
        }

        public static bool Chinese => LanguageCode == "zh-CN";
        public static bool Spanish => LanguageCode == "es";

        /// <summary>
        /// LanguageCode is recomputed on every call, so a config change applies to the next string
        /// built.
        /// </summary>
        public static string Text(string en, string zh, string es)
        {
            switch (LanguageCode)
            {
                case "zh-CN": return zh;
                case "es": return es;
                default: return en;
            }
        }

        /// <summary>
        /// Angle brackets become fullwidth forms and line breaks become spaces, so a player name
        /// cannot open a rich-text tag or split a line.
        /// </summary>
        public static string SafeName(int id)
        {
            return PlayerLookup.GetName(id)
                .Replace("<", "＜")
                .Replace(">", "＞")
                .Replace('\n', ' ')
                .Replace('\r', ' ');
        }

        /// <summary>
        /// kind picks the message; actor fills the culprit slot and target the victim slot, while
        /// value is used only by "score" and "win". Both names are resolved even for kinds that
        /// show one or none, and an unknown kind returns null.
        /// </summary>
        public static string Announcement(string kind, int actor, int target, int value)
        {
            string culprit = SafeName(actor);
            string victim = SafeName(target);
            switch (kind)
            {
                case "nemesis":
                    return Text(
                        $"Bad blood: {culprit} is now {victim}'s nemesis!",
                        $"{culprit} 已成为 {victim} 的仇人！",
                        $"¡Enemistad declarada! {culprit} es ahora el enemigo jurado de {victim}.");
                case "revenge":
                    return Text(
                        $"Revenge! {culprit} defeated {victim}. Bonus +1 point!",
                        $"{culprit} 击败了仇人 {victim}，额外 +1 分！",
                        $"¡Venganza! {culprit} derrotó a {victim}. ¡+1 punto extra!");
                case "ace":
                    return Text(
                        $"{culprit} is on a 3-kill streak — an ace!",
                        $"{culprit} 达成三连杀，晋升高手！",
                        $"¡{culprit} encadena 3 bajas sin morir y se convierte en un as!");
                case "ace_score":
                    return Text(
                        $"{culprit} leads second place by at least 5 points — an ace!",
                        $"{culprit} 领先第二名至少 5 分，晋升高手！",
                        $"¡{culprit} aventaja al segundo por al menos 5 puntos y se convierte en un as!");
                case "ace_lost":
                    return Text(
                        $"{culprit} has fallen from ace status!",
                        $"{culprit} 已跌落神坛！",
                        $"¡{culprit} ha dejado de ser un as!");
                case "shutdown":
                    return Text(
                        $"Ace down! {culprit} defeated ace {victim}. Grab the golden head: +1 point!",
                        $"{culprit} 终结了高手 {victim}！抢到赏金者 +1 分！",
                        $"¡As eliminado! {culprit} eliminó al as {victim}. ¡Recoge la cabeza dorada: +1 punto!");
                case "revenge_shutdown":
                    return Text(
                        $"Revenge and shutdown! {culprit} defeated ace {victim}. One golden bounty: +1 point!",
                        "复仇成功，高手陨落！抢到赏金者 +1 分！",
                        $"¡Venganza y as eliminado! {culprit} eliminó al as {victim}. ¡Una recompensa dorada: +1 punto!");
                case "bounty_claimed":
                    return Text(
                        $"Bounty claimed! {culprit} grabbed the golden head. +1 point!",
                        $"{culprit} 抢到了赏金，+1 分！",
                        $"¡Recompensa cobrada! {culprit} recogió la cabeza dorada. ¡+1 punto!");
                case "score":
                    return Text($"{culprit}: {value} points", $"{culprit}：{value} 分", $"{culprit}: {value} puntos");
                case "win":
                    return Text(
                        $"{culprit} wins the round with {value} points!",
                        $"{culprit} 以 {value} 分赢得本局！",
                        $"¡{culprit} gana la ronda con {value} puntos!");
                case "sudden_death":
                    return Text(
                        "Time is up and the lead is tied. Overtime: take the sole lead to win!",
                        "时间到，榜首并列！进入加时，独占榜首者获胜！",
                        "¡Tiempo agotado y empate en cabeza! Prórroga: gana quien se coloque en solitario en primer lugar.");
                default:
                    return null;
            }
        }
    }

    internal static class ChineseFont
    {
        /// <summary>
        /// Cached result once a font passes the probe; while set, Ensure returns it immediately.
        /// </summary>
        private static TMPro.TMP_FontAsset _fallback;
        /// <summary>
        /// The runtime Font currently being loaded; LoadOurFontFace intercepts loads only for this
        /// exact object.
        /// </summary>
        private static UnityEngine.Font _source;
        /// <summary>
        /// File path the patched load reads when asked for _source.
        /// </summary>
        private static string _fontPath;
        /// <summary>
        /// Keeps the Harmony patch from being applied more than once.
        /// </summary>
        private static bool _fontHooked;
        /// <summary>
        /// Set on the first Ensure call, so a failed search is never repeated and later calls
        /// return null.
        /// </summary>
        private static bool _attempted;
        // Characters a usable Chinese fallback font must cover.
        const string Probe = "死亡竞赛积分击杀复仇成功高手追分补偿血量移速领先第二名跌落神坛陨落额外并列时间获胜设置";

        /// <summary>
        /// Reading this runs the font search on first use.
        /// </summary>
        public static bool Available => Ensure() != null;

        public static TMPro.TMP_FontAsset Ensure()
        {
            if (_fallback != null) return _fallback;
            if (_attempted) return null;
            _attempted = true;

            foreach (TMPro.TMP_FontAsset asset in Resources.FindObjectsOfTypeAll<TMPro.TMP_FontAsset>())
            {
                // Only loaded font assets whose names start with the checked prefix, ignoring
                // case, are tried.
                if (!asset.name.StartsWith("NotoSansSC", System.StringComparison.OrdinalIgnoreCase))
                    continue;
                try
                {
                    // Multi-atlas is enabled before the probe so glyphs added by HasCharacters can
                    // spill into extra atlas textures.
                    asset.isMultiAtlasTexturesEnabled = true;
                    uint[] missing;
                    // Fallbacks are not searched and missing glyphs are added dynamically where
                    // possible; the asset qualifies only if every probe character ends up present.
                    if (asset.HasCharacters(Probe, out missing, false, true))
                    {
                        _fallback = asset;
                        // Kept across scene loads so the cached reference stays valid.
                        UnityEngine.Object.DontDestroyOnLoad(asset);
                        DeathmatchPlugin.Log?.LogInfo(
                            $"[Localization] Chinese glyph probe passed using bundled {asset.name}");
                        return asset;
                    }
                }
                catch (System.Exception ex)
                {
                    DeathmatchPlugin.Log?.LogDebug($"[Localization] Bundled font: {ex.Message}");
                }
            }

            // A Font created in code has no file behind it, so FontEngine.LoadFontFace(Font, int)
            // gets a prefix that loads _fontPath instead whenever it receives _source.
            if (!_fontHooked)
            {
                var harmony = new HarmonyLib.Harmony("com.ralrevik.straftatdeathmatch.font");
                harmony.Patch(
                    HarmonyLib.AccessTools.Method(
                        typeof(UnityEngine.TextCore.LowLevel.FontEngine),
                        "LoadFontFace", new System.Type[] { typeof(UnityEngine.Font), typeof(int) }),
                    new HarmonyLib.HarmonyMethod(typeof(ChineseFont), "LoadOurFontFace"), null);
                _fontHooked = true;
            }

            // Each candidate sets _fontPath and _source before CreateFontAsset; the first asset
            // passing the probe is kept along with its source, material and atlas textures, all
            // marked DontDestroyOnLoad.
            foreach (string path in CandidatePaths())
            {
                UnityEngine.Font source = null;
                TMPro.TMP_FontAsset asset = null;
                try
                {
                    _fontPath = path;
                    // A runtime UnityEngine.Font loads from _fontPath through the patch.
                    source = new UnityEngine.Font { name = "Deathmatch CJK source" };
                    _source = source;
                    asset = TMPro.TMP_FontAsset.CreateFontAsset(source);
                    if (asset != null && asset.HasCharacters(Probe, out uint[] missing, false, true))
                    {
                        _source = source;
                        _fallback = asset;
                        asset.name = "StraftatDeathmatch Chinese Fallback";
                        UnityEngine.Object.DontDestroyOnLoad(source);
                        UnityEngine.Object.DontDestroyOnLoad(asset);
                        if (asset.material != null) UnityEngine.Object.DontDestroyOnLoad(asset.material);
                        foreach (var texture in asset.atlasTextures)
                            if (texture != null) UnityEngine.Object.DontDestroyOnLoad(texture);

                        DeathmatchPlugin.Log?.LogInfo(
                            $"[Localization] Chinese glyph probe passed using {System.IO.Path.GetFileName(path)}");
                        return asset;
                    }
                }
                catch (System.Exception ex)
                {
                    DeathmatchPlugin.Log?.LogDebug($"[Localization] {path}: {ex.Message}");
                }
                // A failing or throwing candidate is destroyed and _source cleared, so the patch
                // stops intercepting before the next path is tried.
                if (asset != null) UnityEngine.Object.Destroy(asset);
                if (source != null) UnityEngine.Object.Destroy(source);
                _source = null;
            }

            // Reached when no candidate passes; since _attempted is already true, every later call
            // returns null without retrying.
            DeathmatchPlugin.Log?.LogWarning(
                "[Localization] No CJK font available. Install Microsoft YaHei or Noto Sans CJK SC to display Chinese.");
            return null;
        }

        /// <summary>
        /// Existing files from the Windows fonts folder come first in the fixed order listed, then
        /// OS font paths whose lowercased file names contain any listed substring, without
        /// duplicates; the result may be empty.
        /// </summary>
        private static IEnumerable<string> CandidatePaths()
        {
            var paths = new List<string>();
            string windowsFonts = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Fonts);
            foreach (string file in new[] { "msyh.ttc", "msyh.ttf", "msyhbd.ttc", "simhei.ttf", "simsun.ttc" })
            {
                string path = System.IO.Path.Combine(windowsFonts, file);
                if (System.IO.File.Exists(path)) paths.Add(path);
            }

            foreach (string path in UnityEngine.Font.GetPathsToOSFonts())
            {
                string name = System.IO.Path.GetFileName(path).ToLowerInvariant();
                if (name.Contains("notosanscjk") || name.Contains("notosanssc") ||
                    name.Contains("wqy") || name.Contains("pingfang"))
                {
                    if (!paths.Contains(path)) paths.Add(path);
                }
            }

            return paths;
        }

        /// <summary>
        /// Harmony prefix with positional arguments: __0 is the Font and __1 the point size. It
        /// returns true to run the original load for any other font; for _source it sets __result
        /// from the path overload and returns false to skip the original.
        /// </summary>
        private static bool LoadOurFontFace(
            UnityEngine.Font __0, int __1, ref UnityEngine.TextCore.LowLevel.FontEngineError __result)
        {
            if (_source == null || !ReferenceEquals(__0, _source)) return true;
            __result = UnityEngine.TextCore.LowLevel.FontEngine.LoadFontFace(_fontPath, __1);
            return false;
        }

        /// <summary>
        /// Adds the Chinese asset as a fallback of the text's font, or of the TMP default font when
        /// the text has none; if neither exists the text uses the Chinese asset directly. The
        /// fallback list lives on the shared font asset, so every text using that primary gains the
        /// fallback, and it is created when null and never holds the asset twice.
        /// </summary>
        public static void Attach(TMPro.TMP_Text text)
        {
            if (text == null) return;
            TMPro.TMP_FontAsset asset = Ensure();
            if (asset == null) return;

            TMPro.TMP_FontAsset primary = text.font ?? TMPro.TMP_Settings.defaultFontAsset;
            if (primary == null)
            {
                text.font = asset;
                return;
            }
            if (ReferenceEquals(primary, asset)) return;

            if (primary.fallbackFontAssetTable == null)
                primary.fallbackFontAssetTable = new List<TMPro.TMP_FontAsset>();
            if (!primary.fallbackFontAssetTable.Contains(asset))
                primary.fallbackFontAssetTable.Add(asset);
        }

        /// <summary>
        /// Covers all text components of the chat line prefab, inactive ones included, so lines
        /// later created from it use font assets that already carry the fallback.
        /// </summary>
        public static void PrepareLogFont()
        {
            var logs = MatchLogs.Instance;
            if (logs?.chatLinePrefab != null)
            {
                foreach (TMPro.TMP_Text text in
                         logs.chatLinePrefab.GetComponentsInChildren<TMPro.TMP_Text>(true))
                    Attach(text);
            }
        }
    }
}
