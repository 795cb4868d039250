/*
 * A SMath Studio region that holds a Maple script in an embedded text box, runs it through an
 * external Maple interpreter, and turns the printed result back into an SMath value stored as ans.
 * On evaluation, `::name` references are replaced with SMath values rewritten into Maple syntax.
 * The script is then written to a temp file with a trailer that prints ans, the interpreter runs
 * on that file, and the output file is parsed into an Entry. The text box gets all keyboard, mouse
 * and paint traffic, translated to its own coordinates. The region also draws its own frame and
 * resize handles and saves width, height, border, line numbers, colour and text to XML.
 */
using System;
using System.IO;
using System.Xml;
using System.Drawing;
using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.ComponentModel;
using System.Globalization;
using System.Windows.Forms;

using SMath.Math;
using SMath.Math.Symbolic;
using SMath.Math.Numeric;
using SMath.Controls;
using SMath.Drawing;
using SMath.Manager;

using ICSharpCode.SharpZipLib.Zip;
using Regions;
using Regions.FastColoredTextBoxNS;

namespace MaplePlugin
{
    /// <summary>
    /// A SMath region that edits, evaluates and persists a Maple script; the text box it wraps is
    /// its only editing surface.
    /// </summary>
    public class Maple : RegionEvaluable
    {
        /// <summary>
        /// Which edge a handle drag is resizing; DoMouseDown chooses it from the handle index.
        /// </summary>
        private enum EnumResizeDirection
        {
            None,
            UpDown,
            LeftRight,
            Both
        }

        /// <summary>
        /// Side length in pixels of each resize handle and of the square marking a non-evaluable
        /// region.
        /// </summary>
        private const int HOLDER_SIZE = 6;

        /// <summary>
        /// True from a mouse-down on a handle until the next left mouse-up, so moves resize the
        /// region instead of reaching the text box.
        /// </summary>
        private bool _resizeInitiated;
        private bool _showBorder;
        private EnumResizeDirection _resizeDirection;
        /// <summary>
        /// Pointer position at the last resize step, so each move applies only the change since
        /// then.
        /// </summary>
        private PointF _lastPoint;

        private FastColoredTextBox _textBox;

        /// <summary>
        /// One table used in both directions: SMath Greek letters to Maple names for input, and
        /// Maple names back to letters for output.
        /// </summary>
        private Dictionary<string, string> _greekSymbols = new Dictionary<string, string>
        {
            { "α", "alpha" },
            { "β", "beta" },
            { "γ", "gamma" },
            { "δ", "delta" },
            { "ε", "epsilon" },
            { "ζ", "zeta" },
            { "η", "eta" },
            { "θ", "theta" },
            { "ι", "iota" },
            { "κ", "kappa" },
            { "λ", "lambda" },
            { "μ", "mu" },
            { "ν", "nu" },
            { "ξ", "xi" },
            { "ο", "omicron" },
            { "π", "Pi" },
            { "ρ", "rho" },
            { "σ", "sigma" },
            { "τ", "tau" },
            { "υ", "upsilon" },
            { "φ", "phi" },
            { "χ", "chi" },
            { "ψ", "psi" },
            { "ω", "omega" }
        };

        #region constructors

        /// <summary>
        /// The size is set after the text box exists so the resize path can size the text box to
        /// match.
        /// </summary>
        public Maple(SessionProfile sessionProfile) : base(sessionProfile) 
		{
            Initialize();

            _textBox = new FastColoredTextBox(sessionProfile)
            {
                Parent = this
            };

            Size = new Size(300, 200);
        }

        /// <summary>
        /// The copy constructor used by Clone, which copies the text box's text, colour and
        /// line-number setting along with border, description position and size.
        /// </summary>
        public Maple(Maple region) : base(region) 
		{
            Initialize();

            _textBox = new FastColoredTextBox(region.SessionProfile)
            {
	            Parent = this,

	            BackColor = region.Textbox.BackColor,
		        ShowLineNumbers = region.Textbox.ShowLineNumbers,
		        Text = region.Textbox.Text
            };

            // Moves the caret to the start after the text is assigned.
            _textBox.GoHome();

            _showBorder = region.ShowBorder;

            DescriptionLocation = region.DescriptionLocation;

            Size = new Size(region.Size.Width, region.Size.Height);

            // The text box is sized directly to the region size, which the Size setter has already
            // clamped.
            _textBox.Size = new Size(Size.Width, Size.Height);
		}

        /// <summary>
        /// Defaults shared by both constructors; it runs before _textBox is assigned.
        /// </summary>
        private void Initialize()
        {
            _showBorder = true;
            _resizeDirection = EnumResizeDirection.None;

            // Maple outputs can be huge, so we need a separator between the input expression and the output (for readability)
            this.DescriptionLocation = ElementPosition.Bottom;
        }

        #endregion

        #region helper methods

        /// <summary>
        /// Each Greek letter is replaced by its Maple name, one table entry at a time; whitespace
        /// next to the letter falls inside the match and is dropped with it.
        /// </summary>
        private string ConvertGreekSymbolsFromSmathToMaple(string text)
        {
            foreach (KeyValuePair<string, string> pair in _greekSymbols)
            {
                text = new Regex(@"\b\s*" + pair.Key + @"\s*\b").Replace(text, pair.Value);
            }

            return text;
        }

        /// <summary>
        /// The reverse of the conversion above, applied to Maple output, so Maple names such as
        /// alpha come back as the SMath letters.
        /// </summary>
        private string ConvertGreekSymbolsFromMapleToSmath(string text)
        {
            foreach (KeyValuePair<string, string> pair in _greekSymbols)
            {
                text = new Regex(@"\b\s*" + pair.Value + @"\s*\b").Replace(text, pair.Key);
            }

            return text;
        }

        /// <summary>
        /// Copies the string's UTF-16 code units into bytes, two per char, with no encoding step;
        /// GetString is its inverse and together they carry the text through base64 in ToXml and
        /// FromXml.
        /// </summary>
        private byte[] GetBytes(string str)
        {
            byte[] bytes = new byte[str.Length * sizeof(char)];

            Buffer.BlockCopy(str.ToCharArray(), 0, bytes, 0, bytes.Length);

            return bytes;
        }

        /// <summary>
        /// Rebuilds chars from byte pairs, so it expects bytes produced by GetBytes.
        /// </summary>
        private string GetString(byte[] bytes)
        {
            char[] chars = new char[bytes.Length / sizeof(char)];

            Buffer.BlockCopy(bytes, 0, chars, 0, bytes.Length);

            return new string(chars);
        }

        /// <summary>
        /// Rewrites an SMath value's text into Maple syntax before it is spliced into the script.
        /// </summary>
        private string SMathStringToMapleString(string text)
        {
            // Only a standalone i or e is matched, so names that contain these letters are left
            // alone; i becomes I, e becomes exp(1), and U+2261 becomes "=".
            text = new Regex(@"\bi\b").Replace(text, "I");
            text = new Regex(@"\be\b").Replace(text, "exp(1)");
            text = new Regex(@"\u2261").Replace(text, "=");
            text = ConvertGreekSymbolsFromSmathToMaple(text);

            // Brackets in excess, in scripts, should be converted
            text = text.Replace('{', '(').Replace('}', ')');

            return text;
        }

        /// <summary>
        /// Replaces each backticked `::name` or `::name.part` reference with the value defined in
        /// the store. For example, with x defined as 3, "f:=`::x`*2" becomes "f:=3*2"; references
        /// to undefined names are deleted.
        /// </summary>
        private string ParseScript(string text, Store store)
        {
            string result = text;

            // The search starts again from the start of the string after every replacement,
            // because the edit shifts the indexes of all later text.
            Match match = new Regex(@"`::\w+(\.(\d+|\w+)){0,1}`").Match(result);

            while (match.Success)
            {
                string cap = result.Substring(match.Index, match.Length);

                // The lookarounds drop the backticks and the "::" prefix, leaving just the
                // variable name for the store lookup.
                Entry variable = new Entry(new Regex(@"(?<=`::)\w+(\.(\d+|\w+)){0,1}(?=`)").Match(cap).Value);

                // The lookup is passed false as its second argument.
                if (store.IsDefined(variable, false))
                {
                    Entry content = Computation.Preprocessing(variable, store);

                    string convertedContent = SMathStringToMapleString(content.ToString());

                    // Remove oroginal text (result)(`::variable`) and insert new text (convertedContent)
                    result = result.Remove(match.Index, match.Length).Insert(match.Index, convertedContent);
                }
                else
                {
                    // Remove oroginal text (result)(`::variable`) and insert new text (empty string)
                    result = result.Remove(match.Index, match.Length).Insert(match.Index, "");
                }

                // Find next match
                match = new Regex(@"`::\w+(\.(\d+|\w+)){0,1}`").Match(result);
            }

            return result;
        }

        /// <summary>
        /// Writes the Maple input file: quiet mode, the script, a redirect of output to outFile, a
        /// block that prints ans, and quit. The script is expected to assign ans.
        /// </summary>
        private void CreateTask(string script, string inFile, string outFile)
		{		
            Plugin.LogInfo("[->] {0}", script);
			
            // The file is overwritten (append false) and written in the system default encoding.
            using (StreamWriter sw = new StreamWriter(Path.GetFullPath(inFile), false, Encoding.Default))
            {
				sw.WriteLine("interface(quiet=true);");
				
				// Maple imposes a line limit length
				int nBlocks = script.Length / 70;
				int i;
				
				// Splits the script into 70-character lines, each ending with a backslash that
				// continues it onto the next line. A 150-character script gives nBlocks 2, writing
				// characters 0–69 and 70–139 with backslashes, then the last 10.
				for (i = 0; i < nBlocks; i++)
				{
					sw.WriteLine(script.Substring(i * 70, 70) + @"\");
				}

				// The remainder line; when the length is a multiple of 70 it is empty and ends the
				// last continued line.
				sw.WriteLine(script.Substring(i * 70, script.Length % 70));

				// Backslashes in the path are doubled because the path becomes a quoted Maple
				// string.
				sw.WriteLine("writeto(\"{0}\"):", outFile.Replace("\\", "\\\\"));

				// Prints ans according to its Maple type. An expression sequence or a set becomes
				// the text mat(elements, n, 1), a one-column matrix; a series is turned into a
				// polynomial; a symbol is evaluated; anything else is converted to a string.
				// ParseOutput reads this text back.
				sw.WriteLine("if ( whattype( ans ) = `exprseq` ) then \n" + 
                             "    convert( convert( cat( `mat(`, substring( convert( [ans], string ), 2..-2 ), `,`, nops( [ans] ), `,1)` ), string ), symbol );\n" +
                             "elif ( whattype( ans ) = `set` ) then \n" +
                                 "    convert( convert( cat(`mat(`,substring(convert(map2(op,2,[ans[i]$i=1..nops(ans)]),string),2..-2),`,`,nops(ans),`,1)`), string ), symbol );\n" +
                             "elif ( whattype( ans ) = `symbol` ) then \n" +
                             "    convert( convert( eval( ans ), string ), symbol ); \n" +
                             "elif ( whattype( ans ) = `series` ) then \n" +
                             "    convert( convert( ans, polynom) , symbol ); \n" +
                             "elif ( whattype( ans ) = `string` ) then \n" +
                             "    convert( ans, symbol ); \n" +
                             "else \n" +
                             "    convert( convert( ans, string ), symbol ); fi;");

				sw.WriteLine("quit:");
			}
		}

		/// <summary>
		/// Runs the interpreter on the input file and blocks until it exits; the answer is read
		/// later from the output file, not from stdout.
		/// </summary>
		private void ExecuteTask(string appPath, string inFile)
		{	
			// The path is quoted except under Mono. MAPLE_LICENSE_ROOT is set relative to the
			// Maple directory, which is the working directory. Pipes are redirected only in debug
			// mode, where the output is logged.
			ProcessStartInfo psi = new ProcessStartInfo
            {
	            FileName = Plugin.IsRunningOnMono ? appPath : "\"" + appPath + "\"",
	            Arguments = "\"" + inFile + "\"",
	            WorkingDirectory = Plugin.MapleDir,				
	            EnvironmentVariables = { { "MAPLE_LICENSE_ROOT", ".." } },					
	            UseShellExecute = false,
	            CreateNoWindow = true,
	            RedirectStandardOutput = GlobalConfig.Settings.Debug,
	            RedirectStandardInput = false,
	            RedirectStandardError = GlobalConfig.Settings.Debug
            };

			Plugin.LogInfo(psi.FileName + " " + psi.Arguments);						
			
			using (Process proc = Process.Start(psi))
			{			
				if (GlobalConfig.Settings.Debug)
				{
					// Stderr is read on another thread while stdout is read here, so neither
					// pipe can fill up and leave both sides waiting on each other.
					var errorRead = proc.StandardError.ReadToEndAsync();
		            string output = proc.StandardOutput.ReadToEnd();
					string error = errorRead.Result;

		            if (error.Length > 0)
		            {
						Plugin.LogError(error);
		            }
		            
		            Plugin.LogInfo("[<-] " + Environment.NewLine + output);				
				}
				// In non-debug mode this is the only wait, so the output file is complete before
				// OnEvaluation reads it.
				proc.WaitForExit();
			}
		}

		/// <summary>
		/// Turns Maple's printed text into an Entry. Syntax errors, Error lines and empty output
		/// become quoted SMath strings. Any other text is rewritten step by step (warning, arrays,
		/// indexing, Greek letters, whitespace, decimal symbols, the imaginary unit, backticks) and
		/// then parsed.
		/// </summary>
		private Entry ParseOutput(string outString, Store context)
        {
	        // Compute possible outputs
	        Entry output;

	        // Syntax error with the maple script to be computed.
            if (Regex.IsMatch(outString, @"\Aon line \d+, syntax error"))
            {
                // Carriage returns and the space around them become "|", and the text is cut to 80
                // characters so the message stays a one-line string.
                outString = Regex.Replace(outString, @"\s*\r\s*", "|");
                outString = outString.Length > 80 ? outString.Substring(0, 80) : outString;
                
                output = new Entry(string.Format("\"{0}\"", outString));
            }
            // The errors that you would see in the Maple worksheet.
            else if (Regex.IsMatch(outString, @"\AError\b"))
            {
                outString = Regex.Replace(outString, @"\s*\r\s*", " ");
                outString = outString.Length > 80 ? outString.Substring(0, 80) : outString;
                
                output = new Entry(string.Format("\"{0}\"", outString));
            }
            else if (outString == "")
            {
                // Empty output yields the string "empty" rather than an error, so ans is still
                // defined.
                output = new Entry("\"empty\"");
            }
			else
			{
				// Maple2Mathcad Translation

                Regex regex;

				// Match warning (Expample: Warning, the name m has been protected and cannot be assigned to)
				outString = Regex.Replace(outString, @"\AWarning.*\n", "");

				// Remove matrix indentation
				outString = Regex.Replace(outString, @"\\\s*\r\s*", "");

				// Matrix translation
				const string matrixRegex1D = @"array\(\s*\d+\s*\.\.\s*\d+\s*,\s*\[.*\]\s*\)";
				
				// Rewrites one-dimensional array(lo..hi, [...]) output as a mat expression. For
				// example, "array(1..2,[(1)=a,(2)=b])" becomes "mat(a,b,2,1)".
				Match match = Regex.Match(outString, matrixRegex1D);
				
				while (match.Success)
				{
					string captureValue = outString.Substring(match.Index, match.Length);

					string rows = Regex.Match(captureValue, @"(?<=\(\s*\d+\s*\.\.\s*)\d+").Value;

					string newMatrix = "mat(";

					// rows is the range's upper bound, and indexes run from 1 to that bound.
					for (int i = 1; i <= int.Parse(rows); i++)
					{
						// Takes the text after "(i)=" up to the next ",(n)=" or the closing
						// bracket; that stop condition lets element text contain commas.
						newMatrix += Regex.Match(captureValue, string.Format(@"(?<=\({0}\)=\s*)(\w|[^=])+(?=((,\(\d+\)=)|(\s*\])))", i)).Value;
						newMatrix += ",";
					}

					// The trailing comma left by the loop becomes the separator before the row and
					// column counts.
					captureValue = string.Format("{0}{1},1)", newMatrix, rows);

					outString = outString.Remove(match.Index, match.Length).Insert(match.Index, captureValue);

					match = Regex.Match(outString, matrixRegex1D);
				}
				
				// Match matrix 2D

				const string matrixRegex2D = @"array\(\s*\d+\s*\.\.\s*\d+\s*,\s*\d+\s*\.\.\s*\d+\s*,\s*\[.*\]\s*\)";
				
				// The same rewrite for two-dimensional arrays, filled row by row. For example,
				// "array(1..2,1..2,[(1,1)=a,(1,2)=b,(2,1)=c,(2,2)=d])" becomes "mat(a,b,c,d,2,2)".
				match = Regex.Match(outString, matrixRegex2D);
				
				while (match.Success)
                {
					string captureValue = outString.Substring(match.Index, match.Length);

					string rows = Regex.Match(captureValue, @"(?<=\(\s*\d+\s*\.\.\s*)\d+").Value;
					// The lookbehind needs a comma before the range, so the first range, which
					// follows "(", is skipped and the column bound is taken.
					string columns = Regex.Match(captureValue, @"(?<=,\s*\d+\s*\.\.\s*)\d+").Value;

					string newMatrix = "mat(";

					for (int i = 1; i <= int.Parse(rows); i++)
					{
						for (int j = 1; j <= int.Parse(columns); j++)
						{
							// Elements are found by their "(i,j)=" label, so their order in
							// Maple's list does not affect their place in the result.
							newMatrix += Regex.Match(captureValue, string.Format(@"(?<=\({0},\s*{1}\)=\s*)(\w|[^=])+(?=((,\(\d+,\s*\d+\)=)|(\s*\])))", i, j)).Value;
							newMatrix += ",";
						}
					}

					captureValue = string.Format("{0}{1},{2})", newMatrix, rows, columns);

					outString = outString.Remove(match.Index, match.Length).Insert(match.Index, captureValue);

					match = Regex.Match(outString, matrixRegex2D);
				}				

				// Match vector/array (x[1], B[1])

				regex = new Regex(@"\b(\w+|\bel\(\w+,\d+\))\[\d+\]");
				
				// Indexing such as x[3] becomes el(x,3). Because the search restarts after each
				// edit, x[1][2] becomes el(el(x,1),2).
				match = regex.Match(outString);
				
				while (match.Success)
				{
					string captureValue = outString.Substring(match.Index, match.Length);
					
					// The el(...) alternative lets an index applied to an already rewritten
					// element be captured whole.
					string variable = new Regex(@"(?<=\b)(\w+|\bel\(\w+,\d+\))(?=\[)").Match(captureValue).Value;
					string index = new Regex(@"(?<=\[)\d+(?=\])").Match(captureValue).Value;
					
					outString = outString.Remove(match.Index, match.Length).Insert(match.Index, string.Format("el({0},{1})", variable, index));
					
					match = regex.Match(outString);
				}
				

				// Match greek symbols
				outString = ConvertGreekSymbolsFromMapleToSmath(outString);

				// Match "\n" and whitespaces
				outString = Regex.Replace(outString, @"\s+", "");

				// Guard decimal symbols inside the quote "
				Regex guard = new Regex(string.Format(@"(?<=`(?!\d)\w+)\{0}(?=\w+`)", GlobalProfile.DecimalSymbolStandard));

				// Decimal symbols between word characters inside backticked names are changed from
				// the standard symbol to the session's, so they match what SMath expects for this
				// session.
				if (guard.IsMatch(outString))
				{				
					outString = guard.Replace(outString, context.SessionProfile.DecimalSymbol.ToString());
				}

				// Guard 'I' (complex number) that can appear after a decimal symbol and is rare. It can reside inside the quote "
				guard = new Regex(string.Format(@"(?<=^([^`]|`[^`]*`)*)(?<!\{0})\bI\b", context.SessionProfile.DecimalSymbol), RegexOptions.ExplicitCapture);

				if (guard.IsMatch(outString))
				{
					outString = guard.Replace(outString, "i");
				}

				// Remove quote " in outString so smath can convert it into the correct Smath value
				outString = outString.Replace("`", "");

				try
                {
					// A conversion failure becomes a string holding the exception message, so ans
					// is still defined.
					output = Entry.Create(Converter.ToMItem(outString).ToTerms());
				}
				catch (Exception ex)
                {
					output = new Entry("\"" + ex.Message + "\"");
				}

				Plugin.LogInfo("[<-] {0}", outString);
			}
			
			return output;
		}

		/// <summary>
		/// Returns the three handle squares in a fixed order: bottom centre, right middle, bottom
		/// right. DoMouseDown maps this order to UpDown, LeftRight and Both. For a 300×200
		/// rectangle at the origin they sit at (146.5,194), (294,96.5) and (294,194).
		/// </summary>
		private RectangleF[] CalculateHolders(RectangleF rect)
		{
            RectangleF[] result = new RectangleF[3];
			
			// One pixel is taken off each dimension so the handles line up with the frame
			// DrawFrame draws.
			float width = rect.Width - 1, height = rect.Height - 1;
			Size size = new Size(HOLDER_SIZE, HOLDER_SIZE);
			
			float l = rect.X + (width - HOLDER_SIZE) / 2;
			float t = rect.Y + height - HOLDER_SIZE + 1;
			
			result[0] = new RectangleF(new PointF(l, t), size);
			
			l = rect.X + width - HOLDER_SIZE + 1;
			t = rect.Y + (height - HOLDER_SIZE) / 2;
			
			result[1] = new RectangleF(new PointF(l, t), size);
			
			l = rect.X + width - HOLDER_SIZE + 1;
			t = rect.Y + height - HOLDER_SIZE + 1;
			
			result[2] = new RectangleF(new PointF(l, t), size);
			
			return result;
		}
		
		/// <summary>
		/// The size is reduced by one so the right and bottom lines fall inside the rectangle.
		/// </summary>
		private void DrawFrame(IGraphics g, RectangleF rect)
		{
			rect.Width--;
			rect.Height--;
            g.DrawRectangle(new ColorPen(Color.Black),  rect.X, rect.Y, rect.Width, rect.Height);
		}

        private void DrawHolders(IGraphics g, RectangleF rect)
		{
            foreach (RectangleF current in this.CalculateHolders(rect))
            {
                g.FillRectangle(new ColorBrush(Color.Black), current.X, current.Y, current.Width, current.Height);
            }
        }

        /// <summary>
        /// A press on a handle starts a resize and is not passed on; any other press goes to the
        /// text box in its own coordinates, and exceptions from the text box are ignored.
        /// </summary>
        private void DoMouseDown(MouseEventOptions e)
        {
            // Hit testing uses a rectangle 8 pixels smaller than the region in each dimension.
            RectangleF[] holders = CalculateHolders(new RectangleF(0, 0, this.Size.Width - 8, this.Size.Height - 8));

            for (int i = 0; i < holders.Length; i++)
			{
				if (holders[i].Contains(e.X, e.Y))
				{
                    _resizeInitiated = true;
                    _lastPoint = e.Location;

					if (i == 0)
					{
                        _resizeDirection = EnumResizeDirection.UpDown;
						return;
					}
					
					if (i == 1)
					{
                        _resizeDirection = EnumResizeDirection.LeftRight;
						return;
					}
					
					if (i == 2)
					{
                        _resizeDirection = EnumResizeDirection.Both;
					}
					
					return;
				}
			}

            // Translates from region coordinates to the text box's coordinates.
            PointF p = new PointF(e.X - _textBox.Left, e.Y - _textBox.Top);

            try
            {
                this._textBox.OnMouseDown(new MouseEventOptions(e.Button, e.Clicks, p.X, p.Y, e.Delta));

                this.Invalidate();
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// While a resize drag is active, the size changes by the pointer's movement since the last
        /// event; otherwise the move goes to the text box.
        /// </summary>
        private void DoMouseMove(MouseEventOptions e)
        {
            if (e.Button == MouseButtons.Left && _resizeInitiated)
            {
                // These are last minus current, so dragging right by 10 gives -10, and subtracting
                // that grows the width by 10. The Size setter still enforces the minimum.
                int width = (int)(_lastPoint.X - e.X);
                int height = (int)(_lastPoint.Y - e.Y);

                switch (_resizeDirection)
                {
                    case EnumResizeDirection.UpDown:
                        this.Size = new Size(this.Size.Width, (this.Size.Height - height));

                        break;

                    case EnumResizeDirection.LeftRight:
                        this.Size = new Size((this.Size.Width - width), this.Size.Height);

                        break;

                    case EnumResizeDirection.Both:
                        this.Size = new Size((this.Size.Width - width), (this.Size.Height - height));

                        break;
                }

                // Keeping the point per event makes each step incremental, so movement is never
                // applied twice.
                _lastPoint = e.Location;				
            }
            else
            {
                PointF p = new PointF(e.X - _textBox.Left, e.Y - _textBox.Top);

                try
                {
                    this._textBox.OnMouseMove(new MouseEventOptions(e.Button, e.Clicks, p.X, p.Y, e.Delta));
                }
                catch (Exception)
                {

                }
            }
			
			this.Invalidate();
		}

        /// <summary>
        /// A left release ends any resize and resets the stored point; other releases go to the
        /// text box.
        /// </summary>
        private void DoMouseUp(MouseEventOptions e)
        {
            if (e.Button == MouseButtons.Left && _resizeInitiated)
            {
                _lastPoint = new PointF(-1, -1);
                _resizeInitiated = false;
            }
            else
            {
                PointF p = new PointF(e.X - _textBox.Left, e.Y - _textBox.Top);

                try
                {
                    this._textBox.OnMouseUp(new MouseEventOptions(e.Button, e.Clicks, p.X, p.Y, e.Delta));
                }
                catch (Exception)
                {

                }
            }

            this.Invalidate();
		}
		
        /// <summary>
        /// A focused region shows its frame and resize handles; an unfocused one shows the frame
        /// only when _showBorder is set.
        /// </summary>
        private void DoPaint(IGraphics g, RectangleF rect)
        {
            if (this.Focused)
            {
                this.DrawFrame(g, rect);
                this.DrawHolders(g, rect);
            }
            else if (_showBorder)
            {
                this.DrawFrame(g, rect);
            }

            // A filled square in the top right corner marks a region that is not evaluable.
            if (!this.Evaluable)
            {
                // right upper corner of the region
                float x = rect.Left + rect.Size.Width - HOLDER_SIZE;
                float y = rect.Top;

                g.FillRectangle(new ColorBrush(Color.Black), x, y, HOLDER_SIZE, HOLDER_SIZE);
            }
        }

        #endregion

        #region overridden base class methods

        public override RegionBase Clone()
        {
            return new Maple(this);
        }

        /// <summary>
        /// Reads size, border, line-number and colour properties, falling back to 300×200 when
        /// there are none. It then decodes the base64 text element and passes the reader on to
        /// base.FromXml.
        /// </summary>
        public override void FromXml(StorageReader storage, FileParsingContext parsingContext)
        {
	        int width = 300;
	        int height = 200;
            // A culture using the standard decimal and list separators, so colours are read back
            // in the same format ToXml wrote them, whatever the session's locale.
            CultureInfo numberCulture = new CultureInfo("")
            {
	            NumberFormat = { NumberDecimalSeparator = GlobalProfile.DecimalSymbolStandard.ToString() },
	            TextInfo = { ListSeparator = GlobalProfile.ArgumentsSeparatorStandard.ToString() }
            };

            TypeConverter colorConverter = TypeDescriptor.GetConverter(typeof(Color));
	        
	        if (storage.Properties.Count > 0)
	        {
		        width = storage.Properties.GetInt32("width", width);
                height = storage.Properties.GetInt32("height", height);

		        _showBorder = storage.Properties.GetBoolean("border", true);
		        _textBox.ShowLineNumbers = storage.Properties.GetBoolean("linenumbers", false);

		        string color = storage.Properties.GetString("backcolor");
		
		        if (!string.IsNullOrEmpty(color) && colorConverter.IsValid(color))
		        {
			        _textBox.BackColor = (Color) colorConverter.ConvertFromString(null, numberCulture, color);
		        }
	        }

            Size = new Size(width, height);

            XmlReader reader = storage.GetXmlReader();

            reader.MoveToElement();

            if (!reader.IsEmptyElement)
            {
	            string tagName = reader.Name;
	            
				// The loop stops at an "input" element or at the closing tag of the element it
				// started in, so the reader is left at that point for base.FromXml.
				while (reader.Read())
				{
					reader.MoveToContent();
					
					if (reader.NodeType == XmlNodeType.Element)
					{
						if (reader.Name == "text")
						{
							_textBox.Text = GetString(Convert.FromBase64String(reader.ReadString()));
							_textBox.GoHome();
						}
						
						if (reader.Name == "input") break;
					}
					
					if (reader.NodeType == XmlNodeType.EndElement
					    && reader.Name.Equals(tagName)) break;
				}
            }

            // Resize runs after the size is set so the text box takes the loaded dimensions.
            Resize();

            base.FromXml(storage, parsingContext);
        }

        /// <summary>
        /// Writes the properties read by FromXml, then the text as base64 of its UTF-16 bytes
        /// inside a "text" element, before the base content; FromXml depends on this order.
        /// </summary>
        public override void ToXml(StorageWriter storage, FileParsingContext parsingContext)
		{
            CultureInfo numberCulture = new CultureInfo("")
            {
	            NumberFormat = { NumberDecimalSeparator = GlobalProfile.DecimalSymbolStandard.ToString() },
	            TextInfo = { ListSeparator = GlobalProfile.ArgumentsSeparatorStandard.ToString() }
            };

            TypeConverter colorConverter = TypeDescriptor.GetConverter(typeof(Color));

            storage.Properties.SetInt32("width", this.Size.Width);
            storage.Properties.SetInt32("height", this.Size.Height);
			
			storage.Properties.SetBoolean("border", _showBorder);
			storage.Properties.SetBoolean("linenumbers", _textBox.ShowLineNumbers);
			storage.Properties.SetString("backcolor", colorConverter.ConvertToString(null, numberCulture, _textBox.BackColor));
			
			XmlWriter xmlWriter = storage.GetXmlWriter();
			
			xmlWriter.WriteStartElement("text");
			
			byte[] bytes = GetBytes(_textBox.Text);
			
			xmlWriter.WriteBase64(bytes, 0, bytes.Length);
			xmlWriter.WriteEndElement();

			base.ToXml(storage, parsingContext);
		}

        /// <summary>
        /// Keeps the text box the same size as the region whenever the base class resizes it.
        /// </summary>
        protected override void Resize()
        {
            base.Resize();
            this.OnResize(new EventArgs());
        }

		public void OnResize(EventArgs e)
		{
            // Returns while _textBox is still null, as it is until the constructor assigns it.
            if (_textBox == null) return;

			this._textBox.Size = new Size(this.Size.Width, this.Size.Height);
		}
		
		public override void OnKeyDown(KeyEventOptions e)
		{
			base.OnKeyDown(e);

			this._textBox.OnKeyDown(e);		

			this.Invalidate();
		}

		public override void OnKeyUp(KeyEventOptions e)
		{
			base.OnKeyUp(e);
			
			this._textBox.OnKeyUp(e);

			this.Invalidate();
		}

		public override void OnKeyPress(KeyPressEventOptions e)
		{
			base.OnKeyPress(e);

			this._textBox.OnKeyPress(e);	

			this.Invalidate();
		}

		public override void OnMouseDown(MouseEventOptions e)
		{
            base.OnMouseDown(e);

            this.DoMouseDown(e);
		}

		public override void OnMouseMove(MouseEventOptions e)
		{
            base.OnMouseMove(e);

            this.DoMouseMove(e);
		}

		/// <summary>
		/// DoMouseUp runs before the base handler, while down and move call the base first.
		/// </summary>
		public override void OnMouseUp(MouseEventOptions e)
		{
			this.DoMouseUp(e);
            base.OnMouseUp(e);
		}

		/// <summary>
		/// The wheel goes to the text box in its coordinates, with errors ignored; the base
		/// handler's result is returned.
		/// </summary>
		public override bool OnMouseWheel(MouseEventOptions e, int wheelDelta)
		{
            PointF p = new PointF(e.X - _textBox.Left, e.Y - _textBox.Top);

			try
			{
                this._textBox.OnMouseWheel(new MouseEventOptions(e.Button, e.Clicks, p.X, p.Y, e.Delta), wheelDelta);
			}
			catch (Exception)
			{
				
			}

			return base.OnMouseWheel(e, wheelDelta);
		}

		/// <summary>
		/// Evaluates the script and stores the result, or an error string, as ans in the store. The
		/// run is serialised on a global mutex because all runs share the same temp file names and
		/// change the process working directory.
		/// </summary>
		public override void OnEvaluation(Store store)
		{
			// Wait for access (only one maple thread can access)
		    if (!GlobalConfig.MapleAccess.WaitOne())
		    {
				return;
			}

            string appPath = Plugin.MapleInterpreter;

            // A missing interpreter is reported through ans, and the mutex is released before the
            // early return.
            if(!File.Exists(appPath))
            {
	            store.AddDefinition("ans", new Entry("\"File not found: " + appPath + "\""));	                    
	            GlobalConfig.MapleAccess.ReleaseMutex();
                return;
            }

		    // The working directory is saved here and set back after the run.
		    string currentDir = Directory.GetCurrentDirectory();

		    Directory.SetCurrentDirectory(Plugin.MapleDir);

            string inFile = "in.tmp";
            string outFile = "out.tmp";

            // The input and output files have fixed names in the plugin's temp folder, overwritten
            // by each run.
            inFile = Path.Combine(Plugin.TempDir, Path.GetFileName(inFile)).Replace("\\\\", "\\");
            outFile = Path.Combine(Plugin.TempDir, Path.GetFileName(outFile)).Replace("\\\\", "\\");			
			
			try
			{
				if (!Directory.Exists(Plugin.TempDir))
				{
					Directory.CreateDirectory(Plugin.TempDir);
				}

				// The previous evaluation's answer goes, so a run that writes none is not read as this one's.
				File.Delete(outFile);

				// Original (mw) script
				string script = ParseScript(_textBox.Text, store);

				// The script must pass through ParseScript first so that `::name` references
				// become Maple text.
				CreateTask(script, inFile,  outFile);
				
				// Runs the script 
				ExecuteTask(appPath, inFile);
				
				// Reads output
				string outString = File.ReadAllText(outFile).Trim();
				
				// Smath value from maple script
				Entry value = ParseOutput(outString, store);

                // Only this path stores a parsed value; the other paths store a quoted message.
                store.AddDefinition("ans", value);
			}
			catch (Exception ex)
			{
                // Errors are logged and given as ans, so no earlier value stands for this result.
                Plugin.LogError("[Maple] " + ex.Message + " ");
                store.AddDefinition("ans", new Entry("\"" + ex.Message.Replace("\"", "'") + "\""));
			}

			// Restored after the try/catch, so the directory is set back whether or not the run
			// failed.
			Directory.SetCurrentDirectory(currentDir);

			GlobalConfig.MapleAccess.ReleaseMutex();
		}

		/// <summary>
		/// Paints the text box inside a clip set to the region's area. It then draws the frame,
		/// handles and evaluable marker at the origin of that area, and restores the graphics
		/// state, clip and smoothing mode afterwards.
		/// </summary>
		public override void OnPaint(PaintEventOptions e)
		{
            Graphics g = e.Graphics.Unwrap<Graphics>();
            
			System.Drawing.Drawing2D.SmoothingMode prevSmoothingMode = g.SmoothingMode;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.None;
                        
			// ta linija je bitna jer se u slucaju da je RichTextBox izasao van granica(ne kraj stranice vec ce region region) 
			// on pri pozivanju metode richTextBox.Draw(g) nece nacrtati preko gornje i lijeve granice stranice vec cda bi se 
			// na taj slucaj, pozicija stranice se mora transformisati za pozicju od izvora kordinatnog sistema clip react-a.
			float regionLocationX = e.ClipRectangle.Location.X;
			float regionLocationY = e.ClipRectangle.Location.Y;

			// sacuvati stare informacije
			GraphicsState gs = g.Save();
			Region oldClip = g.Clip;
			
			// Inside the translated and clipped space, the text box and DoPaint both work in
			// region-local coordinates.
			g.TranslateTransform(regionLocationX, regionLocationY);
		
			RectangleF rc = new RectangleF(0, 0, e.ClipRectangle.Width, e.ClipRectangle.Height);
				
			using (Region clip = new Region(rc)) { g.Clip = clip; }
										
			try
			{
				// The text box paints into its own location and size, and its exceptions are
				// ignored so the frame is still drawn.
				PaintEventOptions options = new PaintEventOptions(e.Graphics, new RectangleF(_textBox.Location, _textBox.Size));

				this._textBox.OnPaint(options);
			}
			catch (Exception)
			{
				
			}
	

            this.DoPaint(e.Graphics, rc);

			g.Restore(gs);
			g.Clip = oldClip;			
			oldClip.Dispose();

			g.SmoothingMode = prevSmoothingMode;
		}

        #endregion

        #region getter/setter

        /// <summary>
        /// The setter enforces a minimum size of 200×40; a request for 150×30 is stored as 200×40.
        /// </summary>
        [XmlSerializable]
        public override Size Size
        {
            get
            {
                return base.Size;
            }

            set
            {
	            int width = value.Width < 200 ? 200 : value.Width;
	            int height = value.Height < 40 ? 40 : value.Height;
                base.Size = new Size(width, height);
            }
        }

        /// <summary>
        /// Persisted, and setting it repaints the region at once.
        /// </summary>
        [XmlSerializable]
        public bool ShowBorder
        {
            get
            {
                return _showBorder;
            }

            set
            {
                _showBorder = value;
                this.Invalidate();
            }
        }

        /// <summary>
        /// Exposed so that the copy constructor can read the source region's text box settings.
        /// </summary>
        public FastColoredTextBox Textbox
        {
            get
            {
                return _textBox;
            }
        }

        #endregion        
				
    }
}
