// Stand-in for TextMeshPro (TMP_Text, TextMeshPro, TextMeshProUGUI, font assets, settings): plain components and assets that keep what is set; nothing is rendered.
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.TextCore.LowLevel;
using UnityEngine.UI;

namespace TMPro
{
    /// <summary>
    /// Only two of TextMeshPro's alignment values are declared here.
    /// </summary>
    public enum TextAlignmentOptions
    {
        TopLeft = 257,
        Center = 514
    }

    public abstract class TMP_Asset : ScriptableObject
    {
        public Material material;
    }

    public class TMP_FontAsset : TMP_Asset
    {
        // Characters the asset holds; a dynamic asset with a loaded face file adds missing ones on request.
        public HashSet<uint> characters = new HashSet<uint>();
        public string faceFile;
        public List<TMP_FontAsset> fallbackFontAssetTable = new List<TMP_FontAsset>();

        public Texture2D[] atlasTextures { get; set; } = new Texture2D[0];
        public bool isMultiAtlasTexturesEnabled { get; set; }

        public static TMP_FontAsset CreateFontAsset(Font font)
        {
            if (FontEngine.LoadFontFace(font, 90) != FontEngineError.Success)
            {
                Debug.LogWarning("Unable to load font face for [" + font?.name + "]. Make sure \"Include Font Data\" is enabled in the Font Import Settings.");
                return null;
            }
            return new TMP_FontAsset
            {
                name = font.name,
                faceFile = FontEngine.LoadedFace,
                material = new Material(Shader.Find("TextMeshPro/Distance Field")),
                atlasTextures = new[] { new Texture2D(1024, 1024, TextureFormat.RGBA32, false) }
            };
        }

        // The face file is taken to hold every character asked for (glyphs are not read).
        public bool HasCharacters(string text, out uint[] missingCharacters, bool searchFallbacks, bool tryAddCharacter)
        {
            var missing = new List<uint>();
            foreach (Rune rune in text.EnumerateRunes())
            {
                uint code = (uint)rune.Value;
                if (characters.Contains(code) || (searchFallbacks && InFallbacks(code)))
                {
                    continue;
                }
                if (tryAddCharacter && faceFile != null)
                {
                    characters.Add(code);
                    continue;
                }
                missing.Add(code);
            }
            missingCharacters = missing.ToArray();
            return missing.Count == 0;
        }

        /// <summary>
        /// Only the character sets of the assets listed directly in this asset's fallback table are
        /// searched, whereas TextMeshPro also searches the fallbacks of each fallback.
        /// </summary>
        private bool InFallbacks(uint code)
        {
            if (fallbackFontAssetTable == null)
            {
                return false;
            }
            foreach (TMP_FontAsset fallback in fallbackFontAssetTable)
            {
                if (fallback != null && fallback.characters.Contains(code))
                {
                    return true;
                }
            }
            return false;
        }
    }

    public class TMP_Settings : ScriptableObject
    {
        private static TMP_FontAsset _default;

        // TextMeshPro's default font asset (LiberationSans SDF with Latin characters), made on first use.
        public static TMP_FontAsset defaultFontAsset
        {
            get
            {
                if (_default == null)
                {
                    _default = new TMP_FontAsset { name = "LiberationSans SDF" };
                    for (uint c = 32; c < 383; c++)
                    {
                        _default.characters.Add(c);
                    }
                }
                return _default;
            }
            set => _default = value;
        }
    }

    public abstract class TMP_Text : MaskableGraphic
    {
        /// <summary>
        /// Setting text only stores the string, while TextMeshPro also rebuilds the text mesh.
        /// </summary>
        public string text { get; set; } = "";
        public TMP_FontAsset font { get; set; }
        public float fontSize { get; set; } = 36f;
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public bool enableWordWrapping { get; set; } = true;
        public bool richText { get; set; } = true;
    }

    public class TextMeshPro : TMP_Text
    {
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }
}
