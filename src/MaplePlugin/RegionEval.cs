/*
 * Defines an evaluable worksheet region that starts at 300 by 200, keeps its size across copies,
 * and does nothing when evaluated or painted.
 */
using SMath.Math;
using SMath.Controls;
using SMath.Manager;
using SMath.Math.Numeric;
using SMath.Drawing;

namespace MaplePlugin
{
    public class RegionEval : RegionEvaluable
    {
        public RegionEval(SessionProfile sessionProfile) : base(sessionProfile) {
            Size = new System.Drawing.Size(300, 200);
        }
        public RegionEval(RegionEvaluable region) : base(region) {
            Size = new System.Drawing.Size(region.Size.Width, region.Size.Height);
        }

        /// <summary>
        /// Cloning goes through the copy constructor, so the clone keeps the source's width and
        /// height.
        /// </summary>
        public override RegionBase Clone() { return new RegionEval(this); }

        public override void OnEvaluation(Store store) { }
        public override void OnPaint(PaintEventOptions e) { }
    }
}
