/*
 * Draws a deathmatch scoreboard overlay at the top right of the screen. Awake builds the canvas,
 * panel and text once. Update, on a quarter-second unscaled timer, decides whether the panel is
 * shown and rewrites its rich text from ScoreKeeper. The text holds the target score, time left, a
 * line per player with points, kills and deaths, ace and underdog tags, and a round-over line.
 * Labels come from Localization in three languages.
 */
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace StraftatDeathmatch
{
    public class DeathmatchHud : MonoBehaviour
    {
        /// <summary>
        /// Seconds between rebuilds, so the string is regenerated at most four times per second
        /// instead of every frame.
        /// </summary>
        private const float RefreshInterval = 0.25f;
        private GameObject _panel;
        private TextMeshProUGUI _text;
        private float _nextRefreshTime;

        private void Awake()
        {
            // Overlay canvas in the top-right corner.
            Canvas canvas = gameObject.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // A high sorting order keeps the overlay above overlay canvases with lower values.
            canvas.sortingOrder = 1000;
            CanvasScaler scaler = gameObject.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            // Scales with screen size against a 1920 by 1080 reference, so the fixed offsets and
            // font size keep their proportions at other resolutions.
            scaler.referenceResolution = new Vector2(1920f, 1080f);

            _panel = new GameObject("DeathmatchPanel");
            _panel.transform.SetParent(transform, false);
            RectTransform rect = _panel.AddComponent<RectTransform>();
            rect.anchorMin = new Vector2(1f, 1f);
            rect.anchorMax = new Vector2(1f, 1f);
            rect.pivot = new Vector2(1f, 1f);
            // Anchored and pivoted at the top-right corner, the offset moves the panel 18 units in
            // from the right and 440 down.
            rect.anchoredPosition = new Vector2(-18f, -440f);
            _panel.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0.45f);
            VerticalLayoutGroup layout = _panel.AddComponent<VerticalLayoutGroup>();
            layout.padding = new RectOffset(12, 12, 8, 8);
            layout.childAlignment = TextAnchor.UpperLeft;
            layout.childControlWidth = true;
            layout.childControlHeight = true;
            layout.childForceExpandWidth = false;
            layout.childForceExpandHeight = false;
            // The layout group and fitter size the panel to the text's preferred size, plus 12 by
            // 8 padding.
            ContentSizeFitter fitter = _panel.AddComponent<ContentSizeFitter>();
            fitter.horizontalFit = ContentSizeFitter.FitMode.PreferredSize;
            fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            GameObject textObject = new GameObject("DeathmatchText");
            textObject.transform.SetParent(_panel.transform, false);
            textObject.AddComponent<RectTransform>();
            _text = textObject.AddComponent<TextMeshProUGUI>();
            _text.fontSize = 22f;
            _text.richText = true;
            _text.enableWordWrapping = false;
            _text.alignment = TextAlignmentOptions.TopLeft;
            // Neither the text nor the panel background catches raycasts, so the overlay does not
            // block clicks.
            _text.raycastTarget = false;
            _panel.GetComponent<Image>().raycastTarget = false;
            // Starts hidden until Update confirms it should be shown.
            _panel.SetActive(false);
        }

        private void Update()
        {
            // Unscaled time keeps the refresh running even when the time scale is zero.
            if (Time.unscaledTime < _nextRefreshTime) return;
            _nextRefreshTime = Time.unscaledTime + RefreshInterval;
            // Shown only when enabled in config, the mode is active locally, the pause manager
            // exists, no main or victory menu is open, and at least one player instance is known.
            bool visible = DeathmatchPlugin.ShowScoreboard.Value
                           && ScoreKeeper.ModeActiveLocally()
                           && PauseManager.Instance != null
                           && !PauseManager.Instance.inMainMenu
                           && !PauseManager.Instance.inVictoryMenu
                           && ClientInstance.playerInstances.Count > 0;
            if (_panel.activeSelf != visible) _panel.SetActive(visible);
            if (!visible) return;
            ChineseFont.Attach(_text);
            _text.text = BuildText();
        }

        private static string BuildText()
        {
            StringBuilder builder = new StringBuilder();
            builder.Append("<b><color=#FF4040>")
                .Append(Localization.Text("DEATHMATCH", "死亡竞赛", "TODOS CONTRA TODOS"))
                .Append("</color></b>  ")
                .Append("<color=#AAAAAA>")
                .Append(Localization.Text("Target: ", "目标：", "Meta: "))
                .Append(ScoreKeeper.EffectiveKillsToWin)
                .Append(Localization.Text(" pts", " 分", " pts"))
                .Append("</color>");
            int secondsLeft = ScoreKeeper.SecondsLeft;
            // A negative SecondsLeft hides the timer. Example: 125 prints as 2:05.
            if (secondsLeft >= 0)
                builder.Append("  <color=#AAAAAA>-  ")
                    .Append(secondsLeft / 60).Append(':').Append((secondsLeft % 60).ToString("00"))
                    .Append("</color>");

            int local = PlayerLookup.LocalPlayerId;
            System.Collections.Generic.List<ScoreKeeper.Row> rows = ScoreKeeper.GetRows();
            builder.Append("\n<color=#AAAAAA>")
                .Append(Localization.Text("Player    Pts / K / D", "玩家    积分 / 击杀 / 死亡", "Jugador    Pts / Bajas / Muertes"))
                .Append("</color>");
            for (int i = 0; i < rows.Count; i++)
            {
                ScoreKeeper.Row row = rows[i];
                string name = Localization.SafeName(row.PlayerId);
                builder.Append('\n');
                // The local player's row is gold; others are light grey.
                string color = row.PlayerId == local ? "#FFD24A" : "#DDDDDD";
                builder.Append("<color=").Append(color).Append('>');
                // Every row tied with the first row's score is bold, but a zero score never is.
                bool leader = row.Score > 0 && row.Score == rows[0].Score;
                if (leader) builder.Append("<b>");
                builder.Append(name).Append("  ").Append(row.Score).Append(" <color=#888888>/ ")
                    .Append(row.Kills).Append(" / ").Append(row.Deaths).Append("</color>");
                if (leader) builder.Append("</b>");
                builder.Append("</color>");

                if (ScoreKeeper.IsAce(row.PlayerId))
                    builder.Append(Localization.Text(" <color=#FFAD40>[ACE]</color>", " <color=#FFAD40>[高手]</color>", " <color=#FFAD40>[AS]</color>"));
                if (ScoreKeeper.IsUnderdog(row.PlayerId))
                    builder.Append(Localization.Text(" <color=#72E6AE>[+25 HP / +20% speed]</color>",
                        " <color=#72E6AE>[+25血 / +20%移速]</color>", " <color=#72E6AE>[+25 vida / +20% vel.]</color>"));
            }
            if (ScoreKeeper.MatchOver)
                builder.Append("\n<color=#AAAAAA>")
                    .Append(Localization.Text("Round over", "本局结束", "Ronda terminada"))
                    .Append("</color>");
            return builder.ToString();
        }
    }
}
