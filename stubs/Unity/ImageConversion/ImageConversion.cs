// Stand-in for Unity's UnityEngine.ImageConversionModule: LoadImage reads the size of a PNG or a
// JPEG into the texture (no pixels are kept) and returns false for bytes that are neither.
namespace UnityEngine
{
    public static class ImageConversion
    {
        public static bool LoadImage(Texture2D tex, byte[] data, bool markNonReadable)
        {
            if (tex == null || data == null) return false;
            if (data.Length >= 24 && data[0] == 0x89 && data[1] == (byte)'P' && data[2] == (byte)'N' && data[3] == (byte)'G')
                return tex.Reinitialize(BigEndian(data, 16), BigEndian(data, 20));
            if (data.Length < 4 || data[0] != 0xFF || data[1] != 0xD8) return false;
            // JPEG: walk the segments to the first start-of-frame marker, which holds the size.
            for (int i = 2; i + 9 < data.Length;)
            {
                if (data[i] != 0xFF) return false;
                byte marker = data[i + 1];
                int length = (data[i + 2] << 8) | data[i + 3];
                if (marker >= 0xC0 && marker <= 0xCF && marker != 0xC4 && marker != 0xC8 && marker != 0xCC)
                    return tex.Reinitialize((data[i + 7] << 8) | data[i + 8], (data[i + 5] << 8) | data[i + 6]);
                i += 2 + length;
            }
            return false;
        }

        public static bool LoadImage(Texture2D tex, byte[] data) => LoadImage(tex, data, false);

        private static int BigEndian(byte[] d, int i) => (d[i] << 24) | (d[i + 1] << 16) | (d[i + 2] << 8) | d[i + 3];
    }
}
