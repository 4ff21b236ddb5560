/*
 * Reads a template JSON file and a data JSON file, applies optional key=value settings, and writes
 * three outputs under one base name: a PNG preview, a whole-page ZPL job and a per-element ZPL
 * job. Printer-wide settings are stored in static fields on LabelRenderer before rendering, so all
 * three outputs share them. Copies, darkness, speed and the dx/dy offsets are passed into each
 * call. Barcode and QR commands collected during the preview are echoed to standard output.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

namespace GoldLabelAgent
{
    /// <summary>
    /// 示例：代替代理程序读入模板和数据，写出预览 PNG、整页 ZPL 和逐元素 ZPL。
    /// </summary>
    internal static class Program
    {
        static int Main(string[] args)
        {
            // The first three arguments are positional. With fewer, the program prints the usage
            // text and exits with code 2 before any file is read.
            if (args.Length < 3)
            {
                Console.Error.WriteLine("usage: GoldLabelAgent.Example TEMPLATE.json DATA.json OUT [Dpi= TileRows= GfaStyle= InkLevel= MediaMode= copies= dark= speed= dx= dy=]");
                return 2;
            }
            int copies = 1, dark = 20, speed = 3;
            double dx = 0, dy = 0;
            for (int i = 3; i < args.Length; i++)
            {
                // The split is limited to two parts so a value may itself contain '='. An argument
                // without '=' gets an empty value.
                string[] kv = args[i].Split(new char[] { '=' }, 2);
                string v = kv.Length > 1 ? kv[1] : "";
                switch (kv[0])
                {
                    case "Dpi": LabelRenderer.Dpi = int.Parse(v); break;
                    case "TileRows": LabelRenderer.TileRows = int.Parse(v); break;
                    case "GfaStyle": LabelRenderer.GfaStyle = int.Parse(v); break;
                    case "InkLevel": LabelRenderer.InkLevel = int.Parse(v); break;
                    case "MediaMode": LabelRenderer.MediaMode = int.Parse(v); break;
                    case "copies": copies = int.Parse(v); break;
                    case "dark": dark = int.Parse(v); break;
                    case "speed": speed = int.Parse(v); break;
                    case "dx": dx = double.Parse(v, CultureInfo.InvariantCulture); break;
                    case "dy": dy = double.Parse(v, CultureInfo.InvariantCulture); break;
                    default: Console.Error.WriteLine("unknown argument: " + args[i]); return 2;
                }
            }
            JavaScriptSerializer json = new JavaScriptSerializer();
            // JavaScriptSerializer's default length limit would refuse large templates, such as
            // ones that embed base64 images.
            json.MaxJsonLength = int.MaxValue;
            var template = json.Deserialize<Dictionary<string, object>>(File.ReadAllText(args[0]));
            var data = json.Deserialize<Dictionary<string, object>>(File.ReadAllText(args[1]));
            string outName = args[2];
            try
            {
                StringBuilder extra = new StringBuilder();
                // Passing true makes the preview draw codes as dashed grey boxes while still
                // appending their commands to extra.
                using (Bitmap bmp = LabelRenderer.Render(template, data, extra, true, dx, dy))
                    bmp.Save(outName + ".png", ImageFormat.Png);
                File.WriteAllBytes(outName + ".zpl", LabelRenderer.BuildZpl(template, data, copies, dark, speed, dx, dy));
                File.WriteAllBytes(outName + ".cmd.zpl", LabelRenderer.BuildZplCommand(template, data, copies, dark, speed, dx, dy));
                Console.Write(extra.ToString());
            }
            catch (Exception ex)
            {
                // Any rendering or writing failure gives exit code 1. Argument errors give exit
                // code 2.
                Console.Error.WriteLine(ex.Message);
                return 1;
            }
            return 0;
        }
    }
}
