// Stand-in for the face SDK's detector and template extractor: finds skin-coloured regions and makes a small grey template per face.
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace StandIns.FaceSdk
{
    public sealed record FoundFace(float Cx, float Cy, float Width, float Height, float Quality, sbyte[] Template);

    public static class FaceFinder
    {
        /// <summary>Side of the square grey template, so a template has TemplateSide² values.</summary>
        public const int TemplateSide = 12;
        /// <summary>Longest side the skin mask is computed at.</summary>
        const int MaskSide = 400;

        /// <summary>
        /// Rotation is the API's value, quarter turns counter-clockwise (EXIF 6 comes as 3, EXIF 8 as 1); the boxes are
        /// given in the turned image.
        /// </summary>
        public static List<FoundFace> Find(Bitmap image, int rotation)
        {
            switch (((rotation % 4) + 4) % 4)
            {
                case 1: image.RotateFlip(RotateFlipType.Rotate270FlipNone); break;
                case 2: image.RotateFlip(RotateFlipType.Rotate180FlipNone); break;
                case 3: image.RotateFlip(RotateFlipType.Rotate90FlipNone); break;
            }

            double scale = Math.Min(1.0, (double)MaskSide / Math.Max(image.Width, image.Height));
            int w = Math.Max(1, (int)Math.Round(image.Width * scale)), h = Math.Max(1, (int)Math.Round(image.Height * scale));
            int[] pixels;
            using (var small = new Bitmap(image, w, h)) pixels = ReadPixels(small);

            var skin = new bool[w * h];
            for (int i = 0; i < pixels.Length; i++) skin[i] = IsSkin(pixels[i]);

            var faces = new List<FoundFace>();
            var seen = new bool[w * h];
            var stack = new Stack<int>();
            int minArea = Math.Max(16, w * h / 500);
            for (int start = 0; start < skin.Length; start++)
            {
                if (!skin[start] || seen[start]) continue;
                // One 4-connected region of skin pixels.
                int area = 0, minX = w, minY = h, maxX = -1, maxY = -1;
                seen[start] = true;
                stack.Push(start);
                while (stack.Count > 0)
                {
                    int p = stack.Pop(), x = p % w, y = p / w;
                    area++;
                    minX = Math.Min(minX, x); maxX = Math.Max(maxX, x); minY = Math.Min(minY, y); maxY = Math.Max(maxY, y);
                    if (x > 0) Visit(p - 1); if (x < w - 1) Visit(p + 1); if (y > 0) Visit(p - w); if (y < h - 1) Visit(p + w);
                }
                int bw = maxX - minX + 1, bh = maxY - minY + 1;
                double fill = (double)area / (bw * bh), aspect = (double)bh / bw;
                // A face: big enough, about as tall as wide (up to 2.2 times taller), and filling at least 45% of its box.
                if (area < minArea || bw < 8 || bh < 8 || aspect < 0.6 || aspect > 2.2 || fill < 0.45) continue;

                var box = new RectangleF((float)(minX / scale), (float)(minY / scale), (float)(bw / scale), (float)(bh / scale));
                // Quality (0-12): how close the region is to an ellipse filling its box (pi/4), times a size factor reaching 1 at 100 px.
                double ellipse = Math.Max(0, 1 - Math.Abs(fill - Math.PI / 4) / (Math.PI / 4));
                double size = Math.Min(1.0, Math.Min(box.Width, box.Height) / 100.0);
                float quality = (float)Math.Round(12 * ellipse * size, 2);
                faces.Add(new FoundFace(box.X + box.Width / 2, box.Y + box.Height / 2, box.Width, box.Height, quality, Template(image, box)));

                void Visit(int q) { if (skin[q] && !seen[q]) { seen[q] = true; stack.Push(q); } }
            }
            return faces;
        }

        /// <summary>RGB skin rule (Peer et al.): R &gt; 95, G &gt; 40, B &gt; 20, spread &gt; 15, R over G by 15 and R &gt; B.</summary>
        static bool IsSkin(int argb)
        {
            int r = (argb >> 16) & 255, g = (argb >> 8) & 255, b = argb & 255;
            int max = Math.Max(r, Math.Max(g, b)), min = Math.Min(r, Math.Min(g, b));
            return r > 95 && g > 40 && b > 20 && max - min > 15 && Math.Abs(r - g) > 15 && r > g && r > b;
        }

        /// <summary>
        /// The inner 70% of the box (the features, not the outline) shrunk to TemplateSide² grey values, centred and scaled
        /// to unit length, stored as signed bytes (x127).
        /// </summary>
        static sbyte[] Template(Bitmap image, RectangleF box)
        {
            var inner = Rectangle.Round(RectangleF.Inflate(box, -box.Width * 0.15f, -box.Height * 0.15f));
            inner.Intersect(new Rectangle(0, 0, image.Width, image.Height));
            if (inner.Width < 1 || inner.Height < 1) inner = new Rectangle(0, 0, image.Width, image.Height);
            int[] pixels;
            using (var crop = new Bitmap(TemplateSide, TemplateSide, PixelFormat.Format32bppArgb))
            {
                using (var g = Graphics.FromImage(crop))
                {
                    g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBilinear;
                    g.DrawImage(image, new Rectangle(0, 0, TemplateSide, TemplateSide), inner, GraphicsUnit.Pixel);
                }
                pixels = ReadPixels(crop);
            }
            var grey = pixels.Select(p => 0.299 * ((p >> 16) & 255) + 0.587 * ((p >> 8) & 255) + 0.114 * (p & 255)).ToArray();
            double mean = grey.Average();
            double norm = Math.Sqrt(grey.Sum(v => (v - mean) * (v - mean)));
            return grey.Select(v => norm < 1e-6 ? (sbyte)0 : (sbyte)Math.Round(127 * (v - mean) / norm)).ToArray();
        }

        /// <summary>Match score 0-10: ten times the cosine of the two templates, never below 0.</summary>
        public static float Score(sbyte[] a, sbyte[] b)
        {
            double dot = 0, na = 0, nb = 0;
            for (int i = 0; i < Math.Min(a.Length, b.Length); i++) { dot += a[i] * b[i]; na += a[i] * a[i]; nb += b[i] * b[i]; }
            return na == 0 || nb == 0 ? 0 : (float)Math.Max(0, 10 * dot / Math.Sqrt(na * nb));
        }

        static int[] ReadPixels(Bitmap bitmap)
        {
            var data = bitmap.LockBits(new Rectangle(0, 0, bitmap.Width, bitmap.Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            try
            {
                var result = new int[bitmap.Width * bitmap.Height];
                for (int y = 0; y < bitmap.Height; y++)
                    Marshal.Copy(data.Scan0 + y * data.Stride, result, y * bitmap.Width, bitmap.Width);
                return result;
            }
            finally { bitmap.UnlockBits(data); }
        }
    }
}
