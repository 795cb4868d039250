/*
 * Holds a window's size, position and window state as plain settable properties, each given a
 * default when constructed.
 */
using System.Drawing;
using System.Runtime;
using System.Windows.Forms;

using SMath;
using SMath.Controls;
using SMath.Drawing;
using SMath.Manager;
using SMath.Math;
using SMath.Math.Numeric;

namespace MaplePlugin
{
    public class FormFormatSettings
    {
         public FormFormatSettings()
         {
            // Defaults give a 360 by 480 window at the origin, in its normal state.
            Size = new System.Drawing.Size(360, 480);
            Location = new System.Drawing.Point(0, 0);
            State = FormWindowState.Normal;
         }
         public Size Size { get; set; }
         public Point Location { get; set; }
         public FormWindowState State { get; set; }
    }
}
