// Stand-in for the Mod Menu mod (kestrel.straftat.modmenu) option list UI: list panel, rows and the info panel, with plain TMPro labels.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Bootstrap;
using ModMenu.Api;
using ModMenu.Options;
using TMPro;
using UnityEngine;

namespace ModMenu.Behaviours.OptionList
{
    // A list row; on its own it is a section header.
    public class OptionListItem : MonoBehaviour
    {
        public TMP_Text nameText;

        internal static T Create<T>(Transform parent, string name, string label) where T : OptionListItem
        {
            GameObject row = new GameObject(name);
            row.transform.SetParent(parent, false);
            T item = row.AddComponent<T>();
            item.nameText = Label(row.transform, "Name", label);
            return item;
        }

        internal static TMP_Text Label(Transform parent, string name, string text)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent, false);
            TMP_Text label = go.AddComponent<TextMeshProUGUI>();
            label.text = text;
            return label;
        }
    }

    public class OptionListPanel : MonoBehaviour
    {
        // Rows per plug-in GUID, in display order: a section row followed by its value rows.
        public Dictionary<string, GameObject[]> m_optionCache = new Dictionary<string, GameObject[]>();

        // Shows the plug-in's rows (built from its config entries on first show) and hides the others.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ShowListFor(string pluginGuid)
        {
            foreach (KeyValuePair<string, GameObject[]> pair in m_optionCache)
            {
                foreach (GameObject row in pair.Value)
                {
                    if (row != null)
                    {
                        row.SetActive(pair.Key == pluginGuid);
                    }
                }
            }
            if (m_optionCache.ContainsKey(pluginGuid) || !Chainloader.PluginInfos.TryGetValue(pluginGuid, out PluginInfo info) || info.Instance == null)
            {
                return;
            }
            List<GameObject> rows = new List<GameObject>();
            IEnumerable<Option> options = info.Instance.Config
                .Select(pair => pair.Value)
                .Where(entry => !ModMenuCustomisation.HiddenEntries.Contains(entry))
                .Select(entry => new Option(entry));
            foreach (IGrouping<string, Option> section in options.GroupBy(option => option.Section))
            {
                rows.Add(OptionListItem.Create<OptionListItem>(transform, "Section " + section.Key, section.Key).gameObject);
                foreach (Option option in section)
                {
                    ValueControllers.BoxedValueController row = OptionListItem.Create<ValueControllers.BoxedValueController>(transform, "Option " + option.BaseEntry.Definition, option.Name);
                    row.sourceOption = option;
                    rows.Add(row.gameObject);
                }
            }
            m_optionCache[pluginGuid] = rows.ToArray();
        }
    }

    public class OptionInfoPanel : MonoBehaviour
    {
        public TMP_Text nameText;
        public TMP_Text categoryText;
        public TMP_Text descriptionText;

        private void Awake()
        {
            if (nameText == null)
            {
                nameText = OptionListItem.Label(transform, "Name", "");
                categoryText = OptionListItem.Label(transform, "Category", "");
                descriptionText = OptionListItem.Label(transform, "Description", "");
            }
        }

        // Name, "Section | type" and description of the option.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ShowInfoFor(Option option)
        {
            nameText.text = option.Name;
            categoryText.text = option.Section + " | " + option.BaseEntry.SettingType.Name;
            descriptionText.text = option.Description;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ClearInfo()
        {
            nameText.text = "";
            categoryText.text = "";
            descriptionText.text = "";
        }
    }
}

namespace ModMenu.Behaviours.OptionList.ValueControllers
{
    // A value row for one option.
    public class BoxedValueController : OptionListItem
    {
        public Option sourceOption;
    }
}
