using System.Drawing;
using System.Windows.Forms;

namespace ChessLens
{
    /// <summary>
    /// A borderless, top-most window over the board that never takes the focus. Its region is the
    /// arrow's outline, so only the arrow covers the board.
    /// </summary>
    sealed class ArrowWindow : Form
    {
        string move;
        bool flipped;

        public ArrowWindow()
        {
            FormBorderStyle=FormBorderStyle.None;StartPosition=FormStartPosition.Manual;
            ShowInTaskbar=false;TopMost=true;BackColor=Color.FromArgb(235,130,20);
        }

        protected override bool ShowWithoutActivation
        {
            get{return true;}
        }

        protected override CreateParams CreateParams
        {
            get
            {
                // WS_EX_NOACTIVATE, WS_EX_TOPMOST and WS_EX_TOOLWINDOW.
                var parameters=base.CreateParams;parameters.ExStyle|=0x08000000|0x8|0x80;
                return parameters;
            }
        }

        public void Place(Rectangle board,string move,bool flipped)
        {
            this.move=move;this.flipped=flipped;
            Bounds=board;
            using(var path=ArrowGeometry.Path(new Rectangle(Point.Empty,board.Size),move,flipped))Region=new Region(path);
            Show();Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            ArrowGeometry.Draw(e.Graphics,ClientRectangle,move,flipped);
        }
    }
}
