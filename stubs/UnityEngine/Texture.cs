// Stand-in for the engine's textures (UnityEngine.CoreModule Texture2D) and ImageConversion.LoadImage,
// which here decodes the image with StbImageSharp.
using StbImageSharp;

namespace UnityEngine
{
    public enum TextureFormat { RGBA32 }
    public enum TextureWrapMode { Clamp }
    public enum FilterMode { Bilinear, Trilinear }

    public sealed class Texture2D : Object
    {
        private Color32[] _pixels;
        public int width { get; private set; }
        public int height { get; private set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; }
        public int anisoLevel { get; set; }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) => Trocar(width, height, new Color32[width * height]);

        internal void Trocar(int w, int h, Color32[] pixels) { width = w; height = h; _pixels = pixels; }

        /// <summary>Row by row from the bottom row up.</summary>
        public Color32[] GetPixels32() => (Color32[])_pixels.Clone();

        public void SetPixels32(Color32[] colors)
        {
            if (colors.Length != _pixels.Length) throw new ArgumentException($"SetPixels32: {colors.Length} colours for a {width}x{height} texture");
            _pixels = (Color32[])colors.Clone();
        }

        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
    }

    public static class ImageConversion
    {
        /// <summary>Decodes the image into the texture, resizing it; false when the data is no image.</summary>
        public static bool LoadImage(Texture2D tex, byte[] data)
        {
            ImageResult img;
            try { img = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha); }
            catch (Exception) { return false; }
            var px = new Color32[img.Width * img.Height];
            for (int y = 0; y < img.Height; y++)
                for (int x = 0; x < img.Width; x++)
                {
                    int o = ((img.Height - 1 - y) * img.Width + x) * 4;   // the file's top row is the texture's last
                    px[y * img.Width + x] = new Color32(img.Data[o], img.Data[o + 1], img.Data[o + 2], img.Data[o + 3]);
                }
            tex.Trocar(img.Width, img.Height, px);
            return true;
        }
    }
}
