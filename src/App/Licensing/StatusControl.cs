/*
 * WinForms control, hidden from the designer and editor browsing, that paints a single
 * string-table text in its top-left corner and exposes a ControlState object created with it.
 */
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace App.Licensing
{
    [EditorBrowsable(EditorBrowsableState.Never)]
    internal class StatusControl : Control
    {
        private ControlState state = new ControlState();

        public StatusControl()
        {
        }

        [Browsable(false)]
        public ControlState State
        {
            get
            {
                return state;
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // Drawn at (0,0) in the control's Font and system text colour, with no wrapping or
            // layout rectangle.
            e.Graphics.DrawString(StringTable.GetString(29831), Font, SystemBrushes.WindowText, new PointF(0f, 0f));
        }
    }
}
