/*
 * Draws text from prerendered bitmap font sheets stored in a zip resource, where each pixel size
 * has a PNG glyph sheet and a JSON array of per-character advances. Sheets are loaded lazily for a
 * size clamped to 8–46 and cached until Dispose. Sizes of 16 and below get their alpha boosted by
 * a gamma curve. Measure sums the advances, and Draw copies each glyph cell recoloured through a
 * color matrix. Characters missing from the fixed table are drawn as '?'.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Collections.Generic;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Web.Script.Serialization;

namespace Ralverix.Update
{
    internal sealed class StartupGlyphs : IDisposable
    {
        /// <summary>
        /// A character's position in this string is its glyph index, both in the advances array and
        /// in the 16-column sheet grid.
        /// </summary>
        private const string Characters =
            " !\"#$%&'()*+,-./0123456789:;<=>?@ABCDEFGHIJKLMNOPQRSTUVWXYZ[\\]^_`abcdefghijklmnopqrstuvwxyz{|}~ÇĞİÖŞÜçğıöşü…•–";
        private static readonly byte[] Coverage = CreateCoverage();
        private readonly Stream source;
        private readonly ZipArchive atlas;
        private readonly Dictionary<int, Glyphs> sizes = new Dictionary<int, Glyphs>();

        /// <summary>
        /// The resource stream and zip stay open for the object's lifetime because sheets are read
        /// on demand; Dispose closes both.
        /// </summary>
        internal StartupGlyphs(string name)
        {
            source = typeof(StartupGlyphs).Assembly.GetManifestResourceStream("Ralverix.Update." + name);
            atlas = new ZipArchive(source, ZipArchiveMode.Read);
        }

        private sealed class Glyphs
        {
            internal Bitmap Image;
            internal float[] Advances;
        }

        /// <summary>
        /// For example, 'A' is index 33, and any character not in the table maps to '?' at index
        /// 31.
        /// </summary>
        private static int Index(char c)
        {
            int i = Characters.IndexOf(c);
            return i >= 0 ? i : Characters.IndexOf('?');
        }

        private Glyphs Get(int pixels)
        {
            Glyphs glyphs;
            if (sizes.TryGetValue(pixels, out glyphs)) return glyphs;
            // The PNG is buffered and cloned to 32bpp ARGB, so the cached bitmap no longer depends
            // on the stream and Strengthen can lock it as ARGB.
            using (Stream entry = atlas.GetEntry(pixels + ".png").Open())
            using (var buffered = new MemoryStream())
            {
                entry.CopyTo(buffered);
                buffered.Position = 0;
                using (var original = new Bitmap(buffered))
                    glyphs = new Glyphs { Image = original.Clone(new Rectangle(0, 0, original.Width, original.Height), PixelFormat.Format32bppArgb) };
                if (pixels <= 16) Strengthen(glyphs.Image);
            }
            using (var reader = new StreamReader(atlas.GetEntry(pixels + ".json").Open()))
                glyphs.Advances = new JavaScriptSerializer().Deserialize<float[]>(reader.ReadToEnd());
            sizes.Add(pixels, glyphs);
            return glyphs;
        }

        /// <summary>
        /// Maps alpha a to (a/255)^0.75·255, which raises partial coverage while leaving 0 and 255
        /// unchanged; 64 becomes 90.
        /// </summary>
        private static byte[] CreateCoverage()
        {
            var values = new byte[256];
            for (int i = 0; i < values.Length; i++) values[i] = (byte)Math.Round(
                Math.Pow(i / 255.0, 0.75) * 255);
            return values;
        }

        private static void Strengthen(Bitmap image)
        {
            BitmapData data = image.LockBits(new Rectangle(0, 0, image.Width, image.Height),
                ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);
            try
            {
                // Stride can exceed Width*4, so each row is addressed by Stride and only its pixel
                // bytes are copied; offset 3 of each BGRA pixel is alpha.
                int row = image.Width * 4;
                byte[] values = new byte[row];
                for (int y = 0; y < image.Height; y++)
                {
                    IntPtr address = data.Scan0 + data.Stride * y;
                    Marshal.Copy(address, values, 0, row);
                    for (int i = 3; i < values.Length; i += 4) values[i] = Coverage[values[i]];
                    Marshal.Copy(values, 0, address, row);
                }
            }
            finally { image.UnlockBits(data); }
        }

        /// <summary>
        /// Clamps to the sizes the atlas provides; 50 becomes 46 and 4 becomes 8.
        /// </summary>
        private static int Bound(int pixels)
        {
            return Math.Max(8, Math.Min(46, pixels));
        }
        
        internal float Measure(string text, int pixels)
        {
            Glyphs glyphs = Get(Bound(pixels));
            float width = 0;
            foreach (char c in text) width += glyphs.Advances[Index(c)];
            return width;
        }

        internal void Draw(Graphics g, string text, float x, float y, int pixels, Color color)
        {
            pixels = Bound(pixels);
            Glyphs glyphs = Get(pixels);
            // A cell is 2·pixels+8 wide, so 16 px gives 40-pixel cells; glyph i sits at column
            // i%16 and row i/16, and is drawn unscaled 2 pixels up and left of the pen.
            int cell = pixels * 2 + 8;
            using (var attributes = new ImageAttributes())
            {
                // The output colour comes only from the translation row, set to the requested RGB,
                // while output alpha is the sheet's alpha times color.A/255, so the glyph shape
                // comes from alpha alone.
                attributes.SetColorMatrix(new ColorMatrix(new[] {
                    new[] { 0f, 0, 0, 0, 0 },
                    new[] { 0f, 0, 0, 0, 0 },
                    new[] { 0f, 0, 0, 0, 0 },
                    new[] { 0f, 0, 0, color.A / 255f, 0 },
                    new[] { color.R / 255f, color.G / 255f, color.B / 255f, 0, 1 } }));
                InterpolationMode previous = g.InterpolationMode;
                // Nearest-neighbour sampling suits the same-size copy, and the caller's mode is
                // restored afterwards.
                g.InterpolationMode = InterpolationMode.NearestNeighbor;
                foreach (char c in text)
                {
                    int source = Index(c);
                    // Spaces are not drawn but still advance the pen.
                    if (c != ' ')
                        g.DrawImage(glyphs.Image, new Rectangle((int)Math.Round(x) - 2, (int)Math.Round(y) - 2, cell, cell),
                            (source % 16) * cell, (source / 16) * cell, cell, cell, GraphicsUnit.Pixel, attributes);
                    x += glyphs.Advances[source];
                }
                g.InterpolationMode = previous;
            }
        }

        public void Dispose()
        {
            // Cached sheet images are disposed first, then the archive, then the stream it reads
            // from.
            foreach (Glyphs glyphs in sizes.Values) glyphs.Image.Dispose();
            atlas.Dispose();
            source.Dispose();
        }
    }
}
