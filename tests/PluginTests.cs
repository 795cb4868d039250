/*
 * Tests the plug-in's maple function through ExpressionEvaluation: the help listed for the term,
 * answers turned back into host expressions, and how errors and a missing or silent interpreter
 * are reported. Each test gets a new Plugin and Store, and the function reads worksheet
 * definitions from that store.
 */
using System.IO;
using System.Linq;
using System.Threading.Tasks;

using MaplePlugin;
using SMath.Manager;
using SMath.Math;
using Xunit;

// The plug-in shares its temp files, the working directory and the settings.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    public class PluginTests
    {
        readonly Plugin _plugin = new Plugin();
        readonly Store _store = new Store(new SessionProfile());

        public PluginTests()
        {
            _plugin.Initialize();
        }

        Entry Evaluate(string text)
        {
            Entry result = null;
            // ExpressionEvaluation returns false for input it does not handle, so each call
            // asserts it was handled before the result is used.
            Assert.True(_plugin.ExpressionEvaluation(new Entry(text), _store, ref result));
            return result;
        }

        [Fact]
        public void HandlesMapleTermWithHelpInTheHostLanguage()
        {
            var rus = _plugin.GetTermsHandled("RUS").Single();
            Assert.Equal("maple", rus.Text);
            Assert.StartsWith("выполнить", rus.Description);
            // French gets the English description.
            Assert.Equal("evaluate symbolic expression.", _plugin.GetTermsHandled("FRA").Single().Description);
        }

        [Theory]
        [InlineData("maple(diff(x^2,x))", "2*x")]
        [InlineData("maple(int(x,x,0,1))", "1/2")]
        [InlineData("maple(factor(f))", "(x+1)^2")]
        [InlineData("maple(solve(x^2≡4,x))", "mat(-2,2,2,1)")]
        [InlineData("maple(mat(1,2,3,4,2,2))", "mat(1,2,3,4,2,2)")]
        [InlineData("maple(α+α)", "2*α")]
        [InlineData("maple(\"expand((x+1)^2)\")", "x^2+2*x+1")]
        public void MapleFunctionEvaluatesThroughTheInterpreter(string expression, string expected)
        {
            // f is defined so that factor(f) works on its value, x^2+2*x+1, whose factors are
            // (x+1)^2.
            _store.AddDefinition("f", new Entry("x^2+2*x+1"));
            Assert.Equal(expected, Evaluate(expression).ToString());
        }

        [Fact]
        public void MapleFunctionErrors()
        {
            Assert.StartsWith("\"Error, (in limit)", Evaluate("maple(limit(1/x))").ToString());
            Assert.StartsWith("\"on line 2, syntax error", Evaluate("maple(\"sin(x\")").ToString());

            Entry result = null;
            // A call with two arguments is not handled, so it returns false instead of giving an
            // error string.
            Assert.False(_plugin.ExpressionEvaluation(new Entry("maple(x,y)"), _store, ref result));

            var mapleDir = Directory.GetCurrentDirectory();
            var path = GlobalConfig.Settings.MaplePath;
            GlobalConfig.Settings.MaplePath = "missing/maple";
            try
            {
                Assert.Throws<FileNotFoundException>(() => Evaluate("maple(x)"));
                // The working directory must be back to its earlier value after the failed start.
                Assert.Equal(mapleDir, Directory.GetCurrentDirectory());

                // An interpreter that ends before writing gives no earlier call's answer.
                GlobalConfig.Settings.MaplePath = "/bin/false";
                // /bin/false starts but writes nothing, and that also raises FileNotFoundException
                // instead of reusing an earlier answer.
                Assert.Throws<FileNotFoundException>(() => Evaluate("maple(x)"));

                // In debug mode both outputs are read, and Maple prints a long answer to one.
                GlobalConfig.Settings.MaplePath = path;
                GlobalConfig.Settings.Debug = true;
                var run = Task.Run(() => Evaluate("maple(expand((x+1)^1000))"));
                // The wait bounds the run, so a stalled interpreter fails the test instead of
                // hanging it.
                Assert.True(run.Wait(60000), "the interpreter ends");
                Assert.Contains("+1000*x+1", run.Result.ToString());
            }
            finally
            {
                GlobalConfig.Settings.MaplePath = path;
                GlobalConfig.Settings.Debug = false;
            }
        }
    }
}
