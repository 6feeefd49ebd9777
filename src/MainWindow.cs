using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ChessLens
{
    /// <summary>
    /// The main window. Play shows the tracked game; Board connects the board on the screen,
    /// calibrates the recogniser and sets up a game. A timer hands copies of the board to the
    /// Tracker.
    /// </summary>
    public sealed class MainWindow : Form
    {
        readonly Tracker tracker=new Tracker();
        readonly BoardPreview preview=new BoardPreview{Size=new Size(400,400)};
        readonly Label status=Line(),analysis=Line(),premove=Line(),captures=Line();
        readonly CheckBox flipped=new CheckBox{Text="Black at the bottom",AutoSize=true};
        readonly CheckBox premoves=new CheckBox{Text="Premove mode: check every reply on the opponent's turn",AutoSize=true};
        readonly TextBox enginePath=new TextBox{Text="stockfish",Width=390};
        readonly NumericUpDown depth=new NumericUpDown{Minimum=AnalysisResult.MinimumDepth,Maximum=40,Value=14};
        readonly System.Windows.Forms.Timer timer=new System.Windows.Forms.Timer{Interval=250};
        readonly ArrowWindow arrow=new ArrowWindow();
        readonly Stopwatch clock=Stopwatch.StartNew();
        // The file that VisionProfiles.Save writes and Load reads at start-up.
        readonly string profile=Path.Combine(Diagnostics.Folder,"calibration.bin");
        Rectangle board;
        UciEngine engine;
        // Cancelled, with the searches it was handed to, when the tracked game changes.
        CancellationTokenSource work=new CancellationTokenSource();

        public MainWindow()
        {
            Text="ChessLens";Size=new Size(450,640);
            BackColor=AppTheme.Background;ForeColor=AppTheme.Text;Font=new Font("Segoe UI",10);
            var tabs=new TabControl{Dock=DockStyle.Fill};
            Controls.Add(tabs);
            // The status line sits under the tabs, so refusals show whichever tab is open.
            status.AutoSize=false;status.Height=56;status.Dock=DockStyle.Bottom;status.Padding=new Padding(6);Controls.Add(status);
            var play=Page(tabs,"Play");
            play.Controls.Add(preview);play.Controls.Add(analysis);play.Controls.Add(premove);play.Controls.Add(captures);
            captures.Text=tracker.Ledger.Summary();
            var setup=Page(tabs,"Board");
            Button(setup,"Connect board",Connect);
            setup.Controls.Add(flipped);
            Button(setup,"Calibrate starting position",Calibrate);
            Button(setup,"Start from the current board",StartFromCurrent);
            setup.Controls.Add(new Label{Text="Engine (a UCI engine's path, or its name on PATH)",AutoSize=true});
            setup.Controls.Add(enginePath);
            setup.Controls.Add(new Label{Text="Search depth",AutoSize=true});
            setup.Controls.Add(depth);
            setup.Controls.Add(premoves);
            timer.Tick+=(s,e)=>Guard(Tick);
            depth.ValueChanged+=(s,e)=>Guard(Restart);
            premoves.CheckedChanged+=(s,e)=>Guard(Restart);
            FormClosed+=(s,e)=>{work.Cancel();if(engine!=null)engine.Dispose();};
            try
            {
                tracker.Vision=VisionProfiles.Load(profile);
                status.Text=tracker.Vision==null?"No calibration yet: connect a board in Board and calibrate it.":
                    "Calibration loaded: connect a board in Board.";
            }
            catch(Exception ex){Fail(ex);}
            timer.Start();
        }

        static Label Line()
        {
            return new Label{AutoSize=true,MaximumSize=new Size(400,0),Padding=new Padding(0,4,0,4)};
        }

        static FlowLayoutPanel Page(TabControl tabs,string title)
        {
            var page=new TabPage(title){BackColor=AppTheme.Background};
            var flow=new FlowLayoutPanel{Dock=DockStyle.Fill,FlowDirection=FlowDirection.TopDown,
                WrapContents=false,AutoScroll=true,Padding=new Padding(8)};
            page.Controls.Add(flow);tabs.TabPages.Add(page);
            return flow;
        }

        void Button(Control parent,string text,Action action)
        {
            var b=new Button{Text=text,Width=390,Height=32,FlatStyle=FlatStyle.Flat,BackColor=AppTheme.Raised};
            b.Click+=(s,e)=>Guard(action);
            parent.Controls.Add(b);
        }

        /// <summary>
        /// Every exception in the window is logged and shown in the status line as its message says.
        /// </summary>
        void Guard(Action action)
        {
            try{action();}catch(Exception ex){Fail(ex);}
        }

        void Fail(Exception ex)
        {
            Diagnostics.Log(ex);status.Text=ex.Message;
        }

        /// <summary>
        /// A screenshot of the whole desktop, which may start at negative coordinates, in a borderless
        /// window where the user drags over the board.
        /// </summary>
        void Connect()
        {
            Rectangle screen=SystemInformation.VirtualScreen;
            using(var shot=new Bitmap(screen.Width,screen.Height))
            {
                using(Graphics g=Graphics.FromImage(shot))g.CopyFromScreen(screen.Location,Point.Empty,screen.Size);
                using(var picker=new BoardPicker(shot,screen))
                    if(picker.ShowDialog(this)==DialogResult.OK)
                    {
                        board=picker.Board;
                        status.Text="Board connected at "+board.X+","+board.Y+", "+board.Width+" pixels wide."+
                            (tracker.Vision==null?" Calibrate it on a starting position.":"");
                    }
            }
        }

        Bitmap CopyBoard()
        {
            if(board.IsEmpty)throw new Exception("Connect a board in Board first.");
            var frame=new Bitmap(board.Width,board.Height);
            // The arrow is hidden while the screen is copied, so it never enters a frame.
            bool shown=arrow.Placed;
            if(shown){arrow.Reveal(false);Settle(60);}
            try{using(Graphics g=Graphics.FromImage(frame))g.CopyFromScreen(board.Location,Point.Empty,board.Size);}
            finally{if(shown){arrow.Reveal(true);Settle(30);}}
            return frame;
        }

        /// <summary>
        /// Lets the screen catch up with a window just hidden or shown: what lay under it repaints, or
        /// it paints itself.
        /// </summary>
        static void Settle(int ms)
        {
            Application.DoEvents();Thread.Sleep(ms);Application.DoEvents();
        }

        void Calibrate()
        {
            using(Bitmap frame=CopyBoard())
            {
                var start=Position.Parse(Tracker.StartFen);var vision=new Vision();
                vision.Calibrate(frame,start,flipped.Checked,false);
                // A refused calibration is not held: the one held before stays.
                VisionProfiles.Save(vision,profile);
                tracker.Vision=vision;tracker.Start(start,frame,flipped.Checked);
                Changed();
            }
        }

        void StartFromCurrent()
        {
            using(Bitmap frozen=CopyBoard())
            using(var dialog=new CurrentPositionDialog(frozen,flipped.Checked,tracker.Vision,tracker.Position))
            {
                if(dialog.ShowDialog(this)!=DialogResult.OK)return;
                Settle(300);
                using(Bitmap now=CopyBoard())
                    if(!CurrentBoard.SnapshotMatches(frozen,now,flipped.Checked))
                        throw new Exception("The board changed while the dialog was open. Start from the current board again.");
                var vision=new Vision();
                if(tracker.Vision!=null)
                    foreach(var pair in tracker.Vision.Templates)vision.Templates[pair.Key]=new List<float[]>(pair.Value);
                vision.Calibrate(frozen,dialog.Result,flipped.Checked,true);
                VisionProfiles.Save(vision,profile);
                tracker.Vision=vision;tracker.Start(dialog.Result,frozen,flipped.Checked);
                Changed();
            }
        }

        void Tick()
        {
            if(board.IsEmpty||tracker.Vision==null)return;
            // The timer waits while a frame is handled, so no tick runs inside another.
            timer.Stop();
            try
            {
                using(Bitmap frame=CopyBoard())
                    if(tracker.Observe(frame,Control.MouseButtons!=MouseButtons.None,clock.ElapsedMilliseconds))Changed();
            }
            finally{timer.Start();}
        }

        /// <summary>
        /// The tracked game changed: a committed move or a new game.
        /// </summary>
        void Changed()
        {
            flipped.Checked=tracker.Flipped;
            preview.SetPosition(tracker.Position,tracker.Flipped,tracker.LastMove);
            captures.Text=tracker.Ledger.Summary();
            status.Text="Following game "+tracker.GameSerial+" as "+(tracker.PlayerWhite?"White":"Black")+": "+
                (tracker.Position.White?"White":"Black")+" to move"+(tracker.LastMove==null?".":", last move "+tracker.LastMove+".");
            Restart();
        }

        /// <summary>
        /// Cancels the searches for the position before and starts the analysis on the player's turn,
        /// or the premove check on the opponent's.
        /// </summary>
        void Restart()
        {
            work.Cancel();work=new CancellationTokenSource();
            arrow.Clear();analysis.Text="";premove.Text="";
            Position position=tracker.Position;
            if(position==null)return;
            bool white=tracker.PlayerWhite,yourTurn=Tracking.YourTurn(position,white);
            int depth=(int)this.depth.Value,serial=tracker.GameSerial;
            CancellationToken token=work.Token;
            if(!yourTurn&&!premoves.Checked)return;
            if(engine==null||engine.Path!=enginePath.Text)
            {
                // An engine that fails to start leaves none held, so the next change tries again.
                if(engine!=null)engine.Dispose();
                engine=null;engine=new UciEngine(enginePath.Text);
            }
            UciEngine uci=engine;
            Func<Position,AnalysisResult> search=p=>AnalysisResult.Parse(p,white,uci.Search(p,depth,token),p.LegalMoves(),uci.Name);
            if(yourTurn)
            {
                analysis.Text="Analysing at depth "+depth+"...";
                Background(()=>search(position),ShowAnalysis);
            }
            else
            {
                premove.Text="Checking every reply at depth "+depth+"...";
                Background(()=>
                {
                    PremoveResult result=PremoveChecker.Check(position,white,depth,p=>p.LegalMoves(),search,token);
                    result.GameSerial=serial;
                    return result;
                },ShowPremove);
            }
        }

        /// <summary>
        /// Runs a job off the window's thread and shows its answer, or its failure, on that thread.
        /// A cancelled job shows nothing.
        /// </summary>
        void Background<T>(Func<T> job,Action<T> show)
        {
            Task.Run(()=>
            {
                try{T value=job();BeginInvoke((Action)(()=>Guard(()=>show(value))));}
                catch(OperationCanceledException){}
                catch(Exception ex){BeginInvoke((Action)(()=>Fail(ex)));}
            });
        }

        void ShowAnalysis(AnalysisResult result)
        {
            Position now=tracker.Position;
            bool current=result.Matches(now,tracker.PlayerWhite);
            bool shown=result.Allowed&&current&&tracker.Costs!=null&&Tracking.Fits(now,tracker.Costs);
            Diagnostics.Record(result,shown,now.Fen());
            if(!current)return;
            if(!shown){analysis.Text="Withheld: the engine's answer ("+result.Move+", depth "+result.Depth+") is not verified for the board shown.";return;}
            analysis.Text="Best move "+result.Move+"  "+Tracking.Evaluation(result.Score,result.PlayerWhite,now.White,result.Mate)+
                "  depth "+result.Depth+"  "+result.EngineName;
            arrow.Place(board,result.Move,tracker.Flipped);
        }

        void ShowPremove(PremoveResult result)
        {
            if(!result.Matches(tracker.Position,tracker.PlayerWhite,(int)depth.Value,tracker.GameSerial))return;
            premove.Text=result.Text;
            if(result.Allowed)arrow.Place(board,result.Move,tracker.Flipped);
        }
    }

    /// <summary>
    /// A borderless window over the whole desktop showing its screenshot; the square dragged becomes
    /// the board's screen bounds. Escape cancels.
    /// </summary>
    sealed class BoardPicker : Form
    {
        public Rectangle Board;
        readonly Rectangle screen;
        Point start;
        bool dragging;

        public BoardPicker(Bitmap shot,Rectangle screen)
        {
            this.screen=screen;
            FormBorderStyle=FormBorderStyle.None;StartPosition=FormStartPosition.Manual;Bounds=screen;
            BackgroundImage=shot;BackgroundImageLayout=ImageLayout.None;
            TopMost=true;ShowInTaskbar=false;DoubleBuffered=true;Cursor=Cursors.Cross;KeyPreview=true;
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            if(e.KeyCode==Keys.Escape)DialogResult=DialogResult.Cancel;
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            start=e.Location;dragging=true;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            if(dragging){Board=Square(start,e.Location);Invalidate();}
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            if(!dragging)return;
            dragging=false;Board=Square(start,e.Location);
            // A board needs at least a pixel for each square; a plain click starts again.
            if(Board.Width<8){Invalidate();return;}
            Board.Offset(screen.Location);DialogResult=DialogResult.OK;
        }

        static Rectangle Square(Point a,Point b)
        {
            int side=Math.Min(Math.Abs(b.X-a.X),Math.Abs(b.Y-a.Y));
            return new Rectangle(b.X<a.X?a.X-side:a.X,b.Y<a.Y?a.Y-side:a.Y,side,side);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            if(dragging)using(var pen=new Pen(Color.Red,2))e.Graphics.DrawRectangle(pen,Board);
        }
    }
}
