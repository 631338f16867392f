// Stand-in for the engine's TextCore: the SDF font asset the plugin makes from a font file at run time.
namespace UnityEngine.TextCore.LowLevel
{
    public enum GlyphRenderMode { SDFAA }
}

namespace UnityEngine.TextCore.Text
{
    using UnityEngine.TextCore.LowLevel;

    public sealed class FontAsset : Object
    {
        /// <summary>An asset named after the font file; null when the file is missing.</summary>
        public static FontAsset CreateFontAsset(string fontFilePath, int faceIndex, int samplingPointSize, int atlasPadding,
            GlyphRenderMode renderMode, int atlasWidth, int atlasHeight)
            => File.Exists(fontFilePath) ? new FontAsset { name = Path.GetFileNameWithoutExtension(fontFilePath) } : null;
    }
}
