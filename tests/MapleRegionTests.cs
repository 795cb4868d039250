/*
 * Drives one Maple region made by the plug-in through its event hooks, as the host would: text is
 * set or typed, then evaluation, key, mouse, paint and XML calls are made and the outcome is read
 * back. Evaluation stores its answer in a Store as the definition of ans, and each check reads it
 * by substituting ans through Computation.Preprocessing. xUnit builds a new class instance for
 * each test, so region, plug-in and store start fresh. GlobalConfig settings and its mutex are
 * shared, though, so tests that change MaplePath or Debug put them back in finally.
 */
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml;

using MaplePlugin;
using SMath.Controls;
using SMath.Drawing;
using SMath.Manager;
using SMath.Math;
using Xunit;

namespace Tests
{
    public class MapleRegionTests
    {
        readonly Store _store = new Store(new SessionProfile());
        readonly Maple _region;

        public MapleRegionTests()
        {
            var plugin = new Plugin();
            plugin.Initialize();
            _region = (Maple)plugin.CreateNewRegion(_store.SessionProfile);
        }

        string Evaluate(string script)
        {
            _region.Textbox.Text = script;
            _region.OnEvaluation(_store);
            // A mutex belongs to the thread that took it, and that thread can take it again, so
            // the check runs on another thread. There WaitOne(0) fails at once if evaluation left
            // the mutex held; if it succeeds, Release hands it straight back so later tests can
            // take it.
            Assert.True(Task.Run(() => GlobalConfig.MapleAccess.WaitOne(0) && Release()).Result, "the mutex is held");
            // If OnEvaluation defined ans, substitution returns its value; otherwise the entry
            // stays the bare name ans.
            return Computation.Preprocessing(new Entry("ans"), _store).ToString();
        }

        static bool Release()
        {
            GlobalConfig.MapleAccess.ReleaseMutex();
            return true;
        }

        void Type(string text)
        {
            foreach (char c in text) _region.OnKeyPress(new KeyPressEventOptions(c));
        }

        void Key(params Keys[] keys)
        {
            foreach (var key in keys) _region.OnKeyDown(new KeyEventOptions(key));
        }

        void Mouse(MouseButtons button, float x, float y, int step)
        {
            var e = new MouseEventOptions(button, 1, x, y, 0);
            // Step 0 presses, 1 moves and any other value releases, so a drag is three calls in
            // that order.
            if (step == 0) _region.OnMouseDown(e);
            else if (step == 1) _region.OnMouseMove(e);
            else _region.OnMouseUp(e);
        }

        Bitmap Paint()
        {
            // The bitmap matches the region's size, and clearing it to white first lets any
            // non-white pixel count as drawn.
            var bitmap = new Bitmap(_region.Size.Width, _region.Size.Height);
            using (var graphics = Graphics.FromImage(bitmap))
            {
                graphics.Clear(Color.White);
                _region.OnPaint(new PaintEventOptions(new GdiGraphics(graphics), new RectangleF(0, 0, bitmap.Width, bitmap.Height)));
            }
            return bitmap;
        }

        static bool IsBlack(Bitmap bitmap, int x, int y)
        {
            // Colors are compared by ARGB because Color equality also compares names, and GetPixel
            // returns an unnamed color that never equals Color.Black.
            return bitmap.GetPixel(x, y).ToArgb() == Color.Black.ToArgb();
        }

        [Fact]
        public void EvaluationPutsWorksheetValuesInAndAnsOut()
        {
            _store.AddDefinition("a", new Entry("3"));
            // `::a` takes the worksheet's a, so the script expands (x+3)^2.
            Assert.Equal("x^2+6*x+9", Evaluate("ans := expand((x+`::a`)^2);"));
        }

        [Fact]
        public void EvaluationErrors()
        {
            // A reference to a name the worksheet lacks does not stop evaluation; ans is still the
            // expansion.
            Assert.Equal("x^2+2*x+1", Evaluate("ans := expand((x+1)^2)`::undefined`;"));
            var error = Evaluate("ans := limit(1/x);");
            // Maple's error message comes back as a quoted string, as the value of ans.
            Assert.StartsWith("\"Error, ", error);

            var path = GlobalConfig.Settings.MaplePath;
            GlobalConfig.Settings.MaplePath = "missing/maple";
            try
            {
                // A missing interpreter is also reported as a string in ans, not as an exception.
                Assert.StartsWith("\"File not found: ", Evaluate("ans := 1;"));

                // An interpreter that ends before writing gives no earlier evaluation's answer.
                GlobalConfig.Settings.MaplePath = "/bin/false";
                var store = new Store(new SessionProfile());
                _region.OnEvaluation(store);
                // The new store starts without ans, so a leftover answer from the earlier run
                // would show up here as the old error.
                Assert.NotEqual(error, Computation.Preprocessing(new Entry("ans"), store).ToString());

                // In debug mode both outputs are read, and Maple prints each `;` statement's value.
                GlobalConfig.Settings.MaplePath = path;
                GlobalConfig.Settings.Debug = true;
                var run = Task.Run(() => Evaluate("p := expand((x+1)^1000); ans := 1;"));
                // The wait bounds the run, so a stalled interpreter fails the test instead of
                // hanging it.
                Assert.True(run.Wait(60000), "the interpreter ends");
                Assert.Equal("1", run.Result);
            }
            finally
            {
                GlobalConfig.Settings.MaplePath = path;
                GlobalConfig.Settings.Debug = false;
            }
        }

        [Fact]
        public void KeysAndClicksEditTheText()
        {
            Type("ab");
            Key(Keys.Enter);
            Type("cd");
            Key(Keys.Back, Keys.Up);
            Type("X");
            Key(Keys.Right, Keys.Right);
            Type("Y");
            Key(Keys.Delete);
            // Enter then cd gives ab and cd on two lines. Back leaves c, and Up keeps column 1, so
            // X lands after a. Two Rights reach the start of the next line, Y goes before c, and
            // Delete removes c.
            Assert.Equal("aXb\nY", _region.Textbox.Text);

            // The second line starts one line height down; its second column one char width in.
            Mouse(MouseButtons.Left, 2 + 8 + 1, 2 + 16 + 4, 0);
            Type("Z");
            // The click put the caret after Y, so Z is added there.
            Assert.Equal("aXb\nYZ", _region.Textbox.Text);
        }

        [Fact]
        public void DraggingTheCornerHandleResizes()
        {
            Mouse(MouseButtons.Left, 288, 188, 0);
            Mouse(MouseButtons.Left, 338, 218, 1);
            Mouse(MouseButtons.Left, 338, 218, 2);
            // Pressing on the handle and moving 50 right and 30 down grows the region by the same
            // amount, from 300×200 to 350×230.
            Assert.Equal(new Size(350, 230), _region.Size);
            Assert.Equal(_region.Size, _region.Textbox.Size);

            Mouse(MouseButtons.Left, 338, 218, 0);
            Mouse(MouseButtons.Left, 0, 0, 1);
            Mouse(MouseButtons.Left, 0, 0, 2);
            // Dragging past the top-left corner leaves the size at 200×40 instead of following the
            // pointer.
            Assert.Equal(new Size(200, 40), _region.Size);
            Assert.Equal(_region.Size, _region.Textbox.Size);
        }

        [Fact]
        public void PaintingShowsFrameHandlesMarkAndText()
        {
            _region.Textbox.Text = "ans := 1;";
            _region.Focused = true;
            using (var bitmap = Paint())
            {
                // (150,199) lies on the bottom frame line and (296,196) on the corner handle,
                // which is drawn only while focused.
                Assert.True(IsBlack(bitmap, 150, 199) && IsBlack(bitmap, 296, 196));
                int ink = 0;
                // Non-white pixels in the area of the first text line show that the text was
                // painted.
                for (int x = 2; x < 80; x++) for (int y = 2; y < 16; y++) ink += bitmap.GetPixel(x, y).ToArgb() != Color.White.ToArgb() ? 1 : 0;
                Assert.True(ink > 20, "the text is drawn");
            }

            _region.Focused = false;
            using (var bitmap = Paint()) Assert.True(IsBlack(bitmap, 150, 199) && !IsBlack(bitmap, 296, 196));

            _region.ShowBorder = false;
            _region.Evaluable = false;
            // With border and evaluation off, the bottom edge stays blank and a mark near the top
            // right corner is black.
            using (var bitmap = Paint()) Assert.True(!IsBlack(bitmap, 150, 199) && IsBlack(bitmap, 296, 3));
        }

        [Fact]
        public void SavingLoadingAndCloningKeepTheRegion()
        {
            _region.Textbox.Text = "ans := α + `::a`;\nx";
            _region.Textbox.ShowLineNumbers = true;
            _region.Textbox.BackColor = Color.LightYellow;
            _region.ShowBorder = false;
            _region.Size = new Size(320, 240);

            var xml = new StringWriter();
            using (var writer = XmlWriter.Create(xml))
            {
                writer.WriteStartElement("region");
                // ToXml writes into an element the caller opens and closes, so the test wraps it
                // in region and moves the reader to that element before FromXml.
                _region.ToXml(new StorageWriter(writer), new FileParsingContext());
                writer.WriteEndElement();
            }
            var loaded = new Maple(_store.SessionProfile);
            using (var reader = XmlReader.Create(new StringReader(xml.ToString())))
            {
                reader.MoveToContent();
                loaded.FromXml(new StorageReader(reader), new FileParsingContext());
            }

            // Both a reloaded region and a clone must keep the text, size, border setting, line
            // numbers and background.
            foreach (var copy in new[] { loaded, (Maple)_region.Clone() })
            {
                Assert.Equal(_region.Textbox.Text, copy.Textbox.Text);
                Assert.Equal(new Size(320, 240), copy.Size);
                Assert.Equal(copy.Size, copy.Textbox.Size);
                Assert.False(copy.ShowBorder);
                Assert.True(copy.Textbox.ShowLineNumbers);
                // ARGB is compared because the reloaded color need not be the named LightYellow.
                Assert.Equal(Color.LightYellow.ToArgb(), copy.Textbox.BackColor.ToArgb());
            }

            var region = new RegionEval(_store.SessionProfile) { Size = new Size(123, 45) };
            // RegionEval's clone keeps its size too.
            Assert.Equal(new Size(123, 45), region.Clone().Size);
        }
    }
}
