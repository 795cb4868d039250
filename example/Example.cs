using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Forms;
using System.Xml;

using MaplePlugin;
using SMath.Controls;
using SMath.Drawing;
using SMath.Manager;
using SMath.Math;

namespace Example
{
    /// <summary>
    /// Does the host's part, reading its arguments as a worksheet is read, top to bottom:
    /// "name:=value" defines a variable, "@FILE" makes a Maple region of FILE's text, and anything
    /// else is an expression such as "maple(diff(x^2,x))".
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            var store = new Store(new SessionProfile());
            var plugin = new Plugin();
            plugin.Initialize();

            foreach (var arg in args)
            {
                int define = arg.IndexOf(":=");
                if (define > 0)
                {
                    store.AddDefinition(arg.Substring(0, define), new Entry(arg.Substring(define + 2)));
                }
                else if (arg.StartsWith("@"))
                {
                    RunRegion(plugin, store, arg.Substring(1));
                }
                else
                {
                    Entry result = null;
                    bool handled = plugin.ExpressionEvaluation(new Entry(arg), store, ref result);
                    Console.WriteLine("{0} = {1}", arg, handled ? result.ToString() : "(not handled)");
                }
            }
        }

        /// <summary>
        /// Types FILE's text into a new region key by key, evaluates it, prints ans, saves the
        /// region to FILE.xml, loads that into a new region and paints it to FILE.png.
        /// </summary>
        static void RunRegion(Plugin plugin, Store store, string file)
        {
            var region = (RegionEvaluable)plugin.CreateNewRegion(store.SessionProfile);
            foreach (char c in File.ReadAllText(file))
            {
                if (c == '\n') region.OnKeyDown(new KeyEventOptions(Keys.Enter));
                else if (c != '\r') region.OnKeyPress(new KeyPressEventOptions(c));
            }

            region.OnEvaluation(store);
            Console.WriteLine("ans = {0}", Computation.Preprocessing(new Entry("ans"), store));

            using (var writer = XmlWriter.Create(file + ".xml", new XmlWriterSettings { Indent = true }))
            {
                writer.WriteStartElement("region");
                region.ToXml(new StorageWriter(writer), new FileParsingContext());
                writer.WriteEndElement();
            }

            var loaded = plugin.CreateNewRegion(store.SessionProfile);
            using (var reader = XmlReader.Create(file + ".xml"))
            {
                reader.MoveToContent();
                loaded.FromXml(new StorageReader(reader), new FileParsingContext());
            }

            using (var bitmap = new Bitmap(loaded.Size.Width, loaded.Size.Height))
            {
                using (var graphics = Graphics.FromImage(bitmap))
                {
                    graphics.Clear(Color.White);
                    loaded.OnPaint(new PaintEventOptions(new GdiGraphics(graphics), new RectangleF(0, 0, bitmap.Width, bitmap.Height)));
                }
                bitmap.Save(file + ".png", ImageFormat.Png);
            }
        }
    }
}
