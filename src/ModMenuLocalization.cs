/*
 * Translates this plugin's configuration entries shown in another plugin's option menu, which is
 * found only by reflection. Names, section headings and descriptions switch to Chinese or Spanish
 * based on the Localization flags; otherwise they stay English, with a few keys renamed. Apply
 * runs once. It patches the menu's Name, Section and Description getters, the option list panel
 * and the info panel with Harmony. Each info panel gets a DeathmatchOptionInfo component that
 * records the entry and text fields it shows. A Language change then calls RefreshMenus, which
 * rewrites text that is already on screen. NativeDeathHook chooses which GameManager death RPC
 * handler to prefix, and compares a take-generation counter.
 */
using System;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using FishNet.Connection;
using FishNet.Managing.Scened;
using FishNet.Object;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.EventSystems;
using UnityEngine.Rendering;
using UnityEngine.UI;
using TMPro;
using MyceliumNetworking;
using Steamworks;
using UnityEngine.InputSystem;

namespace StraftatDeathmatch
{
    /// <summary>
    /// Every member is static and is filled in by Apply. A reflection handle that cannot be
    /// resolved stays null, and each use checks it first, so the menu simply keeps its own text.
    /// </summary>
    internal static class ModMenuLocalization
    {
        /// <summary>
        /// Chinese display names, looked up by DisplayName. The keys are both config entry keys and
        /// section names in one table, so they must match Definition.Key or Definition.Section
        /// exactly, including case.
        /// </summary>
        private static readonly Dictionary<string, string> Names = new Dictionary<string, string> {
            ["General"] = "常规",
            ["Spawning"] = "复活",
            ["Cleanup"] = "清理",
            ["Loadout"] = "武器",
            ["HUD"] = "界面",
            ["Debug"] = "调试",
            ["Balance"] = "奖励与补偿",
            ["Localization"] = "语言",
            ["Enabled"] = "启用死亡竞赛",
            ["Kills To Win"] = "获胜积分",
            ["Time Limit Minutes"] = "时间限制（分钟）",
            ["Respawn Delay"] = "复活等待（秒）",
            ["Min Enemy Spawn Distance"] = "复活点与敌人的最小距离",
            ["Avoid Enemy Line Of Sight"] = "避开敌人视线",
            ["Spawn Jitter"] = "复活位置随机偏移",
            ["Cleanup Items On Death"] = "死亡时清理手持物品",
            ["Cleanup Mines On Death"] = "死亡时清理地雷",
            ["Remove Damage Zones"] = "关闭地图伤害区域",
            ["Restore Loadout On Respawn"] = "复活时恢复武器",
            ["Default Weapon"] = "默认武器",
            ["Excluded Weapon Classes"] = "不恢复的武器类别",
            ["Excluded Weapons"] = "不恢复的武器",
            ["Show Scoreboard"] = "显示积分榜",
            ["Kill Feed In Chat"] = "每次击杀播报积分",
            ["Kill Self Shortcut"] = "自杀测试快捷键",
            ["Revenge Reward"] = "复仇奖励",
            ["Ace Shutdown"] = "高手规则",
            ["Underdog Bonus"] = "追分补偿",
            ["Language"] = "显示语言",
            ["Reload Rebalance"] = "换弹平衡",
            ["Heal On Kill"] = "击杀回血",
            ["Last Hit Credit Seconds"] = "无击杀者死亡归属（秒）",
            ["Allow Kill Self"] = "允许自杀键"
        };

        /// <summary>
        /// Chinese descriptions, keyed by entry key only. An entry missing from this table shows
        /// the description from its own ConfigDescription.
        /// </summary>
        private static readonly Dictionary<string, string> Descriptions = new Dictionary<string, string> {
            ["Enabled"] = "启用死亡竞赛。玩法参数以房主设置为准。",
            ["Kills To Win"] = "达到此积分获胜，包含复仇奖励和拾取高手赏金的积分。",
            ["Time Limit Minutes"] = "0 表示不限时。时间到后积分最高者获胜；榜首并列时进入加时，直到有人独占榜首。",
            ["Respawn Delay"] = "死亡后等待多少秒复活。",
            ["Min Enemy Spawn Distance"] = "存在其他可用位置时，避开距离存活敌人过近的复活点。",
            ["Avoid Enemy Line Of Sight"] = "优先选择双方都看不到彼此的复活点，随机偏移后重新检查；没有遮蔽位置时，降低暴露程度并尽量背向可见敌人。",
            ["Spawn Jitter"] = "复活点周围的随机偏移距离（米）；0 表示不偏移。",
            ["Cleanup Items On Death"] = "死亡时移除手中的物品，避免掉落堆积。",
            ["Cleanup Mines On Death"] = "死亡时移除该玩家放置的地雷和阔剑地雷。",
            ["Remove Damage Zones"] = "关闭地图伤害区域，便于持续交战。",
            ["Restore Loadout On Respawn"] = "复活时恢复死亡前的武器。在地图武器点换枪后，将恢复新武器。",
            ["Default Weapon"] = "空手死亡后获得的武器预制体名称。Gun 为手枪；留空则不给武器。名称必须保留英文。",
            ["Excluded Weapon Classes"] = "逗号分隔的武器组件类别。DualLauncher 包含手榴弹和发射器；名称必须保留英文。",
            ["Excluded Weapons"] = "逗号分隔的不恢复武器预制体名称，必须保留英文。",
            ["Show Scoreboard"] = "显示积分、击杀、死亡、高手和追分补偿状态。",
            ["Kill Feed In Chat"] = "每次击杀都播报当前积分。关闭此项不影响复仇和高手事件播报。",
            ["Kill Self Shortcut"] = "房主开启「允许自杀键」时，按此键杀死自己的角色以测试复活。自杀本身不计分；若在「无击杀者死亡归属」时限内被人打中或推过，算作对方击杀。",
            ["Allow Kill Self"] = "房主测试规则：允许所有玩家按自杀快捷键（默认 F6）杀死自己并复活。默认关闭，正常对局中无法使用。",
            ["Revenge Reward"] = "同一对手三次击杀你且未被你反杀，即成为仇人，仅你能看到他被掩体遮挡部分的暗红色轻微闪光，直接可见部分不染色。复仇额外加 1 分；同时终结高手时只掉一枚争夺赏金。与第三人的交战不打断。",
            ["Ace Shutdown"] = "三连杀，或独占榜首且领先第二名至少 5 分，即为高手：红框不穿墙，击杀不回血（含晋升当次）。被他人击杀掉一枚 +1 分金头；按死前身份判断。两个条件都不满足才解除。金头全图透视，光晕随距离增大，安全落点，25 秒后闪烁、30 秒消失。",
            ["Heal On Kill"] = "普通玩家击杀回复 25 血，上限 100，实际回血时本人屏幕边缘闪浅绿光。高手不回血，包括晋升当次击杀。不补回已消耗的追分额外血量；拾取赏金不回血。",
            ["Last Hit Credit Seconds"] = "掉下虚空、死在伤害区、自杀等没有击杀者的死亡，算作这段时间内最后一个打中或推过他的玩家的击杀。0 表示关闭。",
            ["Reload Rebalance"] = "可选房主规则，默认关闭，下张地图生效。32 种武器采用无限备弹与换弹预设，禁止双持。Bayshore、ELEPHANT、Blank State 保留原版弹药、换弹和模型表现。Webley/G11 弹匣至少三发才可开镜点射，剩一两发可不开镜单发或手动换弹。运行时自动停用独立 Reload Balance，不修改其文件或配置。所有玩家需使用 1.4.2。",
            ["Underdog Bonus"] = "落后榜首至少 5 分，获得 +25 血和 +20% 移速，积分榜标示。已消耗的额外血量不会因分差变化补满。可与高手身份同时存在。",
            ["Language"] = "本机界面和播报语言：en 为英文（默认），zh-CN 为简体中文，es 为西班牙语，Auto 跟随系统。菜单名称、说明和界面立即切换，新播报使用所选语言。"
        };

        /// <summary>
        /// Spanish display names, with the same key set as Names, so switching language covers the
        /// same entries and sections.
        /// </summary>
        private static readonly Dictionary<string, string> SpanishNames = new Dictionary<string, string> {
            ["General"] = "General",
            ["Spawning"] = "Reaparición",
            ["Cleanup"] = "Limpieza",
            ["Loadout"] = "Armamento",
            ["HUD"] = "Interfaz",
            ["Debug"] = "Depuración",
            ["Balance"] = "Recompensas y ayudas",
            ["Localization"] = "Idioma",
            ["Enabled"] = "Activar todos contra todos",
            ["Kills To Win"] = "Puntos para ganar",
            ["Time Limit Minutes"] = "Límite de tiempo (min)",
            ["Respawn Delay"] = "Espera para reaparecer (s)",
            ["Min Enemy Spawn Distance"] = "Distancia mínima a enemigos",
            ["Avoid Enemy Line Of Sight"] = "Evitar la vista de enemigos",
            ["Spawn Jitter"] = "Variación de posición al reaparecer",
            ["Cleanup Items On Death"] = "Eliminar objetos al morir",
            ["Cleanup Mines On Death"] = "Eliminar minas al morir",
            ["Remove Damage Zones"] = "Desactivar zonas de daño",
            ["Restore Loadout On Respawn"] = "Recuperar armas al reaparecer",
            ["Default Weapon"] = "Arma predeterminada",
            ["Excluded Weapon Classes"] = "Clases de armas excluidas",
            ["Excluded Weapons"] = "Armas excluidas",
            ["Show Scoreboard"] = "Mostrar marcador",
            ["Kill Feed In Chat"] = "Anunciar puntos por cada baja",
            ["Kill Self Shortcut"] = "Tecla para suicidarse (prueba)",
            ["Revenge Reward"] = "Recompensa por venganza",
            ["Ace Shutdown"] = "Reglas de ases",
            ["Underdog Bonus"] = "Ayuda para remontar",
            ["Language"] = "Idioma de la interfaz",
            ["Reload Rebalance"] = "Reequilibrio de recarga",
            ["Heal On Kill"] = "Curación por baja",
            ["Last Hit Credit Seconds"] = "Crédito al último atacante (s)",
            ["Allow Kill Self"] = "Permitir tecla de suicidio"
        };

        /// <summary>
        /// Spanish descriptions. A missing key falls back to the entry's own description, as with
        /// the Chinese table.
        /// </summary>
        private static readonly Dictionary<string, string> SpanishDescriptions = new Dictionary<string, string> {
            ["Enabled"] = "Activa el modo todos contra todos. La configuración del anfitrión determina las reglas de la partida.",
            ["Kills To Win"] = "Puntos necesarios para ganar, incluidos los puntos por venganza y por recoger recompensas de ases.",
            ["Time Limit Minutes"] = "0 significa sin límite. Al agotarse el tiempo gana quien tenga más puntos. Si hay empate en cabeza, se juega una prórroga hasta que alguien lidere en solitario.",
            ["Respawn Delay"] = "Segundos de espera antes de reaparecer tras morir.",
            ["Min Enemy Spawn Distance"] = "Si existen alternativas, evita los puntos de reaparición demasiado cercanos a enemigos vivos.",
            ["Avoid Enemy Line Of Sight"] = "Prioriza posiciones que bloqueen la visión en ambos sentidos, incluso tras el desplazamiento aleatorio. Si no hay cobertura, reduce la exposición y orienta al jugador lejos de enemigos visibles.",
            ["Spawn Jitter"] = "Desplazamiento aleatorio en metros alrededor del punto de reaparición. 0 desactiva el desplazamiento.",
            ["Cleanup Items On Death"] = "Elimina los objetos que el jugador llevaba en las manos al morir, en lugar de dejarlos en el suelo.",
            ["Cleanup Mines On Death"] = "Al morir, elimina las minas y las minas Claymore colocadas por ese jugador.",
            ["Remove Damage Zones"] = "Desactiva las zonas de daño del mapa para facilitar el combate continuo.",
            ["Restore Loadout On Respawn"] = "Recupera las armas que llevabas al morir. Si cambias de arma en el mapa, recuperarás la nueva al reaparecer.",
            ["Default Weapon"] = "Nombre del prefab del arma que recibe quien muere sin armas. Gun es la pistola. Vacío significa ninguna. Mantén los identificadores en inglés.",
            ["Excluded Weapon Classes"] = "Clases de componentes de armas que no se recuperan, separadas por comas. DualLauncher incluye granadas y lanzadores. Mantén los identificadores en inglés.",
            ["Excluded Weapons"] = "Nombres de prefabs de armas que no se recuperan, separados por comas. Mantén los identificadores en inglés.",
            ["Show Scoreboard"] = "Muestra puntos, bajas, muertes, ases y jugadores con ayuda para remontar.",
            ["Kill Feed In Chat"] = "Anuncia la puntuación tras cada baja. Desactivarlo no oculta los anuncios de venganza o de ases.",
            ["Kill Self Shortcut"] = "Si el anfitrión activa «Permitir tecla de suicidio», mata a tu personaje para probar la reaparición. El suicidio no da puntos; si alguien te golpeó o empujó dentro del plazo de «Crédito al último atacante», cuenta como su baja.",
            ["Allow Kill Self"] = "Regla del anfitrión para pruebas: permite a todos pulsar la tecla de suicidio (F6 por defecto) para morir y reaparecer. Desactivada por defecto, así que no se puede usar en partidas normales.",
            ["Revenge Reward"] = "Un rival que te elimina tres veces sin que tú lo elimines se convierte en tu enemigo jurado. Solo tú ves un pulso rojo tenue en las partes ocultas tras cobertura; las partes visibles no se tiñen. Vengarte da +1 punto; contra un as solo deja una recompensa disputable. Los combates con terceros no interrumpen la cadena.",
            ["Ace Shutdown"] = "Tres bajas en una vida, o liderar en solitario con al menos 5 puntos de ventaja sobre el segundo, te convierten en as: contorno rojo sin visión a través de paredes y sin curación por baja, incluida la de ascenso. Al morir a manos de otro jugador dejas una sola cabeza de +1 punto según tu estado previo a la baja. Dejas de ser as solo si no cumples ninguna condición. La cabeza se ve a través de paredes, con halo que crece con la distancia y posición segura; parpadea a los 25 s y desaparece a los 30 s.",
            ["Heal On Kill"] = "Los jugadores que no sean ases recuperan 25 de vida por baja, hasta 100, con un destello verde privado. Los ases no se curan, incluida la baja de ascenso. No repone la vida extra consumida; recoger recompensas no cura.",
            ["Last Hit Credit Seconds"] = "Las caídas, las zonas de daño y los suicidios sin asesino cuentan como baja del último jugador que golpeó o empujó a la víctima en estos segundos. 0 lo desactiva.",
            ["Reload Rebalance"] = "Regla opcional del anfitrión, desactivada por defecto; cambios en el siguiente mapa. 32 armas con reserva infinita y recarga, sin doble arma. Bayshore, Elephant y Blank State conservan munición, recarga y aspecto originales. Webley/G11 requieren 3 balas para ráfagas al apuntar; con 1–2 puedes disparar sin apuntar o recargar. Reload Balance independiente se desactiva durante la sesión sin modificar sus archivos ni configuración. Todos necesitan 1.4.2.",
            ["Underdog Bonus"] = "Estar al menos 5 puntos por detrás del líder da +25 de vida y +20% de velocidad, indicados en el marcador. Los cambios de puntuación no reponen la vida extra consumida. Compatible con ser as.",
            ["Language"] = "Idioma local: en para inglés (predeterminado), zh-CN para chino simplificado, es para español y Auto para seguir el sistema. Los nombres, las descripciones y la interfaz cambian al instante; los nuevos anuncios usan el idioma elegido."
        };

        /// <summary>
        /// The Option.BaseEntry property that maps a menu option back to its BepInEx entry. While
        /// it is null, Entry returns null and every postfix leaves the menu text unchanged.
        /// </summary>
        private static PropertyInfo _baseEntry;
        private static Type _panelType;
        private static Type _listItem;
        private static Type _valueController;
        /// <summary>
        /// The list panel's m_optionCache field, read as a dictionary from plugin GUID to the row
        /// GameObjects built for that plugin.
        /// </summary>
        private static FieldInfo _optionCache;
        /// <summary>
        /// The field on a value controller that holds the option that row edits. It is used to tell
        /// which config entry a row belongs to.
        /// </summary>
        private static FieldInfo _sourceOption;
        /// <summary>
        /// The nameText field taken from the list item type. RefreshPanel reads it from plain list
        /// items, which are section headings, and from value-controller rows alike.
        /// </summary>
        private static FieldInfo _rowName;
        private static FieldInfo _infoName;
        private static FieldInfo _infoCategory;
        private static FieldInfo _infoDescription;
        /// <summary>
        /// Makes Warn log only the first text-update failure in the process, so a postfix that
        /// fails on every getter call does not flood the log.
        /// </summary>
        private static bool _warned;

        /// <summary>
        /// Chinese wins when both flags are set. Null means English, and DisplayName then uses its
        /// built-in renames or the raw key.
        /// </summary>
        private static Dictionary<string, string> ActiveNames =>
            Localization.Chinese ? Names : Localization.Spanish ? SpanishNames : null;
        private static Dictionary<string, string> ActiveDescriptions =>
            Localization.Chinese ? Descriptions : Localization.Spanish ? SpanishDescriptions : null;

        /// <summary>
        /// Call once, after the plugin's config entries exist. Each call would add another set of
        /// patches and another SettingChanged handler. An exception thrown midway keeps the patches
        /// already applied and skips the later steps.
        /// </summary>
        public static void Apply()
        {
            try {
                Type option = AccessTools.TypeByName("ModMenu.Options.Option");
                _baseEntry = option != null ? AccessTools.Property(option, "BaseEntry") : null;
                // Without BaseEntry no option can be matched to an entry, so nothing is patched,
                // and no warning is logged.
                if (_baseEntry == null) return;
                Type customisation = AccessTools.TypeByName("ModMenu.Api.ModMenuCustomisation");
                MethodInfo hideEntry = customisation != null ? AccessTools.Method(customisation, "HideEntry") : null;
                // Removes the kill-self shortcut and the three spawn-placement entries from the
                // menu by calling the static HideEntry on each one. If HideEntry is absent, they
                // stay visible.
                if (hideEntry != null) foreach (ConfigEntryBase entry in new ConfigEntryBase[] {
                    DeathmatchPlugin.KillSelfShortcut, DeathmatchPlugin.MinEnemyDistance,
                    DeathmatchPlugin.AvoidLineOfSight, DeathmatchPlugin.SpawnJitter }) hideEntry.Invoke(null, new object[] { entry });
                Harmony harmony = new Harmony("com.ralrevik.straftatdeathmatch.localization");
                // The postfix is found by the name built here, for example "Name" + "Postfix"
                // gives NamePostfix. The three postfix methods must keep exactly these names.
                foreach (string name in new string[] { "Name", "Section", "Description" }) {
                    MethodInfo getter = AccessTools.PropertyGetter(option, name);
                    if (getter != null) harmony.Patch(getter, postfix: new HarmonyMethod(typeof(ModMenuLocalization), name + "Postfix"));
                }
                _panelType = AccessTools.TypeByName("ModMenu.Behaviours.OptionList.OptionListPanel");
                _listItem = AccessTools.TypeByName("ModMenu.Behaviours.OptionList.OptionListItem");
                _valueController = AccessTools.TypeByName("ModMenu.Behaviours.OptionList.ValueControllers.BoxedValueController");
                MethodInfo show = _panelType != null ? AccessTools.Method(_panelType, "ShowListFor") : null;
                _optionCache = _panelType != null ? AccessTools.Field(_panelType, "m_optionCache") : null;
                _sourceOption = _valueController != null ? AccessTools.Field(_valueController, "sourceOption") : null;
                _rowName = _listItem != null ? AccessTools.Field(_listItem, "nameText") : null;
                // All four members are required, because RefreshPanel reads each one. PrepareFonts
                // runs before ShowListFor and RefreshPanel runs after it, so the rows it relabels
                // already exist.
                if (show != null && _optionCache != null && _sourceOption != null && _rowName != null)
                    harmony.Patch(show, prefix: new HarmonyMethod(typeof(ModMenuLocalization), "PrepareFonts"), postfix: new HarmonyMethod(typeof(ModMenuLocalization), "RefreshPanel"));
                else DeathmatchPlugin.Log?.LogWarning("[Localization] Mod Menu option list changed; list labels stay untranslated.");
                Type infoPanel = AccessTools.TypeByName("ModMenu.Behaviours.OptionList.OptionInfoPanel");
                MethodInfo showInfo = infoPanel != null ? AccessTools.Method(infoPanel, "ShowInfoFor") : null;
                MethodInfo clearInfo = infoPanel != null ? AccessTools.Method(infoPanel, "ClearInfo") : null;
                _infoName = infoPanel != null ? AccessTools.Field(infoPanel, "nameText") : null;
                _infoCategory = infoPanel != null ? AccessTools.Field(infoPanel, "categoryText") : null;
                _infoDescription = infoPanel != null ? AccessTools.Field(infoPanel, "descriptionText") : null;
                // ClearInfo is patched alongside ShowInfoFor so that a cleared panel drops its
                // binding. Otherwise a later language refresh would write this plugin's text into
                // an empty or foreign panel.
                if (showInfo != null && clearInfo != null && _infoName != null && _infoCategory != null && _infoDescription != null) {
                    harmony.Patch(showInfo, postfix: new HarmonyMethod(typeof(ModMenuLocalization), "ShowInfoPostfix"));
                    harmony.Patch(clearInfo, postfix: new HarmonyMethod(typeof(ModMenuLocalization), "ClearInfoPostfix"));
                } else DeathmatchPlugin.Log?.LogWarning("[Localization] Mod Menu info panel changed; its text stays untranslated.");
                // The panels hold text set earlier, so a language change must rewrite it; the
                // getters alone only affect text the menu asks for afterwards.
                DeathmatchPlugin.Language.SettingChanged += delegate { RefreshMenus(); };
            } catch (Exception ex) { DeathmatchPlugin.Log?.LogWarning("[Localization] Mod Menu integration: " + ex.Message); }
        }

        /// <summary>
        /// Shared error sink for the patches. Harmony postfixes run inside the menu's own calls, so
        /// each one catches its exception and reports it here instead of throwing.
        /// </summary>
        private static void Warn(Exception ex)
        {
            if (_warned) return;
            _warned = true;
            DeathmatchPlugin.Log?.LogWarning("[Localization] Mod Menu text update failed: " + ex.GetType().Name + " - " + ex.Message);
        }

        /// <summary>
        /// Returns the entry only when it belongs to this plugin's ConfigFile, so options from
        /// other plugins in the same menu pass through untouched. Returns null before the plugin
        /// instance exists.
        /// </summary>
        private static ConfigEntryBase Entry(object option)
        {
            if (option == null || _baseEntry == null || DeathmatchPlugin.Instance == null) return null;
            ConfigEntryBase entry = _baseEntry.GetValue(option, null) as ConfigEntryBase;
            return entry != null && entry.ConfigFile == DeathmatchPlugin.Instance.Config ? entry : null;
        }

        /// <summary>
        /// Harmony supplies the option as __instance and the getter's return value as __result,
        /// which is replaced only for this plugin's entries.
        /// </summary>
        private static void NamePostfix(object __instance, ref string __result)
        {
            try { ConfigEntryBase entry = Entry(__instance); if (entry != null) __result = DisplayName(entry.Definition.Key); }
            catch (Exception ex) { Warn(ex); }
        }

        /// <summary>
        /// Used for both keys and section names. For example, with English active, "Kills To Win"
        /// becomes "Points To Win" and "Respawn Delay" stays "Respawn Delay". With Chinese active,
        /// both come from Names, and a key absent there falls through to the same English rules.
        /// </summary>
        private static string DisplayName(string key)
        {
            Dictionary<string, string> names = ActiveNames;
            string value;
            if (names != null && names.TryGetValue(key, out value)) return value;
            return key == "Kills To Win" ? "Points To Win" : key == "Ace Shutdown" ? "Ace Rules" :
                key == "Underdog Bonus" ? "Catch-up Assistance" : key;
        }

        /// <summary>
        /// Section headings are looked up in the same table as entry names.
        /// </summary>
        private static void SectionPostfix(object __instance, ref string __result)
        {
            try { ConfigEntryBase entry = Entry(__instance); if (entry != null) __result = DisplayName(entry.Definition.Section); }
            catch (Exception ex) { Warn(ex); }
        }

        private static void DescriptionPostfix(object __instance, ref string __result)
        {
            try { ConfigEntryBase entry = Entry(__instance); if (entry != null) __result = Description(entry); }
            catch (Exception ex) { Warn(ex); }
        }

        /// <summary>
        /// The description of the entry as declared in its ConfigDescription is the fallback, so
        /// English needs no separate table.
        /// </summary>
        private static string Description(ConfigEntryBase entry)
        {
            Dictionary<string, string> descriptions = ActiveDescriptions;
            string value;
            return descriptions != null && descriptions.TryGetValue(entry.Definition.Key, out value) ? value : entry.Description.Description;
        }

        /// <summary>
        /// Runs on every Language change. Resources.FindObjectsOfTypeAll also finds inactive
        /// objects, so menus that are closed are updated too. Info bindings are refreshed even when
        /// the list-panel handles are missing.
        /// </summary>
        private static void RefreshMenus()
        {
            try {
                if (_panelType != null && _optionCache != null && _sourceOption != null && _rowName != null)
                    foreach (UnityEngine.Object panel in Resources.FindObjectsOfTypeAll(_panelType)) RefreshPanel(panel);
                // Bindings whose Entry was cleared are skipped inside RefreshInfo.
                foreach (DeathmatchOptionInfo binding in Resources.FindObjectsOfTypeAll<DeathmatchOptionInfo>()) RefreshInfo(binding);
            } catch (Exception ex) { DeathmatchPlugin.Log?.LogWarning("[Localization] Menu refresh: " + ex.Message); }
        }

        /// <summary>
        /// Serves both as the ShowListFor postfix, where Harmony passes the panel as __instance,
        /// and as a direct call from RefreshMenus.
        /// </summary>
        private static void RefreshPanel(object __instance)
        {
            try {
                Dictionary<string, GameObject[]> cache = _optionCache.GetValue(__instance) as Dictionary<string, GameObject[]>;
                GameObject[] rows;
                // Panels that have not built rows for this plugin's GUID are left alone.
                if (cache == null || !cache.TryGetValue(DeathmatchPlugin.PluginGuid, out rows)) return;
                TMP_Text extraText = null;
                // Rows come in display order. A row without a value controller is a heading, and
                // its text field is kept in extraText until the next row. For example, with rows
                // heading, A, B, the heading gets A's translated section and B only renames
                // itself, because extraText is reset after A.
                foreach (GameObject go in rows) {
                    if (go == null) continue;
                    Component value = go.GetComponent(_valueController);
                    if (value == null) {
                        Component item = go.GetComponent(_listItem);
                        extraText = item != null ? _rowName.GetValue(item) as TMP_Text : null;
                        continue;
                    }
                    ConfigEntryBase entry = Entry(_sourceOption.GetValue(value));
                    // A row belonging to another plugin drops the pending heading, so it is never
                    // labelled from an unrelated entry.
                    if (entry == null) { extraText = null; continue; }
                    SetText(_rowName.GetValue(value) as TMP_Text, DisplayName(entry.Definition.Key));
                    if (extraText != null) SetText(extraText, DisplayName(entry.Definition.Section));
                    extraText = null;
                }
            } catch (Exception ex) { Warn(ex); }
        }

        /// <summary>
        /// The parameter must stay named option to match the patched method's parameter, because
        /// Harmony injects arguments by name.
        /// </summary>
        private static void ShowInfoPostfix(Component __instance, object option)
        {
            try {
                ConfigEntryBase entry = Entry(option);
                // A foreign or unmatched option clears the binding, so a later language change
                // does not overwrite another plugin's info text.
                if (entry == null) { ClearInfoPostfix(__instance); return; }
                // Each info panel keeps one binding component, which is reused on every later
                // ShowInfoFor.
                DeathmatchOptionInfo binding = __instance.GetComponent<DeathmatchOptionInfo>() ?? __instance.gameObject.AddComponent<DeathmatchOptionInfo>();
                binding.Entry = entry;
                binding.Title = _infoName.GetValue(__instance) as TMP_Text;
                binding.Category = _infoCategory.GetValue(__instance) as TMP_Text;
                binding.Description = _infoDescription.GetValue(__instance) as TMP_Text;
                // Keeps the category text from the first " | " onward. For example, "Loadout | X"
                // stores " | X", and RefreshInfo puts the translated section in front of it.
                // Without the marker the suffix is empty.
                string raw = binding.Category != null ? binding.Category.text : "";
                int marker = raw.IndexOf(" | ", StringComparison.Ordinal);
                binding.CategoryDetails = marker >= 0 ? raw.Substring(marker) : "";
                RefreshInfo(binding);
            } catch (Exception ex) { Warn(ex); }
        }

        /// <summary>
        /// Clearing Entry is enough: RefreshInfo then skips this panel until ShowInfoFor binds a
        /// new entry.
        /// </summary>
        private static void ClearInfoPostfix(Component __instance)
        {
            try { DeathmatchOptionInfo binding = __instance.GetComponent<DeathmatchOptionInfo>(); if (binding != null) binding.Entry = null; }
            catch (Exception ex) { Warn(ex); }
        }

        /// <summary>
        /// Rewrites title, category and description from the bound entry using the active language.
        /// It is called when the panel is shown and again on each language change.
        /// </summary>
        private static void RefreshInfo(DeathmatchOptionInfo binding)
        {
            if (binding.Entry == null) return;
            SetText(binding.Title, DisplayName(binding.Entry.Definition.Key));
            SetText(binding.Category, DisplayName(binding.Entry.Definition.Section) + binding.CategoryDetails);
            SetText(binding.Description, Description(binding.Entry));
        }

        /// <summary>
        /// ChineseFont.Attach is called on the field before every assignment. A null field, as when
        /// reflection found no text component, is ignored.
        /// </summary>
        private static void SetText(TMP_Text text, string value)
        {
            if (text == null) return;
            ChineseFont.Attach(text);
            text.text = value;
        }

        /// <summary>
        /// The ShowListFor prefix. It calls ChineseFont.Attach on every TMP_Text, inactive ones
        /// included, before the list panel shows its rows.
        /// </summary>
        private static void PrepareFonts()
        {
            try { foreach (TMP_Text text in Resources.FindObjectsOfTypeAll<TMP_Text>()) ChineseFont.Attach(text); }
            catch (Exception ex) { Warn(ex); }
        }
    }

    /// <summary>
    /// Added to an info panel to record which of this plugin's entries it shows and which text
    /// components to rewrite. A null Entry means the panel currently shows nothing from this
    /// plugin.
    /// </summary>
    internal sealed class DeathmatchOptionInfo : MonoBehaviour
    {
        internal ConfigEntryBase Entry;
        internal TMP_Text Title, Category, Description;
        /// <summary>
        /// The category suffix from the menu's own text, starting at " | ". It is preserved across
        /// language refreshes.
        /// </summary>
        internal string CategoryDetails;
    }

    internal static class NativeDeathHook
    {
        /// <summary>
        /// GameManager's currentTakeGeneration field, resolved once. It is null when the field does
        /// not exist.
        /// </summary>
        private static readonly System.Reflection.FieldInfo Generation =
            AccessTools.Field(typeof(GameManager), "currentTakeGeneration");

        /// <summary>
        /// Prefixes exactly one PlayerDied RPC handler. The (int, uint) handler is preferred and
        /// uses generationPrefix. The int-only handler is the fallback and uses legacyPrefix. Both
        /// prefix names are looked up on callbacks. Unlike the menu code, failures are thrown to
        /// the caller.
        /// </summary>
        public static void Apply(Harmony harmony, Type callbacks, string legacyPrefix, string generationPrefix)
        {
            MethodInfo iterative = AccessTools.Method(typeof(GameManager), "RpcLogic___PlayerDied_3140630784",
                new Type[] { typeof(int), typeof(uint) });
            if (iterative != null) {
                // The generation path requires a uint generation field, because IsCurrent unboxes
                // the field value straight to uint.
                if (Generation == null || Generation.FieldType != typeof(uint))
                    throw new MissingFieldException("GameManager.currentTakeGeneration is unavailable.");
                harmony.Patch(iterative, prefix: new HarmonyMethod(callbacks, generationPrefix));
                return;
            }
            MethodInfo legacy = AccessTools.Method(typeof(GameManager), "RpcLogic___PlayerDied_3316948804",
                new Type[] { typeof(int) });
            // With neither handler signature present, death handling cannot be hooked at all, so
            // this throws instead of continuing silently.
            if (legacy == null) throw new MissingMethodException("No supported GameManager.PlayerDied RPC was found.");
            harmony.Patch(legacy, prefix: new HarmonyMethod(callbacks, legacyPrefix));
        }

        /// <summary>
        /// True only when the manager's current generation equals the one passed in. For example, a
        /// value of 7 compared against a field now reading 8 gives false. A null manager or a
        /// missing field also gives false.
        /// </summary>
        public static bool IsCurrent(GameManager manager, uint generation)
        {
            return manager != null && Generation != null && (uint)Generation.GetValue(manager) == generation;
        }
    }
}
