// Stand-in for the Unity engine (headless): PNG encoding and decoding of textures (8-bit RGB/RGBA, no interlace).
using System;
using System.IO;
using System.IO.Compression;

namespace UnityEngine
{
    /// <summary>
    /// EncodeToPNG always writes one 8-bit RGBA image in a single compressed IDAT chunk, and
    /// LoadImage joins all IDAT chunks, undoes the five row filters and turns the rows over, since
    /// textures keep the bottom row first.
    /// </summary>
    public static class ImageConversion
    {
        static readonly byte[] Signature = { 137, 80, 78, 71, 13, 10, 26, 10 };

        public static byte[] EncodeToPNG(this Texture2D tex)
        {
            int w = tex.width, h = tex.height;
            var raw = new byte[h * (w * 4 + 1)];
            Color32[] px = tex.GetPixels32();
            for (int y = 0; y < h; y++)
            {
                int row = y * (w * 4 + 1);
                for (int x = 0; x < w; x++)
                {
                    Color32 c = px[(h - 1 - y) * w + x];
                    raw[row + 1 + x * 4] = c.r;
                    raw[row + 2 + x * 4] = c.g;
                    raw[row + 3 + x * 4] = c.b;
                    raw[row + 4 + x * 4] = c.a;
                }
            }
            var packed = new MemoryStream();
            using (var z = new ZLibStream(packed, CompressionLevel.Fastest, true)) z.Write(raw, 0, raw.Length);
            var png = new MemoryStream();
            png.Write(Signature, 0, 8);
            var header = new byte[13];
            WriteInt(header, 0, w);
            WriteInt(header, 4, h);
            header[8] = 8;
            header[9] = 6;
            Chunk(png, "IHDR", header);
            Chunk(png, "IDAT", packed.ToArray());
            Chunk(png, "IEND", new byte[0]);
            return png.ToArray();
        }

        public static bool LoadImage(this Texture2D tex, byte[] data)
        {
            // Only PNG is read here; JPG data, which Unity's LoadImage also decodes, fails this
            // signature test and gives false.
            if (data == null || data.Length < 8) return false;
            for (int i = 0; i < 8; i++)
            {
                if (data[i] != Signature[i]) return false;
            }
            int w = 0, h = 0, channels = 0, pos = 8;
            var idat = new MemoryStream();
            while (pos + 8 <= data.Length)
            {
                int len = ReadInt(data, pos);
                string type = System.Text.Encoding.ASCII.GetString(data, pos + 4, 4);
                if (type == "IHDR")
                {
                    w = ReadInt(data, pos + 8);
                    h = ReadInt(data, pos + 12);
                    if (data[pos + 16] != 8 || data[pos + 20] != 0) return false;
                    channels = data[pos + 17] == 6 ? 4 : data[pos + 17] == 2 ? 3 : 0;
                    if (channels == 0) return false;
                }
                else if (type == "IDAT") idat.Write(data, pos + 8, len);
                pos += len + 12;
            }
            var raw = new MemoryStream();
            idat.Position = 0;
            using (var z = new ZLibStream(idat, CompressionMode.Decompress)) z.CopyTo(raw);
            byte[] bytes = raw.ToArray();
            int stride = w * channels;
            var prev = new byte[stride];
            var cur = new byte[stride];
            var px = new Color32[w * h];
            for (int y = 0; y < h; y++)
            {
                int filter = bytes[y * (stride + 1)];
                Array.Copy(bytes, y * (stride + 1) + 1, cur, 0, stride);
                for (int i = 0; i < stride; i++)
                {
                    int a = i >= channels ? cur[i - channels] : 0, b = prev[i], c = i >= channels ? prev[i - channels] : 0;
                    int add = filter == 1 ? a : filter == 2 ? b : filter == 3 ? (a + b) / 2 : filter == 4 ? Paeth(a, b, c) : 0;
                    cur[i] = (byte)(cur[i] + add);
                }
                for (int x = 0; x < w; x++)
                {
                    byte alpha = channels == 4 ? cur[x * 4 + 3] : (byte)255;
                    px[(h - 1 - y) * w + x] = new Color32(cur[x * channels], cur[x * channels + 1], cur[x * channels + 2], alpha);
                }
                byte[] swap = prev;
                prev = cur;
                cur = swap;
            }
            tex.Reinitialize(w, h);
            tex.SetPixels32(px);
            return true;
        }

        static int Paeth(int a, int b, int c)
        {
            int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
            return pa <= pb && pa <= pc ? a : pb <= pc ? b : c;
        }

        static void Chunk(Stream s, string type, byte[] body)
        {
            var head = new byte[8];
            WriteInt(head, 0, body.Length);
            System.Text.Encoding.ASCII.GetBytes(type, 0, 4, head, 4);
            s.Write(head, 0, 8);
            s.Write(body, 0, body.Length);
            var crcInput = new byte[4 + body.Length];
            Array.Copy(head, 4, crcInput, 0, 4);
            Array.Copy(body, 0, crcInput, 4, body.Length);
            var crc = new byte[4];
            WriteInt(crc, 0, (int)Crc(crcInput));
            s.Write(crc, 0, 4);
        }

        static uint Crc(byte[] bytes)
        {
            uint c = 0xFFFFFFFF;
            foreach (byte b in bytes)
            {
                c ^= b;
                for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
            }
            return c ^ 0xFFFFFFFF;
        }

        static void WriteInt(byte[] b, int at, int v)
        {
            b[at] = (byte)(v >> 24);
            b[at + 1] = (byte)(v >> 16);
            b[at + 2] = (byte)(v >> 8);
            b[at + 3] = (byte)v;
        }

        static int ReadInt(byte[] b, int at) { return (b[at] << 24) | (b[at + 1] << 16) | (b[at + 2] << 8) | b[at + 3]; }
    }
}
