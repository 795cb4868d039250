/*
 * Evaluates an SMath expression by handing it to an external symbolic interpreter through a pair
 * of text files. TryEvaluateExpression takes the first argument and calls three steps in order,
 * each reading what the previous one wrote. CreateTask rewrites the expression into the
 * interpreter's syntax and writes a script to the input file. ExecuteTask runs the interpreter on
 * that script, and ParseOutput turns the text the script wrote to the output file back into an
 * Entry. The _greekSymbols table is shared by both directions: Greek letters are spelled out on
 * the way in and restored on the way out.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Diagnostics;
using System.Text.RegularExpressions;

using SMath.Math;
using SMath.Math.Symbolic;
using SMath.Manager;

namespace MaplePlugin.Functions
{
    public class maple : IFunction
    {

        public static int[] Arguments = new int[] { 1 };

        /// <summary>
        /// Description per language code; GetTermInfo falls back to the ENG text for any code not
        /// listed here.
        /// </summary>
        Dictionary<string, string> _description = new Dictionary<string, string>() 
        { 
            {"ENG", "evaluate symbolic expression."},
            {"RUS", "выполнить символьное преобразование выражения."},
            {"UKR", "выполнить символьное преобразование выражения."},
            {"BEL", "выполнить символьное преобразование выражения."}
        };

        public maple(int childCount)
        {
            Info = new Term("maple", TermType.Function, childCount);
        }

        #region IFunction members

        public Term Info { get; private set; }

        /// <summary>
        /// Maps each Greek letter to the name it is spelled as in the script, with π mapped to Pi.
        /// CreateTask and ParseOutput both iterate this table, so an entry added here is handled in
        /// both directions.
        /// </summary>
        Dictionary<string, string> _greekSymbols = new Dictionary<string, string>() 
        {
            {"α", "alpha"},
            {"β", "beta"},
            {"γ", "gamma"},
            {"δ", "delta"},
            {"ε", "epsilon"},
            {"ζ", "zeta"},
            {"η", "eta"},
            {"θ", "theta"},
            {"ι", "iota"},
            {"κ", "kappa"},
            {"λ", "lambda"},
            {"μ", "mu"},
            {"ν", "nu"},
            {"ξ", "xi"},
            {"ο", "omicron"},
            {"π", "Pi"},
            {"ρ", "rho"},
            {"σ", "sigma"},
            {"τ", "tau"},
            {"υ", "upsilon"},
            {"φ", "phi"},
            {"χ", "chi"},
            {"ψ", "psi"},
            {"ω", "omega"}
        };

        /// <summary>
        /// Writes the script to inFile. A bare string argument is sent as raw script text. Anything
        /// else is first rewritten term by term into interpreter syntax and preceded by helper
        /// procedure definitions. In both cases the script ends with code that writes a converted
        /// answer to outFile.
        /// </summary>
        void CreateTask(Entry entry, Store context, string inFile, string outFile)
        {
            var expr = entry.ToString();

            // True only for a string literal entered as a value with no arguments. Such text skips
            // every rewrite below and the helper procedures.
            var isText = entry.Type == TermType.NumericValue && entry.ArgsCount == 0 && entry.Text.StartsWith("\"") && entry.Text.EndsWith("\"");

            if (isText)
            {
                // Only the surrounding quotes are removed; the text inside goes to the script
                // unchanged.
                expr = expr.Trim(new char[] { '"' });
            }
            else if ( ! new Regex (
                  @"(?x)             # enable inline comments and ignore white spaces in the regex
                    ""               # match a double quote
                    (                # open group 1
                      \\.          #   match a backslash followed by any char (other than line breaks)
                      |              #   OR
                      [^\\\r\n""]  #   any character other than a backslash, line breaks or double quote
                    )                # close group 1
                    *                # repeat group 1 zero or more times
                    ""               # match a double quote
                "
            ).IsMatch( expr ) ) // if the input is NOT a string
            {
                // Reached only when the expression contains no quoted string anywhere. An
                // expression with a string inside it is passed on unrewritten, though still with
                // the helper procedures. The calls listed here get an smath_ prefix before the
                // per-item symbolic calculation below, so that calculation sees the prefixed names
                // instead of the original function names.
                var cmds = new Dictionary<string, string>() { 
                    { "line", "smath_line" }, 
                    { "sys", "smath_sys" },
                    { "eval", "smath_eval" }, 
                    { "expand", "smath_expand" }, 
                    { "simplify", "smath_simplify" }, 
                    { "int", "smath_int" }, 
                    { "diff", "smath_diff" }, 
                    { "det", "smath_det" },
                    { "abs", "smath_abs" },
                    { "sum", "smath_sum" },
                    { "product", "smath_product" },
                    { "solve", "smath_solve" },
                    { "dsolve", "smath_dsolve" },
                    { "root", "smath_root" },
                    { "roots", "smath_roots" },
                    { "limit", "smath_limit" },
                    { "rows", "smath_rows" },
                    { "cols", "smath_cols" }
                };
                entry = Entry.Create(entry.ToTermsList().Select(t => {
                    t.Text = (t.Type == TermType.Function && cmds.Keys.Contains(t.Text)) ? cmds[t.Text] : t.Text;
                    return t;
                }));

                // Each top-level item is run through SMath's symbolic calculation. An item whose
                // calculation throws is kept as it was.
                for (int i = 0; i < entry.Items.Length; i++)
                {
                    try { entry.Items[i] = Computation.SymbolicCalculation(entry.Items[i], context).ToEntry(); }
                    catch {}
                }

                var list = entry.ToTermsList();

                    var terms = new Term[list.Count];
                for (int i = 0; i < list.Count; i++)
                {
                    terms[i] = new Term(list[i]);

                    // wrap greek symbols and user symbols into grave accents
                    if ((terms[i].Type == TermType.Function || terms[i].Type == TermType.NumericValue))
                    {
                        // If the term holds any Greek letter, every letter in it becomes its
                        // parenthesised name. For example, α1 turns into (alpha)1, which is then
                        // put in backticks below; ParseOutput maps (alpha) back to α.
                        var useGreekSymbols = _greekSymbols.Keys.Intersect(terms[i].Text.ToCharArray().Select(c => c.ToString())).Any();
                        if (useGreekSymbols)
                        {
                            foreach (var item in _greekSymbols)
                            {
                                terms[i].Text = terms[i].Text.Replace(item.Key, "(" + item.Value + ")");
                            }
                        }

                        // Matches the session decimal symbol between word characters when the word
                        // characters just before it include a non-digit. So a name like x1
                        // followed by the symbol and 2 matches, while 12 followed by the symbol
                        // and 5 does not. The symbol is escaped with a backslash so the regex
                        // takes it literally.
                        var dots = new Regex(string.Format(@"(?<=(?!\d)\w+)\{0}(?=\w+)", context.SessionProfile.DecimalSymbol));
                        if (dots.IsMatch(terms[i].Text))
                        {
                            // Such a term gets the standard decimal symbol and is put in backticks
                            // as one quoted name. ParseOutput reverses both steps.
                            terms[i].Text = string.Format("`{0}`", dots.Replace(terms[i].Text, GlobalProfile.DecimalSymbolStandard.ToString()));
                        }
                        else if (useGreekSymbols)
                        {
                            terms[i].Text = string.Format("`{0}`", terms[i].Text);
                        }

                        // Any term containing an apostrophe followed by word characters is also
                        // put in backticks.
                        var hexadecimalNumbersSupport = new Regex(@"'\w+");
                        if (hexadecimalNumbersSupport.IsMatch(terms[i].Text))
                        {
                            terms[i].Text = string.Format("`{0}`", terms[i].Text);
                        }
                    }
                }

                // In this second mapping, el, mat and submatrix gain the smath_ prefix, and most
                // prefixed names are turned back into their plain names. The nine prefixed names
                // left afterwards are exactly the procedures the script defines when the input is
                // not raw text: smath_line, smath_sys, smath_int, smath_diff, smath_sum,
                // smath_product, smath_el, smath_mat and smath_submatrix.
                cmds = new Dictionary<string, string>() { 
                    { "el", "smath_el" },
                    { "mat", "smath_mat" },
                    { "submatrix", "smath_submatrix" },
                    { "smath_det", "det" },
                    { "smath_abs", "abs" },
                    { "smath_eval", "eval" }, 
                    { "smath_expand", "expand" }, 
                    { "smath_simplify", "simplify" }, 
                    { "smath_solve", "solve" }, 
                    { "smath_dsolve", "dsolve" }, 
                    { "smath_root", "root" },
                    { "smath_roots", "roots" },
                    { "smath_limit", "limit" },
                    { "smath_rows", "rows" },
                    { "smath_cols", "cols" }
                };
                entry = Entry.Create(terms.Select(t => {
                    t.Text = (t.Type == TermType.Function && cmds.Keys.Contains(t.Text)) ? cmds[t.Text] : t.Text;
                    return t;
                }));
                expr = entry.ToString();

                // A backslash, four hex digits and a backslash become the character with that
                // code, so \0041\ becomes A. This runs before the ≡ replacement, so an encoded ≡
                // also ends up as =.
                expr = Regex.Replace(expr, @"\\[\da-fA-F]{4}\\", s => ((char)(int.Parse(s.Value.Trim(new char[] { '\\' }), System.Globalization.NumberStyles.HexNumber))).ToString ());
                expr = new Regex(@"\bi\b").Replace(expr, "I");
                expr = new Regex(@"\be\b").Replace(expr, "exp(1)");
                expr = new Regex(@"\u2261").Replace(expr, "=");
                expr = expr.Replace('{', '(').Replace('}', ')');

            }

            Plugin.LogInfo("[->] {0}", expr);

            using (StreamWriter sw = new StreamWriter(System.IO.Path.GetFullPath(inFile), false, Encoding.Default))
            {
                sw.WriteLine("interface(quiet=true);");
                // The contents of Plugin.WithIncFile, when that file exists, are placed after the
                // quiet setting and before the helper procedures and the expression, so its
                // definitions are available to both.
                if (File.Exists(Plugin.WithIncFile))
                {
                    sw.WriteLine( File.ReadAllText(Plugin.WithIncFile) );
                }

                if (!isText)
                {
                    // smath_line evaluates its arguments in order but ignores the last two, and
                    // smath_sys collects all but the last two into a set.
                    sw.WriteLine("smath_line := proc() local i: for i from 1 to nargs - 2 do args[i]; od: end:");
                    // Accepts one, two or four arguments; with four, smath_sum(f, k, 1, n) becomes
                    // sum(f, k = 1 .. n). smath_product follows the same pattern, and smath_int
                    // takes two or four.
                    sw.WriteLine("smath_sum := proc() if nargs = 1 then sum( args[1] ); elif nargs = 2 then sum( args[1], args[2] ); elif nargs = 4 then sum( args[1], args[2] = args[3] .. args[4] ); fi: end:");	
                    sw.WriteLine("smath_product:= proc() if nargs = 1 then product( args[1] ); elif nargs = 2 then product( args[1], args[2] ); elif nargs = 4 then product( args[1], args[2] = args[3] .. args[4] ); fi: end:"); 
                    sw.WriteLine("smath_int := proc() if nargs = 2 then int( args[1], args[2] ); elif nargs = 4 then int( args[1], args[2] = args[3] .. args[4] ); fi: end:"); 
                    // With three arguments, smath_diff(f, x, 3) becomes diff(f, x $ 3), the third
                    // derivative in x.
                    sw.WriteLine("smath_diff := proc() if nargs = 2 then diff( args[1], args[2] ); elif nargs = 3 then diff( args[1], args[2] $ args[3] ); fi: end:"); 
                    sw.WriteLine("smath_sys := proc() { args[i] $ i = 1 .. nargs - 2 }; end:");
                    sw.WriteLine("smath_el := proc() args[1][ args[2] ]; end:");
                    // The last argument is the column count and the one before it the row count,
                    // and row i takes arguments (i-1)*cols+1 through i*cols. For example,
                    // smath_mat(a,b,c,d,2,2) builds rows [a,b] and [c,d] and converts them to an
                    // array.
                    sw.WriteLine("smath_mat := proc() \nlocal i, j, out: \nout := [ args[j] $ j = 1 .. args[ nargs ] ]: \nfor i from 2 to args[ nargs - 1 ] do \nout := out, [ args[j] $ j = ( i - 1 ) * args[ nargs ] + 1 .. ( i - 1 ) * args[ nargs ] + args[ nargs ] ]: \nod: \n convert( [ out ], array ); \nend:");
                    sw.WriteLine(@"smath_submatrix := proc() submatrix( args[1], args[2] .. args[3], args[4] .. args[5] ); end:");
                }

                // The expression is written in 70-character lines, each except the last ending in
                // a backslash continuation. For a length of 150, k is 2, so characters 0–69 and
                // 70–139 get backslashes and the last 10 get the semicolon. A length of exactly
                // 140 leaves a final line holding only the semicolon.
                int k = expr.Length / 70;
                int m;
                for (m = 0; m < k; m++) { sw.WriteLine(expr.Substring(m * 70, 70) + @"\"); }
                sw.WriteLine(expr.Substring(m * 70, expr.Length % 70) + ";");
                // % is the last result, so ans holds the value of the expression just written.
                sw.WriteLine("ans := %:");
                // Backslashes in the path are doubled because the path sits inside a quoted string
                // in the script.
                sw.WriteLine("writeto(\"{0}\"):", outFile.Replace("\\", "\\\\"));
                // Writes the answer in a form ParseOutput expects. A sequence of n values becomes
                // mat(v1,...,vn,n,1). A set becomes a column of each element's second operand,
                // such as the right-hand sides of x = 1, y = 2. Other types are converted to text.
                sw.WriteLine("if ( whattype( ans ) = `exprseq` ) then \n    convert( convert( cat( `mat(`, substring( convert( [ans], string ), 2..-2 ), `,`, nops( [ans] ), `,1)` ), string ), symbol );\nelif ( whattype( ans ) = `set` ) then \n    convert( convert( cat(`mat(`,substring(convert(map2(op,2,[ans[i]$i=1..nops(ans)]),string),2..-2),`,`,nops(ans),`,1)`), string ), symbol );\nelif ( whattype( ans ) = `symbol` ) then \n    convert( convert( eval( ans ), string ), symbol ); \nelif ( whattype( ans ) = `series` ) then \n    convert( convert( ans, polynom) , symbol ); \nelif ( whattype( ans ) = `string` ) then \n    convert( ans, symbol ); \nelse \n    convert( convert( ans, string ), symbol ); fi;");
                sw.WriteLine("quit:");
            }
        }

        /// <summary>
        /// Runs the interpreter on the script and blocks until it exits. Its output and error
        /// streams are captured and logged only when GlobalConfig.Settings.Debug is set.
        /// </summary>
        void ExecuteTask(string appPath, string fileName)
        {
            // Outside Mono the path is quoted so a path with spaces stays one file name.
            // UseShellExecute must be false for EnvironmentVariables and the stream redirection to
            // apply. MAPLE_LICENSE_ROOT is set to the relative path .. from the working directory
            // Plugin.MapleDir.
            var psi = new ProcessStartInfo()
            {
                FileName = Plugin.IsRunningOnMono ? appPath : "\"" + appPath + "\"",

                Arguments = "\"" + fileName + "\"",

                WorkingDirectory = Plugin.MapleDir,

                EnvironmentVariables ={
					{ "MAPLE_LICENSE_ROOT", ".." }
				},

                UseShellExecute = false,
                CreateNoWindow = true,

                RedirectStandardOutput = GlobalConfig.Settings.Debug,
                RedirectStandardInput = false,
                RedirectStandardError = GlobalConfig.Settings.Debug
            };

            Plugin.LogInfo(psi.FileName + " " + psi.Arguments);

            using (var proc = Process.Start(psi))
            {
                if(GlobalConfig.Settings.Debug)
                {
                    // Stderr is read on another thread while stdout is read here, so neither
                    // buffer can fill up and stall the process.
                    var errorsRead = proc.StandardError.ReadToEndAsync();
                    string output = proc.StandardOutput.ReadToEnd();
                    string errors = errorsRead.Result;
                    if (errors.Length > 0) Plugin.LogError(errors);
                    Plugin.LogInfo("[<-] " + Environment.NewLine + output);
                }
                // TryEvaluateExpression reads the output file only after this returns.
                proc.WaitForExit();
            }
        }

        /// <summary>
        /// Turns the text the script wrote into an Entry. Syntax errors and errors come back as
        /// quoted string entries cut to 80 characters, and empty output comes back as "empty".
        /// Anything else is rewritten back into SMath syntax and parsed, and a parse failure is
        /// returned as a string holding the exception message.
        /// </summary>
        Entry ParseOutput(string outString, Store context)
        {
            Entry result = null;

            if (Regex.IsMatch(outString, @"\Aon line \d+, syntax error"))
            {
                // Each carriage return, with the whitespace around it, becomes | so the message
                // stays on one line.
                outString = new Regex(@"\s*\r\s*").Replace(outString, "|");
                if (outString.Length > 80) outString = outString.Substring(0, 80);
                result = new Entry(string.Format(System.Threading.Thread.CurrentThread.CurrentCulture, "\"{0}\"", outString));
            }
            else if (Regex.IsMatch(outString, @"\AError\b"))
            {
                // Here line breaks become a single space instead of |.
                outString = new Regex(@"\s*\r\s*").Replace(outString, " ");
                if (outString.Length > 80) outString = outString.Substring(0, 80);
                result = new Entry(string.Format(System.Threading.Thread.CurrentThread.CurrentCulture, "\"{0}\"", outString));
            }
            else if (outString == "") result = new Entry("\"empty\"");
            else
            {             
                // Remove warnings
                outString = new Regex(@"\AWarning.*\n").Replace(outString, "");

                // Remove line continuation
                outString = new Regex(@"\\\s*\r\s*").Replace(outString, "");                

                // Parse one-dimensional array output
                var array1DMatch = new Regex(@"array\(\s*\d+\s*\.\.\s*\d+\s*,\s*\[.*\]\s*\)").Match(outString);
                // Each array(lo..hi,[(1)=a,...]) becomes mat(a,...,hi,1), the form smath_mat
                // builds. Elements are looked up by index 1 through the upper bound, so
                // array(1..2,[(1)=x,(2)=y]) becomes mat(x,y,2,1). The search restarts after each
                // replacement because the text has shifted.
                while (array1DMatch.Success)
                {
                    var arrStr = outString.Substring(array1DMatch.Index, array1DMatch.Length);
                    var range1 = new Regex(@"(?<=\(\s*\d+\s*\.\.\s*)\d+").Match(arrStr).Value;
                    var matStr = "mat(";
                    for (int i = 1; i <= int.Parse(range1); i++)
                    {
                        // Takes the text after (i)= up to the next ,(n)= or the closing bracket.
                        // An index with no match adds an empty element.
                        matStr += new Regex(string.Format(@"(?<=\({0}\)=\s*)(\w|[^=])+(?=((,\(\d+\)=)|(\s*\])))", i)).Match(arrStr).Value;
                        matStr += ",";
                    }
                    arrStr = string.Format("{0}{1},1)", matStr, range1);
                    outString = outString.Remove(array1DMatch.Index, array1DMatch.Length).Insert(array1DMatch.Index, arrStr);

                    array1DMatch = new Regex(@"array\(\s*\d+\s*\.\.\s*\d+\s*,\s*\[.*\]\s*\)").Match(outString);
                }

                // Parse two-dimensional array output
                var array2DMatch = new Regex(@"array\(\s*\d+\s*\.\.\s*\d+\s*,\s*\d+\s*\.\.\s*\d+\s*,\s*\[.*\]\s*\)").Match(outString);
                // Two-dimensional arrays become mat(...,rows,cols) with elements read row by row.
                // For example, array(1..2,1..2,[(1,1)=a,(1,2)=b,(2,1)=c,(2,2)=d]) becomes
                // mat(a,b,c,d,2,2).
                while (array2DMatch.Success)
                {
                    var arrStr = outString.Substring(array2DMatch.Index, array2DMatch.Length);
                    var range1 = new Regex(@"(?<=\(\s*\d+\s*\.\.\s*)\d+").Match(arrStr).Value;
                    var range2 = new Regex(@"(?<=,\s*\d+\s*\.\.\s*)\d+").Match(arrStr).Value;
                    var matStr = "mat(";
                    for (int i = 1; i <= int.Parse(range1); i++)
                    {
                        for (int j = 1; j <= int.Parse(range2); j++)
                        {
                            matStr += new Regex(string.Format(@"(?<=\({0},\s*{1}\)=\s*)(\w|[^=])+(?=((,\(\d+,\s*\d+\)=)|(\s*\])))", i, j)).Match(arrStr).Value;
                            matStr += ",";
                        }
                    }
                    arrStr = string.Format("{0}{1},{2})", matStr, range1, range2);
                    outString = outString.Remove(array2DMatch.Index, array2DMatch.Length).Insert(array2DMatch.Index, arrStr);

                    array2DMatch = new Regex(@"array\(\s*\d+\s*\.\.\s*\d+\s*,\s*\d+\s*\.\.\s*\d+\s*,\s*\[.*\]\s*\)").Match(outString);
                }

                // Parse Greek symbols
                foreach (var item in _greekSymbols)
                {
                    // Restores the letters CreateTask spelled out, such as (alpha) back to α,
                    // before bare names are handled.
                    outString = new Regex(string.Format(@"\({0}\)", item.Value)).Replace(outString, item.Key);
                }
                outString = ConvertGreekSymbolsFromMapleToSMath(outString);

                // Remove spaces and tabs
                outString = new Regex(@"\s+").Replace(outString, "");

                // Decimal symbols inside quoted names
                var quotedNameDots = new Regex(string.Format(@"(?<=`(?!\d)\w+)\{0}(?=\w+`)", GlobalProfile.DecimalSymbolStandard));
                // Reverses the name handling in CreateTask. The standard decimal symbol inside a
                // backtick-quoted name becomes the session symbol again.
                if (quotedNameDots.IsMatch(outString))
                {
                    outString = quotedNameDots.Replace(outString, context.SessionProfile.DecimalSymbol.ToString());
                }
                
                // Imaginary unit
                var imaginaryUnits = new Regex(string.Format(@"(?<=^([^`]|`[^`]*`)*)(?<!\{0})\bI\b", context.SessionProfile.DecimalSymbol), RegexOptions.ExplicitCapture);
                if (imaginaryUnits.IsMatch(outString))
                {
                    outString = imaginaryUnits.Replace(outString, "i");
                }

                // Backticks are dropped only after both quoted-name steps above, which rely on
                // them.
                outString = outString.Replace("`", "");

                // array operators
                var operatorMatch = new Regex(@"\b(\w+|\bel\(\w+,\d+\))\[\d+\]").Match(outString);
                // name[k] becomes el(name,k), and a following x[1][2] becomes el(el(x,1),2). The
                // scan restarts after each change because positions shift.
                while (operatorMatch.Success)
                {
                    var operatorStr = outString.Substring(operatorMatch.Index, operatorMatch.Length);
                    var operand = new Regex(@"(?<=\b)(\w+|\bel\(\w+,\d+\))(?=\[)").Match(operatorStr).Value;
                    var index = new Regex(@"(?<=\[)\d+(?=\])").Match(operatorStr).Value;
                    outString = outString.Remove(operatorMatch.Index, operatorMatch.Length).Insert(operatorMatch.Index, string.Format("el({0},{1})", operand, index));

                    operatorMatch = new Regex(@"\b(\w+|\bel\(\w+,\d+\))\[\d+\]").Match(outString);
                }

                // Define SMath Entry
                try { result = Converter.ToMItem(outString).ToEntry(); }
                catch (System.Exception ex) {  result = new Entry(string.Format(System.Threading.Thread.CurrentThread.CurrentCulture, "\"{0}\"", ex.Message)); };

                // Logged after the parse attempt, so it shows the final rewritten text even when
                // parsing failed.
                Plugin.LogInfo("[<-] {0}", outString);
            }

            return result;
        }

        /// <summary>
        /// Replaces each spelled-out Greek name standing as a whole word, together with whitespace
        /// around it, by its letter; for example, alpha becomes α and Pi becomes π. Matching is
        /// case-sensitive, so pi stays as it is.
        /// </summary>
        string ConvertGreekSymbolsFromMapleToSMath(string text)
        {
            foreach (var item in _greekSymbols)
            {
                text = new Regex(string.Format(@"\b\s*{0}\s*\b", item.Value)).Replace(text, item.Key);
            }
            return text;
        }

        #endregion

        #region IScriptableFunction Members

        public TermInfo GetTermInfo(string lang)
        {
            // Uses the description for lang when one exists, else ENG, and declares a flexible
            // argument set with undefined arguments allowed.
            string desc = _description.Any(p => p.Key.Equals(lang)) ? _description[lang] : _description["ENG"];
            var result = new TermInfo(Info.Text, Info.Type, desc, FunctionSections.None, true, new ArgumentInfo[] { new ArgumentInfo(ArgumentSections.FlexibleSet, true) });
            result.IsUndefinedArgumentsSupported = true;
            return result;
        }

        /// <summary>
        /// Evaluates only value.Items[0] and returns true whenever no exception escapes. The
        /// current directory is switched to Plugin.MapleDir for the run and restored on both
        /// success and failure. An exception from any step, including a missing output file, is
        /// rethrown after the restore.
        /// </summary>
        public bool TryEvaluateExpression(Entry value, Store context, ref Entry result)
        {
            var appPath = Plugin.MapleInterpreter;

            if (!System.IO.File.Exists(appPath)) throw new System.IO.FileNotFoundException("File not found: {0}" + appPath);

            var currentDir = Directory.GetCurrentDirectory();
            Directory.SetCurrentDirectory(Plugin.MapleDir);

            // partially hardcoded file names work around unicode in the temp directory name (SMath bug 844)
            var inFileName = "in.tmp";
            // Both files sit in Plugin.TempDir under fixed names, so every call reuses the same
            // pair.
            var outFileName = "out.tmp";

            // Any doubled backslash in the combined path is collapsed to one.
            inFileName = System.IO.Path.Combine(Plugin.TempDir, System.IO.Path.GetFileName(inFileName)).Replace("\\\\", "\\");
            outFileName = System.IO.Path.Combine(Plugin.TempDir, System.IO.Path.GetFileName(outFileName)).Replace("\\\\", "\\");

            try
            {
                if (!System.IO.Directory.Exists(Plugin.TempDir)) { System.IO.Directory.CreateDirectory(Plugin.TempDir); }
                // The previous call's answer goes, so a run that writes none is not read as this one's.
                System.IO.File.Delete(outFileName);

                // The script must exist before the interpreter runs, and the answer is read only
                // once the process has exited.
                CreateTask(value.Items[0], context, inFileName, outFileName);
                ExecuteTask(appPath, inFileName);

                // Trimming means output made only of whitespace reaches ParseOutput as empty and
                // yields "empty".
                string outString = System.IO.File.ReadAllText(outFileName).Trim();

                result = ParseOutput(outString, context);
            }
            catch (Exception)
            {
                Directory.SetCurrentDirectory(currentDir);
                throw;
            }

            Directory.SetCurrentDirectory(currentDir);

            return true;
        }

        public bool NumericEvaluation(Term value, SMath.Math.Numeric.TNumber[] args, ref SMath.Math.Numeric.TNumber result)
        {
            return true;
        }

        #endregion


    }
}
