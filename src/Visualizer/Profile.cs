using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace VALMEVO.Visualizer
{
    /// <summary>
    /// Renders a Viewport3D at twice its size, finds the silhouette of the model from the
    /// picture's own opacity, and returns just that outline, sampled back down to the
    /// control's own size so it is smooth rather than stair-stepped.
    /// </summary>
    public static class Profile
    {
        private const int S = 2;              // supersample
        private const byte Solid = 96;        // alpha cutoff counted as "a pixel of the model"

        /// <summary>
        /// `width` is the outline's thickness in control-space pixels.
        /// </summary>
        public static BitmapSource Render(Viewport3D vp, Color color, double width = 2.6)
        {
            double ew = vp.ActualWidth, eh = vp.ActualHeight;
            // A viewport under 4 units either way yields null, and callers must handle that.
            if (ew < 4 || eh < 4) return null;

            int W = (int)Math.Ceiling(ew * S), H = (int)Math.Ceiling(eh * S);

            var dv = new DrawingVisual();
            var rect = new Rect(0, 0, ew, eh);
            using (var dc = dv.RenderOpen())
                dc.DrawRectangle(new VisualBrush(vp)
                {
                    Stretch = Stretch.Fill,
                    ViewboxUnits = BrushMappingMode.Absolute, Viewbox = rect,
                    ViewportUnits = BrushMappingMode.Absolute, Viewport = rect
                }, null, rect);

            // DPI is 96 * S, so the visual, drawn in device-independent units, fills all W x H
            // pixels; a 300-wide viewport becomes 600 pixels.
            var rtb = new RenderTargetBitmap(W, H, 192, 192, PixelFormats.Pbgra32);
            rtb.Render(dv);

            var px = new int[W * H];
            // Each int is one Pbgra32 pixel, with alpha in the top byte; the stride is W * 4
            // bytes.
            rtb.CopyPixels(px, W * 4, 0);

            // ---- mask of the model (alpha = screen opacity) ----
            var solid = new bool[W * H];
            for (int i = 0; i < px.Length; i++)
                solid[i] = ((px[i] >> 24) & 0xff) >= Solid;

            // ---- outline in supersample space: pixels where the mask changes from
            //      model to background are the silhouette ----
            double rr = width * S / 2.0;                 // radius in supersample pixels
            int ri = (int)Math.Ceiling(rr);
            var edge = new bool[W * H];
            for (int y = 0; y < H; y++)
                for (int x = 0; x < W; x++)
                {
                    int idx = y * W + x;
                    bool s = solid[idx];
                    // Only the left and upper neighbours are compared, so each model/background
                    // pair is found once, at its later pixel.
                    bool boundary = (x > 0 && solid[idx - 1] != s) || (y > 0 && solid[idx - W] != s);
                    if (!boundary) continue;
                    // stamp a disc of outline around the boundary pixel
                    for (int oy = -ri; oy <= ri; oy++)
                    {
                        int yy = y + oy;
                        if (yy < 0 || yy >= H) continue;
                        for (int ox = -ri; ox <= ri; ox++)
                        {
                            int xx = x + ox;
                            if (xx < 0 || xx >= W) continue;
                            // With the default width 2.6, rr is 2.6 and ri is 3, so the 7x7 square
                            // is trimmed to a disc.
                            if (ox * ox + oy * oy <= rr * rr) edge[yy * W + xx] = true;
                        }
                    }
                }

            // ---- downsample: outline coverage becomes the output alpha ----
            int OW = W / S, OH = H / S;
            var outPx = new int[OW * OH];
            for (int oy = 0; oy < OH; oy++)
                for (int ox = 0; ox < OW; ox++)
                {
                    int cov = 0;                          // how many of the S*S sub-pixels are outline
                    for (int sy = 0; sy < S; sy++)
                        for (int sx = 0; sx < S; sx++)
                            if (edge[(oy * S + sy) * W + (ox * S + sx)]) cov++;

                    if (cov == 0) continue;               // fully transparent
                    // With S = 2, cov of 1 to 4 gives alpha 63, 127, 191 or 255.
                    int a = cov * 255 / (S * S);
                    // Premultiplied, which is what Pbgra32 wants.
                    outPx[oy * OW + ox] =
                        (a << 24) |
                        ((color.R * a / 255) << 16) |
                        ((color.G * a / 255) << 8) |
                         (color.B * a / 255);
                }

            var bmp = BitmapSource.Create(OW, OH, 96, 96, PixelFormats.Pbgra32, null, outPx, OW * 4);
            // Freezing makes the bitmap read-only and usable from other threads.
            bmp.Freeze();
            return bmp;
        }
    }
}
