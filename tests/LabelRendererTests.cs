/*
 * Exercises LabelRenderer's preview render, whole-page ZPL path, per-element ZPL path and
 * barcode-picture detector. Each test feeds a JSON template and data, then checks exact ZPL text
 * or counts pixels. LabelRenderer's settings are static, so the constructor resets them; xUnit
 * builds a fresh instance for every test, which lets a test change a setting without affecting the
 * others. Sizes in the templates are in millimetres, so at the fixed 254 dpi every position checks
 * as ten times its millimetre value.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;
using Xunit;

namespace GoldLabelAgent
{
    public class LabelRendererTests
    {
        // 254 dpi makes 1 mm exactly 10 dots.
        public LabelRendererTests()
        {
            LabelRenderer.Dpi = 254;
            LabelRenderer.TileRows = 48;
            LabelRenderer.GfaStyle = 0;
            LabelRenderer.InkLevel = 1;
            // Under MediaMode 0 the asserted headers carry ^MNN and a ^LL 20 dots longer than the
            // paper, e.g. 120 for a 10 mm label.
            LabelRenderer.MediaMode = 0;
        }

        // Templates and data in the shape the agent's JavaScriptSerializer hands in.
        static Dictionary<string, object> Json(string s)
        {
            // Because every backtick becomes a double quote, a literal quote inside data must be
            // written as an escaped backtick.
            return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(s.Replace('`', '"'));
        }

        static string Ascii(byte[] b) { return Encoding.ASCII.GetString(b); }

        static byte[] Cmd(string template, string data)
        {
            // The fixed arguments are one copy, darkness 20, speed 3 and no offset, which appear
            // in the output as ~SD20 and ^PR3.
            return LabelRenderer.BuildZplCommand(Json(template), Json(data), 1, 20, 3, 0, 0);
        }

        static int Count(Bitmap bmp, Color c)
        {
            int n = 0;
            for (int y = 0; y < bmp.Height; y++)
                for (int x = 0; x < bmp.Width; x++)
                    if (bmp.GetPixel(x, y).ToArgb() == c.ToArgb()) n++;
            return n;
        }

        // One column a character: '#' black, 'd' dark grey, '-' mid grey, anything else white.
        static Bitmap Picture(string cols, int h)
        {
            Bitmap bmp = new Bitmap(cols.Length, h);
            for (int x = 0; x < cols.Length; x++)
            {
                Color c = cols[x] == '#' ? Color.Black : cols[x] == 'd' ? Color.FromArgb(60, 60, 60) : cols[x] == '-' ? Color.Gray : Color.White;
                for (int y = 0; y < h; y++) bmp.SetPixel(x, y, c);
            }
            return bmp;
        }

        /// <summary>
        /// Forty columns, with black at columns 4–7 and 20–21. Other tests reuse it in grey, tall
        /// and solid variants.
        /// </summary>
        const string Bars = "....####............##..................";

        const string Codes = "{`paper`:{`w`:30,`h`:10},`els`:[{`t`:`bc`,`x`:1,`y`:1,`w`:20,`h`:8,`f`:`sku`},{`t`:`qr`,`x`:22,`y`:1,`w`:7,`h`:7,`f`:`sku`}]}";

        [Fact]
        public void RenderDrawsCodesAsDashedBoxesAndReturnsTheirCommands()
        {
            StringBuilder extra = new StringBuilder();
            using (Bitmap bmp = LabelRenderer.Render(Json(Codes), Json("{`sku`:`A1`}"), extra, true, 0, 0))
            {
                Assert.Equal(new Size(300, 100), bmp.Size);
                // 150,150,150 is the dashed-box grey.
                Assert.True(Count(bmp, Color.FromArgb(150, 150, 150)) > 100);
            }
            // A barcode at x = 1 mm lands at ^FO16, 6 dots right of 10. Its 8 mm height gives
            // 80-dot bars.
            Assert.Contains("^FO16,10^BY2,2,80^BCN,80,Y,N,N^FDA1^FS\r\n", extra.ToString());
            Assert.Contains("^FO220,10^BQN,2,1^FDLA,A1^FS\r\n", extra.ToString());

            StringBuilder extra2 = new StringBuilder();
            // Without the preview flag no dashed grey is drawn, yet the collected commands are
            // identical.
            using (Bitmap bmp = LabelRenderer.Render(Json(Codes), Json("{`sku`:`A1`}"), extra2))
                Assert.Equal(0, Count(bmp, Color.FromArgb(150, 150, 150)));
            Assert.Equal(extra.ToString(), extra2.ToString());
        }

        [Fact]
        public void BuildZplSendsThePageAsTilesThenTheCodes()
        {
            string t = "{`paper`:{`w`:30,`h`:10},`els`:[{`t`:`line`,`x`:0,`y`:2,`w`:30,`h`:1},{`t`:`bc`,`x`:0,`y`:0,`f`:`sku`}]}";
            string zpl = Ascii(LabelRenderer.BuildZpl(Json(t), Json("{`sku`:`A1`}"), 2, 20, 3, 0, 1));
            Assert.StartsWith("^XA\r\n^PW300\r\n^LL120\r\n", zpl);
            // The line, moved down by dy = 1 mm, fills rows 30..39 across the whole width.
            Assert.Contains("^FO0,0^GFA,1824,1824,38,", zpl);
            // A full 300-dot row is 37 bytes of ones plus 4 set bits: 74 F digits, then F0.
            Assert.Contains(new string('F', 74) + "F0", zpl);
            // Codes follow every graphic tile, and the barcode at y = 0 moves to 10 because of dy.
            Assert.True(zpl.IndexOf("^FO6,10^BY") > zpl.LastIndexOf("^GFA"));
            Assert.EndsWith("^FS\r\n^PQ2\r\n^XZ\r\n", zpl);
        }

        [Fact]
        public void BuildZplCommandSendsEachElementOnItsOwn()
        {
            string t = "{`paper`:{`w`:30,`h`:10},`els`:[{`t`:`line`,`x`:0,`y`:2,`w`:30,`h`:1},{`t`:`rect`,`x`:1,`y`:1,`w`:5,`h`:5},"
                + "{`t`:`text`,`x`:10,`y`:3,`w`:10,`h`:4,`s`:`Hi 你好`},{`t`:`bc`,`x`:0,`y`:0,`f`:`sku`}]}";
            string zpl = Ascii(Cmd(t, "{`sku`:`A1`}"));
            // The line becomes a ^GB filled to its 10-dot height, and the rect becomes an outline
            // 3 dots thick. Neither needs a graphic.
            Assert.StartsWith("^XA\r\n^PW300\r\n^LL120\r\n^LH0,0\r\n~SD20\r\n^PR3\r\n^MNN\r\n^FO0,20^GB300,10,10,B^FS\r\n^FO10,10^GB50,50,3,B^FS\r\n", zpl);
            // The 100 × 40 dot text box with a 2-dot pad each side: 104 × 44 dots, 13 bytes a row.
            Assert.Contains("^FO98,28^GFB,572,572,13,", zpl);
            Assert.Contains("^FS\r\n^CI28^FO6,0^BY", zpl);
            Assert.EndsWith("^PQ1\r\n^XZ\r\n", zpl);
        }

        [Fact]
        public void RenderRebuildsABarcodePictureIntoCrispBars()
        {
            string src;
            using (Bitmap pic = Picture(Bars.Replace('#', 'd'), 10))
            using (MemoryStream ms = new MemoryStream())
            {
                pic.Save(ms, ImageFormat.Png);
                src = "data:image/png;base64," + Convert.ToBase64String(ms.ToArray());
            }
            // The 40 × 10 picture fills 10 × 1 mm, that is 100 × 10 dots.
            string t = "{`paper`:{`w`:30,`h`:10},`els`:[{`t`:`img`,`x`:0,`y`:0,`w`:10,`h`:1,`src`:`" + src + "`}]}";
            using (Bitmap bmp = LabelRenderer.Render(Json(t), null, new StringBuilder()))
            {
                // Grey source bars become black; 40 columns scale by 2.5 to 100 dots.
                int[] black = { 10, 19, 50, 54 };
                // Column 4 maps to dot 10 and column 8 to dot 20, so 10 and 19 bound the wide bar.
                // Columns 20–21 map to dots 50–54. The listed white dots are the neighbours just
                // outside each bar.
                int[] white = { 9, 20, 49, 55 };
                foreach (int x in black) Assert.Equal(Color.Black.ToArgb(), bmp.GetPixel(x, 5).ToArgb());
                foreach (int x in white) Assert.Equal(Color.White.ToArgb(), bmp.GetPixel(x, 5).ToArgb());
            }
        }

        /// <summary>
        /// Darkness is clamped to 0–30 and speed to 1–6. Modes 1 and 2 switch to ^MNY with ^LL280
        /// instead of 300, and mode 2 also sends ~JG before ^XA.
        /// </summary>
        [Theory]
        [InlineData(0, 99, 0, "^XA\r\n^PW750\r\n^LL300\r\n^LH0,0\r\n~SD30\r\n^PR1\r\n^MNN\r\n")]
        [InlineData(1, -5, 9, "^XA\r\n^PW750\r\n^LL280\r\n^LH0,0\r\n~SD0\r\n^PR6\r\n^MNY\r\n")]
        [InlineData(2, 15, 4, "~JG\r\n^XA\r\n^PW750\r\n^LL280\r\n^LH0,0\r\n~SD15\r\n^PR4\r\n^MNY\r\n")]
        public void HeaderFollowsMediaModeAndClampsDarknessAndSpeedOnEveryPath(int mode, int dark, int speed, string header)
        {
            LabelRenderer.MediaMode = mode;
            // An empty template falls back to a default page 750 dots wide.
            var t = Json("{}");
            Assert.StartsWith(header, Ascii(LabelRenderer.BuildZpl(t, null, 1, dark, speed, 0, 0)));
            Assert.StartsWith(header, Ascii(LabelRenderer.BuildZplCommand(t, null, 1, dark, speed, 0, 0)));
            // The binary page path must emit the same header.
            LabelRenderer.GfaStyle = 2;
            Assert.StartsWith(header, Ascii(LabelRenderer.BuildZpl(t, null, 1, dark, speed, 0, 0)));
        }

        [Fact]
        public void PageGraphicFollowsTileRowsAndGfaStyle()
        {
            var t = Json("{}");
            string zpl = Ascii(LabelRenderer.BuildZpl(t, null, 1));
            // 280 rows of 94 bytes in 48-row tiles: five full tiles, then 40 rows.
            Assert.Equal(6, zpl.Split(new string[] { "^GFA," }, StringSplitOptions.None).Length - 1);
            // The second tile starts at row 48 and holds 48 × 94 = 4512 bytes.
            Assert.Contains("^FO0,48^GFA,4512,4512,94,", zpl);
            Assert.Contains("^FO0,240^GFA,3760,3760,94,", zpl);

            // TileRows 0 sends the page as one graphic. GfaStyle 1 drops the second byte count and
            // writes 26320 bytes as 52640 hex digits.
            LabelRenderer.TileRows = 0;
            LabelRenderer.GfaStyle = 1;
            zpl = Ascii(LabelRenderer.BuildZpl(t, null, 1));
            Assert.Contains("^FO0,0^GFA,26320,94," + new string('0', 52640) + "\r\n^PQ1", zpl);

            LabelRenderer.GfaStyle = 2;
            // Raw binary data is checked by length: exactly 26320 bytes, then the trailer.
            byte[] bin = LabelRenderer.BuildZpl(t, null, 1);
            string head = "^MNN\r\n^FO0,0^GFB,26320,26320,94,";
            int at = Ascii(bin).IndexOf(head) + head.Length;
            Assert.Equal("\r\n^PQ1\r\n^XZ\r\n", Ascii(bin).Substring(at + 26320));
        }

        [Fact]
        public void BadPaperSizesAreRefusedByEveryJob()
        {
            // Width 0 and height 401 mm each produce their own message prefix.
            string[] papers = { "{`paper`:{`w`:0}}", "{`paper`:{`h`:401}}" };
            string[] messages = { "纸张尺寸不合法", "纸张尺寸过大" };
            for (int i = 0; i < 2; i++)
            {
                var t = Json(papers[i]);
                Assert.StartsWith(messages[i], Assert.Throws<Exception>(() => LabelRenderer.Render(t, null, new StringBuilder())).Message);
                Assert.StartsWith(messages[i], Assert.Throws<Exception>(() => LabelRenderer.BuildZplCommand(t, null, 1, 20, 3, 0, 0)).Message);
            }
        }

        [Fact]
        public void CodeCommandsFollowTheirRules()
        {
            string t = "{`els`:[{`t`:`bc`,`f`:`even`},{`t`:`bc`,`f`:`odd`,`w`:60},{`t`:`qr`,`f`:`text`,`w`:30,`h`:30},{`t`:`bc`,`f`:`none`},{`t`:`qr`,`f`:`empty`}]}";
            string data = "{`even`:`123456`,`odd`:`12345`,`text`:`a^b\\`c 金`,`empty`:``}";
            string zpl = Encoding.UTF8.GetString(Cmd(t, data));
            // A run of six digits gets the >; prefix, ZPL's Code 128 subset C start, while five
            // digits do not. A 60 mm width raises the module width to 5.
            Assert.Contains("^FO6,0^BY2,2,80^BCN,80,Y,N,N^FD>;123456^FS", zpl);
            Assert.Contains("^FO6,0^BY5,2,80^BCN,80,Y,N,N^FD12345^FS", zpl);
            // In the data, ^ comes out as a space and the double quote as an apostrophe. A 30 mm
            // QR gets magnification 5.
            Assert.Contains("^CI28^FO0,0^BQN,2,5^FDLA,a b'c 金^FS", zpl);
            // The page paths send the field data as UTF-8 too.
            Assert.Contains("^FDLA,a b'c 金^FS", Encoding.UTF8.GetString(LabelRenderer.BuildZpl(Json(t), Json(data), 1)));
            LabelRenderer.GfaStyle = 2;
            Assert.Contains("^FDLA,a b'c 金^FS", Encoding.UTF8.GetString(LabelRenderer.BuildZpl(Json(t), Json(data), 1)));
            // The missing field and the empty field produce no command, leaving three.
            Assert.Equal(3, zpl.Split(new string[] { "^FS" }, StringSplitOptions.None).Length - 1);
        }

        [Fact]
        public void TextBlocksFollowValueAndPage()
        {
            string field = "{`els`:[{`t`:`field`,`x`:5,`y`:5,`f`:`v`,`pre`:`N`,`suf`:`o`}]}";
            // A field with prefix and suffix must produce byte-for-byte the same job as the
            // literal text N1o.
            Assert.Equal(Cmd("{`els`:[{`t`:`text`,`x`:5,`y`:5,`s`:`N1o`}]}", "{}"), Cmd(field, "{`v`:1}"));
            Assert.DoesNotContain("^GFB", Ascii(Cmd(field, "{`v`:``}")));
            Assert.DoesNotContain("^GFB", Ascii(Cmd("{`els`:[{`t`:`text`,`s`:``}]}", "{}")));

            string zpl = Ascii(Cmd("{`els`:[{`t`:`text`,`x`:-3,`y`:1,`s`:`Hi`},{`t`:`text`,`x`:80,`s`:`Hi`}]}", "{}"));
            // 100 × 40 dots with the pad, from x = -32: 68 dots are left on the page.
            Assert.Contains("^FO0,8^GFB,396,396,9,", zpl);
            // The second text starts at 80 mm, beyond the 750-dot page, so it produces no graphic.
            Assert.Equal(1, zpl.Split(new string[] { "^GFB" }, StringSplitOptions.None).Length - 1);
        }

        [Fact]
        public void BarcodeLikeRefusesGreySquareAndDarkPictures()
        {
            using (Bitmap bars = Picture(Bars, 10))
                Assert.True(LabelRenderer.BarcodeLike(bars, LabelRenderer.LumaColumns(bars)));
            // Grey in place of the white gaps makes the detector refuse the picture.
            using (Bitmap grey = Picture(Bars.Replace("......", "-----."), 10))
                Assert.False(LabelRenderer.BarcodeLike(grey, LabelRenderer.LumaColumns(grey)));
            // The same bars 40 rows tall, as high as they are wide, are refused.
            using (Bitmap square = Picture(Bars, 40))
                Assert.False(LabelRenderer.BarcodeLike(square, LabelRenderer.LumaColumns(square)));
            // A picture with 37 of its 40 columns black is refused.
            using (Bitmap dark = Picture(new string('#', 37) + "...", 10))
                Assert.False(LabelRenderer.BarcodeLike(dark, LabelRenderer.LumaColumns(dark)));
        }

        [Fact]
        public void DpiAndInkLevelActOnTheOutput()
        {
            LabelRenderer.Dpi = 203;
            var t = Json("{`paper`:{`w`:30,`h`:10},`els`:[{`t`:`text`,`x`:1,`y`:1,`w`:28,`h`:8,`s`:`Ink 墨`}]}");
            // At 203 dpi, 30 mm rounds to 240 dots and 10 mm to 80, plus 16 dots, about 2 mm,
            // under MediaMode 0.
            Assert.StartsWith("^XA\r\n^PW240\r\n^LL96\r\n", Ascii(LabelRenderer.BuildZpl(t, null, 1)));
            Assert.StartsWith("^XA\r\n^PW240\r\n^LL96\r\n", Ascii(LabelRenderer.BuildZplCommand(t, null, 1, 20, 3, 0, 0)));
            int[] ink = new int[3];
            for (int level = 0; level < 3; level++)
            {
                LabelRenderer.InkLevel = level;
                using (Bitmap bmp = LabelRenderer.Render(t, null, new StringBuilder()))
                {
                    Assert.Equal(240, bmp.Width);
                    ink[level] = Count(bmp, Color.Black);
                }
            }
            // Each higher InkLevel must blacken strictly more pixels of the same text.
            Assert.True(ink[0] < ink[1] && ink[1] < ink[2]);
        }
    }
}
