// Stand-in for the worksheet host's SDK (SMath.Controls): a plain replacement of the host program,
// holding only the members that the plug-in calls. The host draws, saves and evaluates regions
// through these members; here they keep their state and do nothing else.
using System.Drawing;

using SMath.Drawing;
using SMath.Manager;
using SMath.Math;

namespace SMath.Controls
{
    public enum ElementPosition
    {
        Bottom
    }

    /// <summary>
    /// A region of a worksheet: its size, focus, painting, input and storage.
    /// </summary>
    public abstract class RegionBase
    {
        Size _size;

        protected RegionBase(SessionProfile sessionProfile)
        {
            SessionProfile = sessionProfile;
            Size = new Size(100, 20);
        }

        protected RegionBase(RegionBase region) : this(region.SessionProfile) { }

        public SessionProfile SessionProfile { get; private set; }

        public virtual Size Size
        {
            get { return _size; }
            set
            {
                _size = value;
                Resize();
            }
        }

        public bool Focused { get; set; }

        /// <summary>
        /// Asks the host to repaint the region; the host paints when it is ready.
        /// </summary>
        public void Invalidate() { }

        protected virtual void Resize() { }

        public abstract RegionBase Clone();

        public abstract void OnPaint(PaintEventOptions e);

        public virtual void OnKeyDown(KeyEventOptions e) { }

        public virtual void OnKeyUp(KeyEventOptions e) { }

        public virtual void OnKeyPress(KeyPressEventOptions e) { }

        public virtual void OnMouseDown(MouseEventOptions e) { }

        public virtual void OnMouseMove(MouseEventOptions e) { }

        public virtual void OnMouseUp(MouseEventOptions e) { }

        public virtual bool OnMouseWheel(MouseEventOptions e, int wheelDelta) { return false; }

        public virtual void FromXml(StorageReader storage, FileParsingContext parsingContext) { }

        public virtual void ToXml(StorageWriter storage, FileParsingContext parsingContext) { }
    }

    /// <summary>
    /// A region that the host evaluates with the worksheet, top to bottom.
    /// </summary>
    public abstract class RegionEvaluable : RegionBase
    {
        protected RegionEvaluable(SessionProfile sessionProfile) : base(sessionProfile)
        {
            Evaluable = true;
        }

        protected RegionEvaluable(RegionEvaluable region) : base(region)
        {
            Evaluable = region.Evaluable;
        }

        public bool Evaluable { get; set; }

        public ElementPosition DescriptionLocation { get; set; }

        public abstract void OnEvaluation(Store store);
    }
}
