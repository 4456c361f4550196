// Stand-in for the Unity engine (UnityEngine.ImageConversion): real PNG encoding and decoding of a texture's pixels.
using System;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace UnityEngine
{
    public static class ImageConversion
    {
        private static readonly uint[] crcTable = MakeTable();
        private static uint[] MakeTable()
        {
            var t = new uint[256];
            for (uint n = 0; n < 256; n++)
            {
                var c = n;
                for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
                t[n] = c;
            }
            return t;
        }
        private static uint Crc(byte[] type, byte[] data)
        {
            var c = 0xFFFFFFFFu;
            foreach (var b in type) c = crcTable[(c ^ b) & 0xFF] ^ (c >> 8);
            foreach (var b in data) c = crcTable[(c ^ b) & 0xFF] ^ (c >> 8);
            return c ^ 0xFFFFFFFFu;
        }
        private static void BigEndian(Stream s, uint v) { s.WriteByte((byte)(v >> 24)); s.WriteByte((byte)(v >> 16)); s.WriteByte((byte)(v >> 8)); s.WriteByte((byte)v); }
        private static uint BigEndian(byte[] b, int o) => (uint)(b[o] << 24 | b[o + 1] << 16 | b[o + 2] << 8 | b[o + 3]);

        // Eight bits per channel, RGBA, or RGB when the texture's format has no alpha; rows go top first as PNG wants.
        public static byte[] EncodeToPNG(this Texture2D tex)
        {
            var pixels = tex.GetPixels32();
            int w = tex.width, h = tex.height;
            var alpha = tex.format != TextureFormat.RGB24;
            var ch = alpha ? 4 : 3;
            var raw = new MemoryStream();
            using (var z = new ZLibStream(raw, CompressionLevel.Optimal, true))
            {
                var row = new byte[1 + w * ch];
                for (int y = h - 1; y >= 0; y--)
                {
                    for (int x = 0; x < w; x++)
                    {
                        var p = pixels[y * w + x];
                        var o = 1 + x * ch;
                        row[o] = p.r; row[o + 1] = p.g; row[o + 2] = p.b;
                        if (alpha) row[o + 3] = p.a;
                    }
                    z.Write(row, 0, row.Length);
                }
            }
            var png = new MemoryStream();
            png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }, 0, 8);
            var header = new MemoryStream();
            BigEndian(header, (uint)w);
            BigEndian(header, (uint)h);
            header.Write(new byte[] { 8, (byte)(alpha ? 6 : 2), 0, 0, 0 }, 0, 5);
            Chunk(png, "IHDR", header.ToArray());
            Chunk(png, "IDAT", raw.ToArray());
            Chunk(png, "IEND", new byte[0]);
            return png.ToArray();
        }

        private static void Chunk(Stream s, string type, byte[] data)
        {
            var t = Encoding.ASCII.GetBytes(type);
            BigEndian(s, (uint)data.Length);
            s.Write(t, 0, 4);
            s.Write(data, 0, data.Length);
            BigEndian(s, Crc(t, data));
        }

        public static bool LoadImage(this Texture2D tex, byte[] data) => LoadImage(tex, data, false);

        // Decodes a non-interlaced PNG (grey, grey+alpha, RGB, RGBA at 8 or 16 bits, palette at 1 to 8 bits) into the texture.
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable)
        {
            // Only data that starts with the PNG signature gets past this check, so the stub
            // returns false for JPG data, which Unity's LoadImage would decode into the texture.
            if (tex == null || data == null || data.Length < 8 || data[0] != 137 || data[1] != 80 || data[2] != 78 || data[3] != 71) return false;
            int w = 0, h = 0, depth = 0, type = 0, interlace = 0;
            byte[] palette = null, trns = null;
            var idat = new MemoryStream();
            for (int o = 8; o + 12 <= data.Length;)
            {
                var len = (int)BigEndian(data, o);
                var name = Encoding.ASCII.GetString(data, o + 4, 4);
                if (o + 12 + len > data.Length) return false;
                var body = new byte[len];
                Array.Copy(data, o + 8, body, 0, len);
                o += 12 + len;
                if (name == "IHDR")
                {
                    w = (int)BigEndian(body, 0); h = (int)BigEndian(body, 4);
                    depth = body[8]; type = body[9]; interlace = body[12];
                }
                else if (name == "PLTE") palette = body;
                else if (name == "tRNS") trns = body;
                else if (name == "IDAT") idat.Write(body, 0, len);
                else if (name == "IEND") break;
            }
            if (w <= 0 || h <= 0 || interlace != 0 || (depth != 8 && depth != 16 && type != 3) || type == 3 && palette == null) return false;
            var channels = type switch { 0 => 1, 2 => 3, 3 => 1, 4 => 2, 6 => 4, _ => 0 };
            if (channels == 0) return false;
            var bitsPerPixel = channels * depth;
            var bpp = Math.Max(1, bitsPerPixel / 8);
            var stride = (w * bitsPerPixel + 7) / 8;
            var raw = new byte[h * stride];
            try
            {
                idat.Position = 0;
                using var z = new ZLibStream(idat, CompressionMode.Decompress);
                var prev = new byte[stride];
                var cur = new byte[stride];
                for (int y = 0; y < h; y++)
                {
                    var filter = z.ReadByte();
                    z.ReadExactly(cur, 0, stride);
                    for (int i = 0; i < stride; i++)
                    {
                        int a = i >= bpp ? cur[i - bpp] : 0, b = prev[i], c = i >= bpp ? prev[i - bpp] : 0;
                        cur[i] = (byte)(cur[i] + filter switch
                        {
                            0 => 0, 1 => a, 2 => b, 3 => (a + b) / 2,
                            4 => Paeth(a, b, c),
                            _ => throw new InvalidDataException("bad PNG filter")
                        });
                    }
                    Array.Copy(cur, 0, raw, y * stride, stride);
                    (prev, cur) = (cur, prev);
                }
            }
            catch (Exception) { return false; }

            var pixels = new Color32[w * h];
            var alpha = type == 4 || type == 6 || trns != null;
            for (int y = 0; y < h; y++)
            {
                var row = y * stride;
                for (int x = 0; x < w; x++)
                {
                    Color32 p;
                    if (type == 3)
                    {
                        var bit = x * depth;
                        var index = (raw[row + bit / 8] >> (8 - depth - bit % 8)) & ((1 << depth) - 1);
                        if (index * 3 + 2 >= palette.Length) return false;
                        p = new Color32(palette[index * 3], palette[index * 3 + 1], palette[index * 3 + 2], trns != null && index < trns.Length ? trns[index] : (byte)255);
                    }
                    else
                    {
                        var step = depth / 8;
                        var o = row + x * channels * step;
                        byte S(int k) => raw[o + k * step];
                        p = type switch
                        {
                            0 => new Color32(S(0), S(0), S(0), 255),
                            4 => new Color32(S(0), S(0), S(0), S(1)),
                            2 => new Color32(S(0), S(1), S(2), 255),
                            _ => new Color32(S(0), S(1), S(2), S(3))
                        };
                        if (trns != null && (type == 0 || type == 2))
                        {
                            var key = type == 0 ? new[] { trns[0] << 8 | trns[1] } : new[] { trns[0] << 8 | trns[1], trns[2] << 8 | trns[3], trns[4] << 8 | trns[5] };
                            var match = true;
                            for (int k = 0; k < key.Length; k++)
                                if ((depth == 16 ? raw[o + k * 2] << 8 | raw[o + k * 2 + 1] : raw[o + k]) != key[k]) match = false;
                            if (match) p.a = 0;
                        }
                    }
                    pixels[(h - 1 - y) * w + x] = p;
                }
            }
            tex.readable = true;
            tex.Reinitialize(w, h, alpha || tex.format != TextureFormat.RGB24 ? TextureFormat.RGBA32 : TextureFormat.RGB24, false);
            tex.SetPixels32(pixels);
            tex.readable = !markNonReadable;
            return true;
        }

        private static int Paeth(int a, int b, int c)
        {
            int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
            return pa <= pb && pa <= pc ? a : pb <= pc ? b : c;
        }
    }
}
