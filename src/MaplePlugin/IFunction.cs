/*
 * Contract for the plugin's functions: a term descriptor, localized term info, symbolic evaluation
 * and numeric evaluation.
 */
using SMath.Math;
using SMath.Math.Numeric;
using SMath.Manager;

namespace MaplePlugin
{
    public interface IFunction
    {
        Term Info { get; }

        TermInfo GetTermInfo(string lang);

        bool TryEvaluateExpression(Entry value, Store context, ref Entry result);

        bool NumericEvaluation(Term value, TNumber[] args, ref TNumber result);
    }
}
