// Stand-in for UnityEngine's text and font engine modules (Font, TextCore.LowLevel.FontEngine): fonts are found on disk and a face "loads" from an existing file; no glyph is rendered.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public class Font : Object
    {
        // The system's font folders: the usual Linux ones (a test may point them elsewhere).
        public static string[] OSFontFolders =
        {
            "/usr/share/fonts", "/usr/local/share/fonts", Path.Combine(Home, ".fonts"), Path.Combine(Home, ".local", "share", "fonts")
        };

        private static string Home => Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

        // Font files (*.ttf, *.otf, *.ttc) in the system's font folders.
        public static string[] GetPathsToOSFonts()
        {
            var result = new List<string>();
            foreach (string folder in OSFontFolders)
            {
                if (!Directory.Exists(folder))
                {
                    continue;
                }
                foreach (string file in Directory.EnumerateFiles(folder, "*", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true }))
                {
                    string extension = Path.GetExtension(file).ToLowerInvariant();
                    if (extension == ".ttf" || extension == ".otf" || extension == ".ttc")
                    {
                        result.Add(file);
                    }
                }
            }
            return result.ToArray();
        }
    }
}

namespace UnityEngine.TextCore.LowLevel
{
    public enum FontEngineError
    {
        Success = 0,
        Invalid_File_Path = 1,
        Invalid_Face = 35
    }

    public sealed class FontEngine
    {
        // The file of the face loaded last.
        internal static string LoadedFace;

        public static FontEngineError LoadFontFace(string filePath, int pointSize)
        {
            if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
            {
                return FontEngineError.Invalid_File_Path;
            }
            LoadedFace = filePath;
            return FontEngineError.Success;
        }

        // A runtime Font carries no font data, so its face never loads (the plug-in patches this).
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static FontEngineError LoadFontFace(Font font, int pointSize) => FontEngineError.Invalid_Face;
    }
}
