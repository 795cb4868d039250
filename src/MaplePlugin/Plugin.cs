using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using SMath.Controls;
using SMath.Manager;
using SMath.Math;
using SMath.Math.Numeric;

namespace MaplePlugin
{
    /// <summary>
    /// The start of the plug-in: the host creates it, asks it for the worksheet functions it
    /// handles, hands it their evaluation and has it create Maple regions.
    /// </summary>
    public class Plugin : IPluginHandleEvaluation, IPluginLowLevelEvaluation, IPluginMathNumericEvaluation, IPluginCustomRegion
    {
        List<IFunction> _functions = new List<IFunction>();

        #region paths and log

        public static bool IsRunningOnMono
        {
            get { return Type.GetType("Mono.Runtime") != null; }
        }

        /// <summary>
        /// The interpreter named by the MaplePath setting, taken from the plug-in's folder.
        /// </summary>
        public static string MapleInterpreter
        {
            get { return Path.GetFullPath(Path.Combine(GlobalConfig.PluginDir, GlobalConfig.Settings.MaplePath)); }
        }

        /// <summary>
        /// The interpreter's folder, its working directory.
        /// </summary>
        public static string MapleDir
        {
            get { return Path.GetDirectoryName(MapleInterpreter); }
        }

        public static string TempDir
        {
            get { return Path.Combine(Path.GetTempPath(), "MaplePlugin"); }
        }

        /// <summary>
        /// Optional Maple lines, such as with(...) loads, put at the top of every script.
        /// </summary>
        public static string WithIncFile
        {
            get { return Path.Combine(GlobalConfig.PluginDir, "with.inc"); }
        }

        /// <summary>
        /// Logs a line to maple.log when Debug is on.
        /// </summary>
        public static void LogInfo(string format, params object[] args)
        {
            if (GlobalConfig.Settings.Debug) Log("INFO", format, args);
        }

        public static void LogError(string format, params object[] args)
        {
            Log("ERROR", format, args);
        }

        /// <summary>
        /// With no args the text is written as it is, since it may hold braces.
        /// </summary>
        static void Log(string level, string format, object[] args)
        {
            Directory.CreateDirectory(TempDir);
            string text = args.Length == 0 ? format : string.Format(format, args);
            File.AppendAllText(Path.Combine(TempDir, "maple.log"), string.Format("{0:s} {1} {2}{3}", DateTime.Now, level, text, Environment.NewLine));
        }

        #endregion

        #region IPluginHandleEvaluation members

        public void Initialize()
        {
            _functions = Functions.maple.Arguments.Select(count => (IFunction)new Functions.maple(count)).ToList();
        }

        public TermInfo[] GetTermsHandled(string lang)
        {
            return _functions.Select(f => f.GetTermInfo(lang)).ToArray();
        }

        #endregion

        #region evaluation

        IFunction Find(string text, int argsCount)
        {
            return _functions.FirstOrDefault(f => f.Info.Text == text && f.Info.ArgsCount == argsCount);
        }

        public bool ExpressionEvaluation(Entry value, Store context, ref Entry result)
        {
            var function = Find(value.Text, value.ArgsCount);
            return function != null && function.TryEvaluateExpression(value, context, ref result);
        }

        public bool NumericEvaluation(Term value, TNumber[] args, ref TNumber result)
        {
            var function = Find(value.Text, value.ArgsCount);
            return function != null && function.NumericEvaluation(value, args, ref result);
        }

        #endregion

        #region IPluginCustomRegion members

        public RegionBase CreateNewRegion(SessionProfile sessionProfile)
        {
            return new Maple(sessionProfile);
        }

        #endregion
    }
}
