using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Runtime.InteropServices;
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
                // WS_EX_NOACTIVATE, WS_EX_TOPMOST and WS_EX_TOOLWINDOW; WS_POPUP with no caption is
                // also what keeps a window manager under X11 from handing it the focus.
                var parameters=base.CreateParams;parameters.ExStyle|=0x08000000|0x8|0x80;
                parameters.Style|=unchecked((int)0x80000000);
                return parameters;
            }
        }

        public bool Placed
        {
            get{return move!=null;}
        }

        public void Place(Rectangle board,string move,bool flipped)
        {
            this.move=move;this.flipped=flipped;
            Bounds=board;Reveal(true);
            if(!Visible)Show();
        }

        public void Clear()
        {
            move=null;Reveal(false);
        }

        /// <summary>
        /// Once shown, the window stays shown and is hidden by an empty shape, as hiding and showing
        /// it again took the keyboard focus from the main window under Mono.
        /// </summary>
        public void Reveal(bool shown)
        {
            if(shown&&move!=null)
                using(var path=ArrowGeometry.Path(new Rectangle(Point.Empty,Size),move,flipped))Region=new Region(path);
            else Region=new Region(Rectangle.Empty);
            if(Type.GetType("Mono.Runtime")!=null&&Environment.OSVersion.Platform==PlatformID.Unix)X11Shape(Handle,Region);
            Invalidate();
        }

        [StructLayout(LayoutKind.Sequential)]
        struct XRectangle{public short X,Y;public ushort Width,Height;}
        [DllImport("libX11.so.6")]static extern IntPtr XOpenDisplay(IntPtr name);
        [DllImport("libX11.so.6")]static extern int XQueryTree(IntPtr display,IntPtr window,out IntPtr root,out IntPtr parent,out IntPtr children,out int count);
        [DllImport("libX11.so.6")]static extern int XFree(IntPtr data);
        [DllImport("libX11.so.6")]static extern int XFlush(IntPtr display);
        [DllImport("libXext.so.6")]static extern void XShapeCombineRectangles(IntPtr display,IntPtr window,int kind,int x,int y,XRectangle[] rectangles,int count,int operation,int ordering);
        static IntPtr display;

        /// <summary>
        /// Mono under X11 only clips its painting to a Region; the X shape extension shapes the window
        /// itself, the parent of the handle's client window, so the board shows around the arrow.
        /// </summary>
        static void X11Shape(IntPtr client,Region region)
        {
            if(display==IntPtr.Zero)display=XOpenDisplay(IntPtr.Zero);
            XQueryTree(display,client,out IntPtr root,out IntPtr window,out IntPtr children,out int count);
            if(children!=IntPtr.Zero)XFree(children);
            var rectangles=region.GetRegionScans(new Matrix()).Select(r=>new XRectangle{X=(short)r.X,Y=(short)r.Y,
                Width=(ushort)Math.Max(0,r.Width),Height=(ushort)Math.Max(0,r.Height)}).ToArray();
            // ShapeBounding, ShapeSet, Unsorted.
            XShapeCombineRectangles(display,window,0,0,0,rectangles,rectangles.Length,0,0);
            XFlush(display);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            ArrowGeometry.Draw(e.Graphics,ClientRectangle,move,flipped);
        }
    }
}
