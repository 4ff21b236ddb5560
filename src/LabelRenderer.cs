/*
 * Turns a label template (a paper size plus a list of elements held in string-keyed dictionaries)
 * and a data dictionary into either a preview bitmap or ZPL II printer bytes. Render draws the
 * elements onto a white page sized from millimetres at the shared dot density. Barcodes and QR
 * codes are not drawn there; they are written as native ZPL into a builder the caller passes in.
 * BuildZpl packs the whole rendered page as hex ^GFA slices or one binary ^GFB, while
 * BuildZplCommand emits each element on its own as ^GB, native code commands or small cropped ^GFB
 * bitmaps. All of them read the static settings at call time, so a change applies to every later
 * call.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Text;
using System.Runtime.InteropServices;

namespace GoldLabelAgent
{
    /// <summary>
    /// 本地标签渲染器：把模板画成位图（预览），并把同一张图打包成 ZPL II 指令。
    /// 字体优先用微软雅黑。
    /// </summary>
    internal static class LabelRenderer
    {
        // ---------------- 公共参数 ----------------

        /// <summary>打印头分辨率（点/英寸）。</summary>
        static int _dpi = 300;
        /// <summary>
        /// Every millimetre-to-dot conversion goes through Mm2Dot, which reads this value, so
        /// changing it rescales paper, elements, fonts and barcode sizing together.
        /// </summary>
        public static int Dpi { get { return _dpi; } set { _dpi = value; } }

        /// <summary>整页 ^GFA 按多少行切成一片；0 = 不切片。</summary>
        public static int TileRows
        {
            get { return _tileRows; }
            set { _tileRows = value; }
        }
        /// <summary>
        /// Slice height in dot rows for the ^GFA path; zero or any negative value makes BuildZpl
        /// use the full page height as a single slice.
        /// </summary>
        public static int _tileRows = 48;

        /// <summary>^GF 的写法：0 = ^GFA 带两个字节数，1 = ^GFA 只带一个字节数，2 = 整页 ^GFB 二进制。</summary>
        public static int GfaStyle = 0;

        /// <summary>文字描粗档位：0 = 不描，1 = 向右多描 1 点，2 = 再向下多描 1 点。</summary>
        public static int InkLevel = 1;

        /// <summary>纸张类型：0 = ^LL 含间隙并发 ^MNN，其余发 ^MNY；2 = 开头先发 ~JG。</summary>
        public static int MediaMode = 0;

        /// <summary>
        /// Converts millimetres to dots at the current density, unrounded; at 300 dpi, 75 mm gives
        /// 75 × 300 / 25.4 ≈ 885.83, which callers round to 886.
        /// </summary>
        static float Mm2Dot(double mm) { return (float)(mm * _dpi / 25.4); }

        // ---------------- 渲染 ----------------

        public static Bitmap Render(Dictionary<string, object> render, Dictionary<string, object> data, StringBuilder extra)
        {
            // Non-preview overload with no offset: code elements go only into extra, and nothing
            // is drawn for them.
            return Render(render, data, extra, false, 0, 0);
        }

        /// <summary>
        /// preview=true 时条码/二维码画成虚线占位框；条码本身始终以 ZPL 指令写进 extra。
        /// </summary>
        public static Bitmap Render(Dictionary<string, object> render, Dictionary<string, object> data, StringBuilder extra, bool preview, double dxMm, double dyMm)
        {
            // A missing or malformed "paper" entry yields an empty map, so the 75 × 28 mm defaults
            // apply.
            var pm = Map(render, "paper");
            double pw = Num(pm, "w", 75), ph = Num(pm, "h", 28);
            // At 300 dpi the default paper is 886 × 331 dots (885.83 and 330.71 rounded).
            int W = (int)Math.Round(Mm2Dot(pw));
            int H = (int)Math.Round(Mm2Dot(ph));
            // Zero or negative sizes would make the Bitmap constructor fail; the 4000-dot cap
            // limits memory for templates with a wrong unit or value.
            if (W <= 0 || H <= 0) throw new Exception("纸张尺寸不合法：" + pw + "×" + ph + "mm");
            if (W > 4000 || H > 4000) throw new Exception("纸张尺寸过大，请检查模板（" + pw + "×" + ph + "mm）");

            // The 32-bit ARGB format matches what PackToBytes and LumaColumns lock and read as
            // four bytes per pixel.
            Bitmap bmp = new Bitmap(W, H, PixelFormat.Format32bppArgb);
            Graphics g = Graphics.FromImage(bmp);
            try
            {
                g.Clear(Color.White);
                g.PageUnit = GraphicsUnit.Pixel;
                g.SmoothingMode = SmoothingMode.None;
                // One-bit grid-fitted text and no smoothing keep every edge pure black or white,
                // so the later threshold at 128 does not eat or fatten strokes.
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.SingleBitPerPixelGridFit;
                g.InterpolationMode = InterpolationMode.NearestNeighbor;

                // The offset shifts everything drawn afterwards; the same offset is also rounded
                // to whole dots for the native code commands, which do not pass through the
                // Graphics transform.
                if (dxMm != 0 || dyMm != 0) g.TranslateTransform(Mm2Dot(dxMm), Mm2Dot(dyMm));
                int ox = (int)Math.Round(Mm2Dot(dxMm));
                int oy = (int)Math.Round(Mm2Dot(dyMm));

                // Elements are handled in list order, so a later element paints over an earlier
                // one in the bitmap.
                List<object> els = Array(render, "els");
                foreach (var it in els)
                {
                    var e = it as Dictionary<string, object>;
                    if (e == null) continue;
                    string t = Str(e, "t", "");
                    // Any unrecognised or missing type falls through to DrawText; "lines", "ogs"
                    // and "ognote" are skipped outright.
                    if (t == "img") DrawImg(g, e);
                    else if (t == "bc" || t == "qr") { AppendCode(extra, e, data, ox, oy); if (preview) DrawCodeBox(g, e, data); }
                    else if (t == "line") DrawLine(g, e);
                    else if (t == "rect") DrawRect(g, e);
                    else if (t == "lines" || t == "ogs" || t == "ognote") continue;
                    else DrawText(g, e, data);
                }
            }
            finally { g.Dispose(); }
            // The caller owns the returned bitmap and must dispose it.
            return bmp;
        }

        // ---------------- ZPL 打包 ----------------

        public static byte[] BuildZpl(Dictionary<string, object> render, Dictionary<string, object> data, int copies)
        {
            // Darkness 20 and speed 3 are used when the caller gives none; both are clamped below.
            return BuildZpl(render, data, copies, 20, 3, 0, 0);
        }

        /// <summary>整页渲染成位图后以 ^GFA（按 TileRows 切片）或 ^GFB 发送。</summary>
        public static byte[] BuildZpl(Dictionary<string, object> render, Dictionary<string, object> data, int copies, int dark, int speed, double dxMm, double dyMm)
        {
            var pm = Map(render, "paper");
            // The gap is only used when MediaMode is 0, where it is added to the label length.
            double pw = Num(pm, "w", 75), ph = Num(pm, "h", 28), gap = Num(pm, "gap", 2);
            int W = (int)Math.Round(Mm2Dot(pw));
            int H = (int)Math.Round(Mm2Dot(ph));
            StringBuilder extra = new StringBuilder();
            // Preview is off so the dashed placeholders never reach the raster; the codes arrive
            // through extra and are appended after the image.
            Bitmap bmp = Render(render, data, extra, false, dxMm, dyMm);
            // One bit per dot, rows padded to whole bytes: 886 dots give (886 + 7) / 8 = 111 bytes
            // per row.
            int rowBytes = (W + 7) / 8;
            byte[] packed = PackToBytes(bmp, rowBytes);
            // The bitmap is not needed once packed, so it is released before the potentially large
            // hex string is built.
            bmp.Dispose();

            StringBuilder hdr = new StringBuilder();
            // ~JG is sent ahead of ^XA only for MediaMode 2.
            if (MediaMode == 2) hdr.Append("~JG\r\n");
            hdr.Append("^XA\r\n");
            hdr.Append("^PW").Append(W).Append("\r\n");
            // With the defaults, 331 + round(23.62) = 355 dots; MediaMode 0 sends this and ^MNN,
            // other modes send just the 331-dot page height and ^MNY.
            int labelLen = H + (int)Math.Round(Mm2Dot(gap));
            hdr.Append("^LL").Append(MediaMode == 0 ? labelLen : H).Append("\r\n");
            hdr.Append("^LH0,0\r\n");
            // Out-of-range values are pulled into 0..30 for ~SD and 1..6 for ^PR instead of being
            // rejected.
            hdr.Append("~SD").Append(Math.Max(0, Math.Min(30, dark))).Append("\r\n");
            hdr.Append("^PR").Append(Math.Max(1, Math.Min(6, speed))).Append("\r\n");
            hdr.Append(MediaMode == 0 ? "^MNN\r\n" : "^MNY\r\n");

            // The binary path discards hdr and builds its own header, so any header change must be
            // made in BuildZplBinary too.
            if (GfaStyle == 2)
            {
                // This path builds the same MediaMode header itself, then sends the page as one ^GFB.
                return BuildZplBinary(W, H, ph, gap, packed, rowBytes, extra.ToString(), copies, dark, speed);
            }

            // For a 331-row page and 48-row slices, this gives slices at y = 0, 48, …, 288.
            int step = _tileRows > 0 ? _tileRows : H;
            for (int y = 0; y < H; y += step)
            {
                // The final slice takes only the rows that remain: 331 − 288 = 43 rows, which is
                // 4773 bytes at 111 bytes per row.
                int hh = Math.Min(step, H - y);
                int tileBytes = hh * rowBytes;
                // Each slice is placed at its own row with ^FO, so its ^GFA byte count covers only
                // that slice's rows.
                hdr.Append("^FO0,").Append(y).Append("^GFA,").Append(tileBytes).Append(',');
                if (GfaStyle == 0) hdr.Append(tileBytes).Append(',');
                hdr.Append(rowBytes).Append(',');
                int start = y * rowBytes;
                int end = start + tileBytes;
                // Each packed byte becomes two uppercase hex digits, high nibble first; 0xA5 is
                // written as "A5".
                for (int i = start; i < end; i++)
                    hdr.Append(HexChar(packed[i] >> 4)).Append(HexChar(packed[i] & 15));
                hdr.Append("\r\n");
            }
            // The native code commands follow the raster, so the printer draws them on top of it.
            hdr.Append(extra.ToString());
            hdr.Append("^PQ").Append(Math.Max(1, copies)).Append("\r\n");
            hdr.Append("^XZ\r\n");

            // UTF-8 keeps any non-ASCII field data inside extra intact; the hex and commands are
            // plain ASCII.
            return Encoding.UTF8.GetBytes(hdr.ToString());
        }

        /// <summary>
        /// 逐元素输出 ZPL：线和框用 ^GB，条码/二维码用原生指令，文字和图片各自渲染成一小块 ^GFB。
        /// </summary>
        public static byte[] BuildZplCommand(Dictionary<string, object> render, Dictionary<string, object> data, int copies, int dark, int speed, double dxMm, double dyMm)
        {
            // Same paper reading and size limits as Render, because this path never calls Render.
            var pm = Map(render, "paper");
            double pw = Num(pm, "w", 75), ph = Num(pm, "h", 28), gap = Num(pm, "gap", 2);
            int W = (int)Math.Round(Mm2Dot(pw));
            int H = (int)Math.Round(Mm2Dot(ph));
            if (W <= 0 || H <= 0) throw new Exception("纸张尺寸不合法：" + pw + "×" + ph + "mm");
            if (W > 4000 || H > 4000) throw new Exception("纸张尺寸过大，请检查模板（" + pw + "×" + ph + "mm）");
            // Whole-dot offsets feed ^GB and the code commands, while the unrounded offsets feed
            // the per-element bitmaps, where they become a Graphics translation.
            int ox = (int)Math.Round(Mm2Dot(dxMm));
            int oy = (int)Math.Round(Mm2Dot(dyMm));
            double offX = Mm2Dot(dxMm);
            double offY = Mm2Dot(dyMm);
            // The stream mixes UTF-8 text with the raw binary of each ^GFB, which a StringBuilder
            // could not hold.
            MemoryStream ms = new MemoryStream();

            StringBuilder hdr = new StringBuilder();
            if (MediaMode == 2) hdr.Append("~JG\r\n");
            hdr.Append("^XA\r\n");
            hdr.Append("^PW").Append(W).Append("\r\n");
            int labelLen = H + (int)Math.Round(Mm2Dot(gap));
            hdr.Append("^LL").Append(MediaMode == 0 ? labelLen : H).Append("\r\n");
            hdr.Append("^LH0,0\r\n");
            hdr.Append("~SD").Append(Math.Max(0, Math.Min(30, dark))).Append("\r\n");
            hdr.Append("^PR").Append(Math.Max(1, Math.Min(6, speed))).Append("\r\n");
            hdr.Append(MediaMode == 0 ? "^MNN\r\n" : "^MNY\r\n");
            // Same header as BuildZpl, with the same MediaMode, darkness and speed handling.
            AppendUtf8(ms, hdr.ToString());

            // In this path the type decides the ZPL form: "line" becomes a solid ^GB, "rect" an
            // outlined ^GB, codes become native commands, and images or text become cropped
            // bitmaps.
            foreach (var it in Array(render, "els"))
            {
                var e = it as Dictionary<string, object>;
                if (e == null) continue;
                string t = Str(e, "t", "");
                // The last argument picks an outline (rect) over a solid bar (line).
                if (t == "line") AppendBar(ms, e, ox, oy, false);
                else if (t == "rect") AppendBar(ms, e, ox, oy, true);
                else if (t == "bc" || t == "qr")
                {
                    StringBuilder code = new StringBuilder();
                    AppendCode(code, e, data, ox, oy);
                    AppendUtf8(ms, code.ToString());
                }
                else if (t == "lines" || t == "ogs" || t == "ognote") continue;
                else if (t == "img") AppendElementBitmap(ms, e, data, offX, offY, W, H, true);
                else
                {
                    // Text with no value is skipped so no blank ^GFB block is sent for it.
                    if (TextValue(e, data).Length == 0) continue;
                    AppendElementBitmap(ms, e, data, offX, offY, W, H, false);
                }
            }
            // ^PQ asks for at least one copy even when copies is zero or negative.
            AppendUtf8(ms, "^PQ" + Math.Max(1, copies) + "\r\n^XZ\r\n");
            return ms.ToArray();
        }

        static void AppendUtf8(MemoryStream ms, string s)
        {
            // Null or empty strings write nothing.
            if (string.IsNullOrEmpty(s)) return;
            byte[] b = Encoding.UTF8.GetBytes(s);
            ms.Write(b, 0, b.Length);
        }

        /// <summary>线（实心）或框（描边）写成 ^GB。</summary>
        static void AppendBar(MemoryStream ms, Dictionary<string, object> e, int offX, int offY, bool outline)
        {
            // Defaults match DrawLine: 10 mm wide and 0.4 mm high.
            float x = Mm2Dot(Num(e, "x", 0));
            float y = Mm2Dot(Num(e, "y", 0));
            float w = Mm2Dot(Num(e, "w", 10));
            float h = Mm2Dot(Num(e, "h", 0.4));
            int px = (int)Math.Round(x) + offX;
            int py = (int)Math.Round(y) + offY;
            // Each side is at least one dot, so a hairline element still prints.
            int bw = Math.Max(1, (int)Math.Round(w));
            int bh = Math.Max(1, (int)Math.Round(h));
            if (!outline)
            {
                // Line thickness equals the smaller side, which fills the box: 10 × 0.4 mm gives
                // 118 × 5 dots with thickness 5, a solid bar.
                AppendUtf8(ms, "^FO" + px + "," + py + "^GB" + bw + "," + bh + "," + Math.Max(1, Math.Min(bw, bh)) + ",B^FS\r\n");
            }
            else
            {
                // 0.3 mm is round(3.54) = 4 dots; if two borders would fill the box, e.g. a
                // 6-dot-tall box (8 ≥ 6), the border drops to a quarter of the short side, 6 / 4 =
                // 1.
                int thick = Math.Max(1, (int)Math.Round(Mm2Dot(0.3)));
                if (thick * 2 >= Math.Min(bw, bh)) thick = Math.Max(1, Math.Min(bw, bh) / 4);
                AppendUtf8(ms, "^FO" + px + "," + py + "^GB" + bw + "," + bh + "," + thick + ",B^FS\r\n");
            }
        }

        /// <summary>把单个文字/图片元素渲染成裁剪到纸面内的小位图，以 ^GFB 写出。</summary>
        static void AppendElementBitmap(MemoryStream ms, Dictionary<string, object> e, Dictionary<string, object> data, double offX, double offY, int pageW, int pageH, bool image)
        {
            // Text defaults to a 10 × 4 mm box, the same as DrawText.
            float x = Mm2Dot(Num(e, "x", 0));
            float y = Mm2Dot(Num(e, "y", 0));
            float w = Mm2Dot(Num(e, "w", 10));
            float h = Mm2Dot(Num(e, "h", 4));
            double rot = Num(e, "rot", 0);
            // Rotations of ±90° and ±270° swap the crop's width and height; 270 gives 270 % 180 =
            // 90.
            bool swap = Math.Abs((int)Math.Round(rot)) % 180 == 90;
            // A 10 × 4 mm text at 90° gives 118.11 × 47.24 dots, so the crop is ceil(47.24) = 48
            // wide and ceil(118.11) = 119 tall before padding.
            int bw = (int)Math.Ceiling(swap ? h : w);
            int bh = (int)Math.Ceiling(swap ? w : h);
            if (bw < 1) bw = 1;
            if (bh < 1) bh = 1;
            int pad = 2;
            // The crop is centred on the element's centre, since rotation turns about that centre,
            // and is padded by 2 dots on every side for the extra ink strokes and rounding.
            int left = (int)Math.Round(x + w / 2d - bw / 2d + offX) - pad;
            int top = (int)Math.Round(y + h / 2d - bh / 2d + offY) - pad;
            bw += pad * 2;
            bh += pad * 2;
            // Clipping to the page keeps ^FO at or above zero and the bitmap inside the label.
            int x0 = Math.Max(0, left);
            int y0 = Math.Max(0, top);
            int x1 = Math.Min(pageW, left + bw);
            int y1 = Math.Min(pageH, top + bh);
            // An element wholly off the page sends nothing.
            if (x1 <= x0 || y1 <= y0) return;
            int cw = x1 - x0;
            int ch = y1 - y0;
            using (Bitmap bmp = new Bitmap(cw, ch, PixelFormat.Format32bppArgb))
            {
                using (Graphics g = Graphics.FromImage(bmp))
                {
                    g.Clear(Color.White);
                    g.PageUnit = GraphicsUnit.Pixel;
                    g.SmoothingMode = SmoothingMode.None;
                    g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.SingleBitPerPixelGridFit;
                    g.InterpolationMode = InterpolationMode.NearestNeighbor;
                    // Moving the origin to (−x0, −y0) plus the offset lets DrawImg and DrawText
                    // draw in page coordinates and land inside the crop.
                    g.TranslateTransform((float)(offX - x0), (float)(offY - y0));
                    if (image) DrawImg(g, e); else DrawText(g, e, data);
                }
                int rowBytes = (cw + 7) / 8;
                byte[] packed = PackToBytes(bmp, rowBytes);
                // Both byte counts equal the packed length, and the raw bytes follow the comma
                // directly with no hex encoding.
                AppendUtf8(ms, "^FO" + x0 + "," + y0 + "^GFB," + packed.Length + "," + packed.Length + "," + rowBytes + ",");
                ms.Write(packed, 0, packed.Length);
                AppendUtf8(ms, "^FS\r\n");
            }
        }

        static string TextValue(Dictionary<string, object> e, Dictionary<string, object> data)
        {
            string s;
            // Only type "text" uses the fixed string in "s"; every other type reads data[f], and a
            // missing key or null value counts as empty.
            if (Str(e, "t", "") == "text") s = Str(e, "s", "");
            else
            {
                string f = Str(e, "f", "");
                // A null data dictionary also gives an empty value.
                object v = (data != null && data.ContainsKey(f)) ? data[f] : null;
                s = v == null ? "" : v.ToString();
            }
            // An empty value stays empty, so a prefix or suffix is never printed alone.
            if (s.Length == 0) return "";
            return Str(e, "pre", "") + s + Str(e, "suf", "");
        }

        static void DrawText(Graphics g, Dictionary<string, object> e, Dictionary<string, object> data)
        {
            string s = TextValue(e, data);
            // Empty text draws nothing, matching the skip in BuildZplCommand.
            if (s.Length == 0) return;
            float x = Mm2Dot(Num(e, "x", 0));
            float y = Mm2Dot(Num(e, "y", 0));
            float w = Mm2Dot(Num(e, "w", 10));
            float h = Mm2Dot(Num(e, "h", 4));
            float fsMm = (float)Num(e, "fs", 3);
            // At 300 dpi a 3 mm font is 35.43 × 0.95 ≈ 33.66 px; the font is never smaller than 6
            // px.
            float px = Math.Max(6f, Mm2Dot(fsMm) * 0.95f);
            string al = Str(e, "al", "l");
            bool bold = Bool(e, "b");
            // Only "r" selects dark red; in ZPL packing that red has luminance (200 × 77) >> 8 =
            // 60, under 128, so it prints black.
            Color color = Str(e, "c", "k") == "r" ? Color.FromArgb(200, 0, 0) : Color.Black;
            double rot = Num(e, "rot", 0);
            // The saved state is restored after drawing so the rotation does not affect later
            // elements on the same Graphics.
            GraphicsState state = g.Save();
            // Rotation turns about the centre of the element's box.
            if (rot != 0)
            {
                float cx = x + w / 2f;
                float cy = y + h / 2f;
                g.TranslateTransform(cx, cy);
                g.RotateTransform((float)rot);
                g.TranslateTransform(-cx, -cy);
            }
            // NewFont picks the first installed family from its list.
            Font font = NewFont(px, bold);
            try
            {
                // 放不下先缩字号，缩到下限仍放不下再截断加省略号
                float minPx = Math.Max(8f, Mm2Dot(1.8));
                // The minimum is the larger of 8 px and 1.8 mm (21.26 px at 300 dpi); each step
                // cuts the size by 7%, and the last step lands exactly on the minimum.
                while (px > minPx && g.MeasureString(s, font).Width > w)
                {
                    px = Math.Max(minPx, px * 0.93f);
                    font.Dispose();
                    font = NewFont(px, bold);
                }
                // If the text still does not fit at the minimum size, characters are dropped from
                // the end until it fits, then an ellipsis is added.
                if (g.MeasureString(s, font).Width > w)
                {
                    while (s.Length > 1 && g.MeasureString(s, font).Width > w) s = s.Substring(0, s.Length - 1);
                    s = s.TrimEnd() + "…";
                }
            }
            catch { }
            // Any measuring failure is swallowed above, so drawing goes ahead with the current
            // font and text.
            using (SolidBrush brush = new SolidBrush(color))
            using (StringFormat sf = new StringFormat())
            {
                // "c" centres and "r" right-aligns; any other value left-aligns. Text is always
                // centred vertically and never wrapped.
                sf.Alignment = al == "c" ? StringAlignment.Center : al == "r" ? StringAlignment.Far : StringAlignment.Near;
                sf.LineAlignment = StringAlignment.Center;
                sf.Trimming = StringTrimming.None;
                sf.FormatFlags = StringFormatFlags.NoWrap;
                RectangleF rc = new RectangleF(x, y, Math.Max(1f, w), Math.Max(1f, h));
                g.DrawString(s, font, brush, rc, sf);
                // Extra copies one dot right, and then one dot down, thicken strokes according to
                // InkLevel.
                if (InkLevel > 0) g.DrawString(s, font, brush, new RectangleF(x + 1f, y, Math.Max(1f, w), Math.Max(1f, h)), sf);
                if (InkLevel > 1) g.DrawString(s, font, brush, new RectangleF(x, y + 1f, Math.Max(1f, w), Math.Max(1f, h)), sf);
                // Restoring inside the using block undoes the rotation before the font is
                // released.
                g.Restore(state);
            }
            font.Dispose();
        }

        static Font NewFont(float px, bool bold)
        {
            // Both the English and the Chinese family names are tried, then fallback families.
            string[] names = new string[] { "Microsoft YaHei", "微软雅黑", "SimHei", "宋体", "Arial" };
            FontStyle style = bold ? FontStyle.Bold : FontStyle.Regular;
            foreach (string name in names)
            {
                try
                {
                    Font f = new Font(name, px, style, GraphicsUnit.Pixel);
                    // GDI+ can substitute another family when the requested one is not installed,
                    // so the font is accepted only if its name matches the request.
                    if (string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase)) return f;
                }
                catch { }
            }
            // Used when none of the listed families is installed.
            return new Font(FontFamily.GenericSansSerif, px, style, GraphicsUnit.Pixel);
        }

        static void DrawLine(Graphics g, Dictionary<string, object> e)
        {
            float x = Mm2Dot(Num(e, "x", 0));
            float y = Mm2Dot(Num(e, "y", 0));
            float w = Mm2Dot(Num(e, "w", 10));
            float h = Mm2Dot(Num(e, "h", 0.4));
            using (SolidBrush brush = new SolidBrush(Color.Black))
            {
                // A line is a filled rectangle, at least one pixel in each direction.
                g.FillRectangle(brush, x, y, Math.Max(1f, w), Math.Max(1f, h));
            }
        }

        static void DrawRect(Graphics g, Dictionary<string, object> e)
        {
            float x = Mm2Dot(Num(e, "x", 0));
            float y = Mm2Dot(Num(e, "y", 0));
            float w = Mm2Dot(Num(e, "w", 10));
            float h = Mm2Dot(Num(e, "h", 6));
            // The border is 0.3 mm (3.54 px) thick, unrounded, and drawn inside the box.
            float t = Math.Max(1f, Mm2Dot(0.3));
            using (SolidBrush brush = new SolidBrush(Color.Black))
            {
                // Top, bottom, left and right strips; the corners are painted twice.
                g.FillRectangle(brush, x, y, w, t);
                g.FillRectangle(brush, x, y + h - t, w, t);
                g.FillRectangle(brush, x, y, t, h);
                g.FillRectangle(brush, x + w - t, y, t, h);
            }
        }

        static void DrawImg(Graphics g, Dictionary<string, object> e)
        {
            string src = Str(e, "src", "");
            // Only data URIs with "base64," are drawn; the search ignores case, and sources
            // without it draw nothing.
            int idx = src.IndexOf("base64,", StringComparison.OrdinalIgnoreCase);
            if (idx < 0) return;
            try
            {
                // The 7 skipped characters are "base64,". Bad base64 or image data is caught
                // below, and the element is left blank.
                byte[] bytes = Convert.FromBase64String(src.Substring(idx + 7));
                using (MemoryStream ms = new MemoryStream(bytes))
                using (Image img = Image.FromStream(ms))
                {
                    float x = Mm2Dot(Num(e, "x", 0));
                    float y = Mm2Dot(Num(e, "y", 0));
                    float w = Mm2Dot(Num(e, "w", 20));
                    float h = Mm2Dot(Num(e, "h", 8));
                    // Whole-dot target size for a rebuilt barcode, so each bar edge falls on a dot
                    // boundary.
                    int tw = (int)Math.Round(Math.Max(1f, w));
                    int th = (int)Math.Round(Math.Max(1f, h));
                    // The bitmap is null when the image is not barcode-like; using accepts null.
                    using (Bitmap bars = TryRebuildBarcode(img, tw, th))
                    {
                        double rot = Num(e, "rot", 0);
                        GraphicsState state = g.Save();
                        if (rot != 0)
                        {
                            float cx = x + w / 2f;
                            float cy = y + h / 2f;
                            g.TranslateTransform(cx, cy);
                            g.RotateTransform((float)rot);
                            g.TranslateTransform(-cx, -cy);
                        }
                        // Rebuilt bars are drawn unscaled at a rounded position; other images are
                        // stretched to the box with nearest-neighbour sampling set by the caller.
                        if (bars != null)
                            g.DrawImage(bars, new RectangleF((float)Math.Round(x), (float)Math.Round(y), tw, th));
                        else
                            g.DrawImage(img, new RectangleF(x, y, Math.Max(1f, w), Math.Max(1f, h)));
                        g.Restore(state);
                    }
                }
            }
            catch (Exception) { }
        }

        /// <summary>每一列的平均亮度（0..255）。</summary>
        internal static int[] LumaColumns(Image img)
        {
            // Returns null for an empty image or any failure.
            try
            {
                // Example: for a 200 × 50 image the result has 200 entries, each the mean over 50
                // rows.
                int w = img.Width;
                int h = img.Height;
                if (w <= 0 || h <= 0) return null;
                using (Bitmap bmp = new Bitmap(img))
                {
                    BitmapData bd = bmp.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
                    try
                    {
                        int stride = bd.Stride;
                        byte[] buf = new byte[stride * h];
                        // The whole locked buffer, stride padding included, is copied in one go;
                        // only the first w × 4 bytes of each row are read.
                        Marshal.Copy(bd.Scan0, buf, 0, buf.Length);
                        long[] sums = new long[w];
                        for (int y = 0; y < h; y++)
                        {
                            int row = y * stride;
                            for (int x = 0; x < w; x++)
                            {
                                int p = row + x * 4;
                                // Pixels are BGRA; the three colour bytes are averaged and alpha
                                // is ignored.
                                sums[x] += (buf[p] + buf[p + 1] + buf[p + 2]) / 3;
                            }
                        }
                        int[] cols = new int[w];
                        // Integer division truncates; a column of pure white (255) stays 255.
                        for (int x = 0; x < w; x++) cols[x] = (int)(sums[x] / h);
                        return cols;
                    }
                    finally { bmp.UnlockBits(bd); }
                }
            }
            catch { return null; }
        }

        /// <summary>横向、列亮度基本只有黑白两种的图片视为一维条码。</summary>
        internal static bool BarcodeLike(Image img, int[] luma)
        {
            if (img == null || luma == null) return false;
            int w = img.Width;
            int h = img.Height;
            // Images narrower than 20 pixels or shorter than 4 are rejected.
            if (w < 20 || h < 4) return false;
            // The image must be at least 1.6 times wider than tall; 200 × 125 passes, 200 × 126
            // does not.
            if (w < h * 8 / 5) return false;
            int dark = 0, light = 0, mid = 0;
            foreach (int v in luma)
            {
                if (v < 64) dark++;
                else if (v > 192) light++;
                else mid++;
            }
            // For w = 200, more than 30 grey columns (luminance 64..192) rejects the image.
            if (mid > w * 15 / 100) return false;
            // Each of dark and light must be at least 5% of the columns, 10 of 200.
            if (dark < w * 5 / 100 || light < w * 5 / 100) return false;
            // More than 92% dark columns (over 184 of 200) is treated as a solid block, not bars.
            if (dark > w * 92 / 100) return false;
            return true;
        }

        /// <summary>把条码图片按列重新画成目标尺寸的清晰黑条；不像条码时返回 null。</summary>
        internal static Bitmap TryRebuildBarcode(Image img, int tw, int th)
        {
            try
            {
                // Targets under 4 dots wide or 2 high are left to normal image drawing.
                if (tw < 4 || th < 2) return null;
                int[] luma = LumaColumns(img);
                if (!BarcodeLike(img, luma)) return null;
                int n = luma.Length;
                List<double[]> bars = new List<double[]>();
                bool inBar = false;
                double start = 0;
                for (int i = 0; i < n; i++)
                {
                    // Columns under 128 are bars; each run is stored as [first column, column
                    // after the last].
                    bool black = luma[i] < 128;
                    if (black && !inBar)
                    {
                        inBar = true;
                        start = i;
                    }
                    else if (!black && inBar)
                    {
                        inBar = false;
                        bars.Add(new double[] { start, i });
                    }
                }
                // A bar reaching the right edge is closed at n.
                if (inBar) bars.Add(new double[] { start, n });
                // No bars, or more than 400, falls back to drawing the original image.
                if (bars.Count == 0 || bars.Count > 400) return null;

                Bitmap bmp = new Bitmap(tw, th, PixelFormat.Format32bppArgb);
                using (Graphics g = Graphics.FromImage(bmp))
                {
                    g.Clear(Color.White);
                    using (SolidBrush brush = new SolidBrush(Color.Black))
                    {
                        // Example: n = 200 and tw = 236 give a scale of 1.18; a bar [10, 13] maps
                        // to x0 = round(11.8) = 12 and x1 = round(15.34) = 15.
                        double scale = (double)tw / n;
                        int last = 0;
                        foreach (double[] bar in bars)
                        {
                            int x0 = (int)Math.Round(bar[0] * scale);
                            int x1 = (int)Math.Round(bar[1] * scale);
                            // Clamping to the previous end stops rounding from overlapping bars;
                            // each bar is at least one dot wide and never passes tw.
                            if (x0 < last) x0 = last;
                            if (x1 < x0 + 1) x1 = x0 + 1;
                            if (x1 > tw) x1 = tw;
                            if (x1 > x0) g.FillRectangle(brush, x0, 0, x1 - x0, th);
                            last = x1;
                        }
                    }
                }
                return bmp;
            }
            catch { return null; }
        }

        static void DrawCodeBox(Graphics g, Dictionary<string, object> e, Dictionary<string, object> data)
        {
            string f = Str(e, "f", "");
            // Shows the raw field value without prefix or suffix; a missing value leaves just the
            // dashed box.
            object v = (data != null && data.ContainsKey(f)) ? data[f] : null;
            string s = v == null ? "" : v.ToString();
            float x = Mm2Dot(Num(e, "x", 0));
            float y = Mm2Dot(Num(e, "y", 0));
            float w = Mm2Dot(Num(e, "w", 20));
            float h = Mm2Dot(Num(e, "h", 8));
            using (Pen pen = new Pen(Color.FromArgb(150, 150, 150), Math.Max(1f, Mm2Dot(0.15))))
            {
                pen.DashStyle = DashStyle.Dash;
                g.DrawRectangle(pen, x, y, Math.Max(1f, w), Math.Max(1f, h));
            }
            // The label text is at most 2.2 mm (25.98 px) and at most a third of the box height,
            // but never under 6 px.
            float px = Math.Max(6f, Math.Min(Mm2Dot(2.2), h / 3f));
            using (Font font = NewFont(px, false))
            using (SolidBrush brush = new SolidBrush(Color.FromArgb(140, 140, 140)))
            using (StringFormat sf = new StringFormat())
            {
                sf.Alignment = StringAlignment.Center;
                sf.LineAlignment = StringAlignment.Center;
                g.DrawString(s, font, brush, new RectangleF(x, y, Math.Max(1f, w), Math.Max(1f, h)), sf);
            }
        }

        /// <summary>条码（^BC，Code 128）或二维码（^BQ）的原生 ZPL 指令。</summary>
        static void AppendCode(StringBuilder sb, Dictionary<string, object> e, Dictionary<string, object> data, int offX, int offY)
        {
            string f = Str(e, "f", "");
            object v = (data != null && data.ContainsKey(f)) ? data[f] : null;
            string s = v == null ? "" : v.ToString();
            // An empty value writes no command, not even ^CI28.
            if (s.Length == 0) return;
            int x = (int)Math.Round(Mm2Dot(Num(e, "x", 0))) + offX;
            int y = (int)Math.Round(Mm2Dot(Num(e, "y", 0))) + offY;
            int w = (int)Math.Round(Mm2Dot(Num(e, "w", 20)));
            int h = (int)Math.Round(Mm2Dot(Num(e, "h", 8)));
            // Double quotes become single quotes and carets become spaces, so the value cannot end
            // the field or start a command.
            string fd = s.Replace("\"", "'").Replace("^", " ");
            // ^CI28 makes the printer read the field data as UTF-8, which is how it is sent.
            sb.Append("^CI28");
            if (Str(e, "t", "") == "qr")
            {
                // Magnification is the short side divided by 55, clamped to 1..10; a 20 × 8 mm box
                // is 236 × 94 dots, and round(94 / 55) = 2.
                int mag = Math.Max(1, Math.Min(10, (int)Math.Round(Math.Min(w, h) / 55d)));
                sb.Append("^FO").Append(x).Append(',').Append(y).Append("^BQN,2,").Append(mag).Append("^FDLA,").Append(fd).Append("^FS\r\n");
            }
            else
            {
                bool digits = true;
                foreach (char ch in s)
                {
                    if (ch < '0' || ch > '9') { digits = false; break; }
                }
                // All-digit data is counted as two digits per symbol, rounded up; any other data
                // counts one symbol per character.
                int symbols = digits ? (s.Length + 1) / 2 : s.Length;
                // For "12345678" that is 4 symbols and 11 × 7 + 13 = 90 modules; for "AB-12" it is
                // 5 symbols and 101 modules.
                int modules = 11 * (symbols + 3) + 13;
                // The module width is how many whole dots fit: floor(236 / 90) = 2. It is then
                // clamped to 2..5.
                int module = (int)Math.Floor((double)w / Math.Max(1, modules));
                if (module < 2) module = 2;
                if (module > 5) module = 5;
                // Steps down once if the code would be wider than the box, but never below 2 dots,
                // so wide data can still overflow the box.
                if (module * modules > w) module = Math.Max(2, module - 1);
                // Even-length digit strings get ">;" to start Code 128 in subset C, which packs
                // two digits per symbol.
                if (digits && s.Length % 2 == 0) fd = ">;" + fd;
                // The field origin is 6 dots right of the element's x; the bar height is h, and
                // the interpretation line is printed below the bars.
                sb.Append("^FO").Append(x + 6).Append(',').Append(y).Append("^BY").Append(module).Append(",2,").Append(h)
                  .Append("^BCN,").Append(h).Append(",Y,N,N^FD").Append(fd).Append("^FS\r\n");
            }
        }

        /// <summary>GfaStyle=2：整页 ^GFB 二进制。</summary>
        static byte[] BuildZplBinary(int W, int H, double ph, double gap, byte[] raw, int rowBytes, string extra, int copies, int dark, int speed)
        {
            // Same label-length rule as BuildZpl: the gap is added only when MediaMode is 0.
            int labelLen = H + (int)Math.Round(Mm2Dot(gap));
            StringBuilder hdr = new StringBuilder();
            if (MediaMode == 2) hdr.Append("~JG\r\n");
            hdr.Append("^XA\r\n");
            hdr.Append("^PW").Append(W).Append("\r\n");
            hdr.Append("^LL").Append(MediaMode == 0 ? labelLen : H).Append("\r\n");
            hdr.Append("^LH0,0\r\n");
            hdr.Append("~SD").Append(Math.Max(0, Math.Min(30, dark))).Append("\r\n");
            hdr.Append("^PR").Append(Math.Max(1, Math.Min(6, speed))).Append("\r\n");
            hdr.Append(MediaMode == 0 ? "^MNN\r\n" : "^MNY\r\n");
            // The byte counts both equal the full page's packed length, and rowBytes gives the row
            // width.
            hdr.Append("^FO0,0^GFB,").Append(raw.Length).Append(',').Append(raw.Length).Append(',').Append(rowBytes).Append(',');
            StringBuilder tail = new StringBuilder();
            tail.Append("\r\n").Append(extra);
            tail.Append("^PQ").Append(Math.Max(1, copies)).Append("\r\n^XZ\r\n");
            // The header is pure ASCII; the tail is UTF-8 because extra may hold non-ASCII field
            // data.
            byte[] h = Encoding.ASCII.GetBytes(hdr.ToString());
            byte[] t = Encoding.UTF8.GetBytes(tail.ToString());
            byte[] result = new byte[h.Length + raw.Length + t.Length];
            Buffer.BlockCopy(h, 0, result, 0, h.Length);
            Buffer.BlockCopy(raw, 0, result, h.Length, raw.Length);
            Buffer.BlockCopy(t, 0, result, h.Length + raw.Length, t.Length);
            return result;
        }

        /// <summary>位图按亮度阈值 128 二值化成 1 位点阵，黑 = 1，高位在左。</summary>
        static byte[] PackToBytes(Bitmap bmp, int rowBytes)
        {
            // The array starts zeroed, so padding bits past the image width and white pixels stay
            // 0.
            byte[] result = new byte[rowBytes * bmp.Height];
            Rectangle rect = new Rectangle(0, 0, bmp.Width, bmp.Height);
            BitmapData bd = bmp.LockBits(rect, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            try
            {
                int stride = bd.Stride;
                byte[] line = new byte[stride];
                for (int y = 0; y < bd.Height; y++)
                {
                    Marshal.Copy(new IntPtr(bd.Scan0.ToInt64() + (long)y * stride), line, 0, stride);
                    int row = y * rowBytes;
                    for (int x = 0; x < bd.Width; x++)
                    {
                        int p = x * 4;
                        int b = line[p];
                        int gr = line[p + 1];
                        int r = line[p + 2];
                        // Weights 77 + 151 + 28 = 256, so >> 8 keeps the 0..255 range; white gives
                        // 255, and pure red gives (255 × 77) >> 8 = 76, which is black.
                        int lum = (r * 77 + gr * 151 + b * 28) >> 8;
                        // Pixel x goes into byte x / 8 with mask 128 >> (x % 8); x = 10 sets bit
                        // 0x20 of byte 1.
                        if (lum < 128) result[row + (x >> 3)] |= (byte)(128 >> (x & 7));
                    }
                }
            }
            finally { bmp.UnlockBits(bd); }
            return result;
        }

        /// <summary>
        /// Maps 0..15 to '0'..'9' and 'A'..'F'.
        /// </summary>
        static char HexChar(int v) { return (char)(v < 10 ? '0' + v : 'A' + v - 10); }

        // ---------------- 帮助 ----------------

        static Dictionary<string, object> Map(Dictionary<string, object> o, string k)
        {
            // A missing key or a value that is not a dictionary gives a new empty map, so later
            // lookups fall back to their defaults.
            object v; return (o != null && o.TryGetValue(k, out v)) ? (v as Dictionary<string, object> ?? new Dictionary<string, object>()) : new Dictionary<string, object>();
        }
        static List<object> Array(Dictionary<string, object> o, string k)
        {
            object v;
            if (o != null && o.TryGetValue(k, out v))
            {
                var a = v as ArrayList;
                // Both ArrayList and object[] are accepted and copied into a new list; any other
                // type gives an empty list.
                if (a != null) return new List<object>(a.ToArray());
                var arr = v as object[];
                if (arr != null) return new List<object>(arr);
            }
            return new List<object>();
        }
        static string Str(Dictionary<string, object> o, string k, string def)
        {
            object v;
            // An empty string counts as missing and returns the default.
            if (o != null && o.TryGetValue(k, out v) && v != null) { string s = v.ToString(); return s.Length > 0 ? s : def; }
            return def;
        }
        static double Num(Dictionary<string, object> o, string k, double def)
        {
            object v;
            if (o != null && o.TryGetValue(k, out v) && v != null)
            {
                double d;
                // Parsed with invariant culture and NumberStyles.Any, so "75" or "2.5" work
                // whatever the system locale; unparsable text gives the default.
                if (double.TryParse(v.ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out d)) return d;
            }
            return def;
        }
        static bool Bool(Dictionary<string, object> o, string k)
        {
            object v;
            if (o != null && o.TryGetValue(k, out v) && v != null)
            {
                if (v is bool) return (bool)v;
                string s = v.ToString().ToLowerInvariant();
                // Besides real booleans, only "true" or "1", in any letter case, count as true.
                return s == "true" || s == "1";
            }
            return false;
        }
        static string Fmt(double v) { return v.ToString("0.##", CultureInfo.InvariantCulture); }
    }
}
