// Stand-in for Unity's ImageConversion: decodes PNG/JPG (via StbImageSharp) into a Texture2D's size and RGBA pixels.
using System;
using StbImageSharp;

namespace UnityEngine
{
    public static class ImageConversion
    {
        public static bool LoadImage(Texture2D tex, byte[] data) => LoadImage(tex, data, false);
        public static bool LoadImage(Texture2D tex, byte[] data, bool markNonReadable)
        {
            if (tex is null || data == null || data.Length == 0) return false;
            ImageResult img;
            try { img = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha); }
            catch (Exception) { return false; }
            if (img?.Data == null || img.Width <= 0 || img.Height <= 0) return false;
            var px = new Color32[img.Width * img.Height];
            // Unity's rows run bottom to top; the decoder's run top to bottom.
            for (int y = 0; y < img.Height; y++)
                for (int x = 0; x < img.Width; x++)
                {
                    int s = ((img.Height - 1 - y) * img.Width + x) * 4;
                    px[y * img.Width + x] = new Color32(img.Data[s], img.Data[s + 1], img.Data[s + 2], img.Data[s + 3]);
                }
            tex.Reinitialize(img.Width, img.Height, TextureFormat.RGBA32, true);
            tex.SetPixels32(px);
            tex.Apply(true, markNonReadable);
            return true;
        }
    }
}
