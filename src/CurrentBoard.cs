/*
 * Turns a frozen board image, or a pasted FEN, into a validated starting Position. Detect prefills
 * square labels from a calibration's per-square costs. CurrentPositionDialog shows these labels on
 * a CurrentBoardEditor for correction and collects side to move, castling, en passant and the
 * counters. It then passes everything through CurrentBoard.Build, which throws with a user-facing
 * message on any illegal setup. VisionProfiles saves and loads calibrations in a binary layout and
 * rejects any whose templates for different labels lie too close, while MaterialReport summarises
 * inferred missing material as the labels change.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace ChessLens
{
    public static class CurrentBoard
    {
        const string types=Vision.Labels;

        /// <summary>
        /// Returns 64 labels in board-index order, with '?' on each square that is not confidently
        /// matched. With no calibration every square is '?'.
        /// </summary>
        public static char[] Detect(Vision vision,Bitmap image,bool flipped)
        {
            char[] result=Enumerable.Repeat('?',64).ToArray();
            if(vision==null)return result;
            var costs=vision.Costs(image,flipped);
            for(int s=0;s<64;s++){
                // Label indices are sorted cheapest first. The best one is used only if its cost
                // is at most .04 and it beats the runner-up by at least .0008: a best of .030
                // against a next of .031 labels the square, but .030 against .0305 leaves '?'.
                int[] ordered=Enumerable.Range(0,types.Length).OrderBy(p=>costs[s,p]).ToArray();
                // Empty squares are measured from their appearance, not by assuming them
                // to be empty, so every piece is required to be clearly distinct.
                if(costs[s,ordered[0]]<=.04 && costs[s,ordered[1]]-costs[s,ordered[0]]>=.0008)
                    result[s]=types[ordered[0]];
            }
            return result;
        }

        /// <summary>
        /// Checks a full setup and returns it as a Position, throwing an Exception whose message is
        /// shown to the user for the first rule broken. Every square must hold a character from
        /// Vision.Labels, so any '?' fails the first check.
        /// </summary>
        public static Position Build(char[] pieces,bool white,string rights,string ep,
            int half,int full)
        {
            if(pieces==null || pieces.Length!=64 || pieces.Any(c=>!types.Contains(c)))
                throw new Exception("Label every square, or mark the remaining squares empty.");
            // The array is cloned so that later edits in the editor cannot change the returned
            // position. Empty castling text becomes '-', and the en passant text is trimmed and
            // lowercased.
            Position p=new Position{Squares=(char[])pieces.Clone(),White=white,
                Castle=string.IsNullOrEmpty(rights)?"-":rights,EP=string.IsNullOrWhiteSpace(ep)?"-":ep.Trim().ToLowerInvariant(),
                Half=half,Full=full};
            // Round-tripping through Fen and Parse means the checks below run on the parsed form.
            p=Position.Parse(p.Fen()); // Also verifies both kings are present.
            int K=Array.IndexOf(p.Squares,'K'),k=Array.IndexOf(p.Squares,'k');
            // Each side may have at most 16 pieces and at most 8 pawns.
            if(p.Squares.Count(c=>c!='.' && char.IsUpper(c))>16 ||
               p.Squares.Count(c=>c!='.' && char.IsLower(c))>16 ||
               p.Squares.Count(c=>c=='P')>8 || p.Squares.Count(c=>c=='p')>8)
                throw new Exception("The piece counts exceed what is possible in a standard game.");
            // Rows are index/8 and columns index%8, so this rejects kings one step apart in any
            // direction. For example, indices 4 and 13 are row 0 col 4 and row 1 col 5.
            if(Math.Abs(K/8-k/8)<=1 && Math.Abs(K%8-k%8)<=1)
                throw new Exception("The kings cannot occupy adjacent squares.");
            // Indices 0-7 and 56-63 are the two edge rows, and a pawn of either colour there is
            // refused.
            for(int i=0;i<64;i++)
                if((i<8||i>=56) && char.ToLower(p.Squares[i])=='p')
                    throw new Exception("A pawn on the last rank must be labelled as its promoted piece.");

            // Each four-character slice holds the king square and then the rook square for the
            // matching letter of KQkq. For example, K needs 'K' on e1 and 'R' on h1, and q needs
            // 'k' on e8 and 'r' on a8.
            string squares="e1h1e1a1e8h8e8a8",code="KQkq";
            for(int i=0;i<4;i++)
                if(p.Castle.Contains(code[i])&&(p.Squares[Position.Index(
                    squares.Substring(i*4,2))]!=(i<2?'K':'k')||p.Squares[Position.Index(
                    squares.Substring(i*4+2,2))]!=(i<2?'R':'r')))
                    throw new Exception("Castling rights require the king and rook on their original squares.");
            // With White to move, the target must be on rank 6 and empty, with a black pawn at
            // target+8. With Black to move, the target must be on rank 3, with a white pawn at
            // target-8.
            if(p.EP!="-")
            {
                int target=Position.Index(p.EP);
                if(p.EP[1]!=(white?'6':'3')||p.Squares[target]!='.'||
                   p.Squares[target+(white?8:-8)]!=(white?'p':'P'))
                    throw new Exception("En passant target does not match the last double pawn move.");
            }
            return p;
        }

        /// <summary>
        /// Returns true when both images are the same size and every square's feature stays within
        /// .004 raw distance, so a single changed square makes the result false.
        /// </summary>
        public static bool SnapshotMatches(Bitmap before,Bitmap after,bool flipped)
        {
            if(before.Size!=after.Size)return false;
            for(int s=0;s<64;s++)
                if(Vision.RawDistance(Vision.Feature(before,s,flipped),
                    Vision.Feature(after,s,flipped))>.004)return false;
            return true;
        }
    }

    public static class VisionProfiles
    {
        /// <summary>
        /// Returns a message when any template of one label lies closer than .0008 to any template
        /// of another label, and null otherwise. Every template pair across every two labels is
        /// compared, using the same margin that Detect demands between its two best labels.
        /// </summary>
        public static string Problem(Vision vision)
        {
            var keys=vision.Templates.Keys.ToArray();
            for(int a=0;a<keys.Length;a++)for(int b=a+1;b<keys.Length;b++)
                foreach(float[] u in vision.Templates[keys[a]])foreach(float[] v in vision.Templates[keys[b]])
                    if(Vision.Distance(u,v)<.0008)
                        return "The calibration confuses different pieces or empty squares. "+
                            "Uncover the board and use current-board setup, or calibrate a genuine starting position.";
            return null;
        }

        public static void Save(Vision vision,string file)
        {
            // Load runs the same check, so a calibration rejected here is never written.
            string problem=Problem(vision);
            if(problem!=null)throw new Exception(problem);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            // Data is written to a .tmp file first and copied over the target only after the
            // writer closes, so a failure during writing leaves any earlier file in place.
            string temp=file+".tmp";
            using(var writer=new BinaryWriter(File.Create(temp))){
                // The layout is a header string, then the label count, then for each label its
                // char, its copy count, and each copy as a length followed by that many floats.
                writer.Write("ChessLensVision2");
                writer.Write(vision.Templates.Count);
                foreach(var pair in vision.Templates){
                    writer.Write(pair.Key);
                    // At most 32 copies per label are kept, which is the limit that Load accepts.
                    var copies=pair.Value.Take(32).ToArray();
                    writer.Write(copies.Length);
                    foreach(float[] values in copies){writer.Write(values.Length);
                        foreach(float value in values)writer.Write(value);}
                }
            }
            File.Copy(temp,file,true);File.Delete(temp);
        }

        /// <summary>
        /// Returns null when the file does not exist, and throws on anything that strays from the
        /// layout Save writes.
        /// </summary>
        public static Vision Load(string file)
        {
            if(!File.Exists(file))return null;
            // Files larger than 16 MiB are refused before any reading.
            if(new FileInfo(file).Length>16777216)throw new Exception("Saved calibration is too large.");
            var vision=new Vision();
            using(var reader=new BinaryReader(File.OpenRead(file))){
                if(reader.ReadString()!="ChessLensVision2")
                    throw new Exception("Saved calibration has an unsupported format.");
                int types=reader.ReadInt32();
                // At most 13 labels are allowed, each one in Vision.Labels and not repeated, each
                // with 1 to 32 copies.
                if(types<1||types>13)throw new Exception("Invalid saved calibration.");
                for(int i=0;i<types;i++){
                    char piece=reader.ReadChar();int count=reader.ReadInt32();
                    if(!Vision.Labels.Contains(piece)||vision.Templates.ContainsKey(piece)||
                        count<1||count>32)throw new Exception("Invalid saved piece templates.");
                    var copies=new System.Collections.Generic.List<float[]>();
                    for(int j=0;j<count;j++){
                        int length=reader.ReadInt32();
                        // Every feature vector must hold exactly 2304 values.
                        if(length!=2304)throw new Exception("Recalibrate the board for this version.");
                        float[] values=new float[length];
                        for(int z=0;z<length;z++){values[z]=reader.ReadSingle();
                            // A single value that is NaN, infinite or above 20 in magnitude
                            // rejects the whole file.
                            if(float.IsNaN(values[z])||float.IsInfinity(values[z])||Math.Abs(values[z])>20)
                                throw new Exception("Invalid saved feature values.");}
                        copies.Add(values);
                    }
                    vision.Templates[piece]=copies;
                }
            }
            // The loaded templates must also pass the same separation check that Save applies.
            string problem=Problem(vision);if(problem!=null)throw new Exception(problem);
            return vision;
        }
    }

    /// <summary>
    /// Shows the frozen image with a label strip on each square, and each click sets a square to
    /// Selected. Pieces holds the labels in board-index order.
    /// </summary>
    public sealed class CurrentBoardEditor : Control
    {
        readonly Bitmap image;
        readonly bool flipped;
        public char[] Pieces;
        public char Selected='P';
        public Action Changed;

        public CurrentBoardEditor(Bitmap image,bool flipped,char[] pieces)
        {
            // The caller's array is cloned, so edits stay in Pieces until the dialog reads them.
            this.image=image;this.flipped=flipped;Pieces=(char[])pieces.Clone();
            DoubleBuffered=true;Size=new Size(400,400);Cursor=Cursors.Hand;
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            // Pixels map to cells by integer scaling, so X=399 on a 400-wide control gives file 7.
            // Flipped boards mirror the index as the preview does.
            int file=e.X*8/Width,rank=e.Y*8/Height;
            if(file<0||file>7||rank<0||rank>7)return;
            int id=rank*8+file;if(flipped)id=63-id;
            // Changed runs after every click, and the dialog uses it to refresh the material text.
            Pieces[id]=Selected;Invalidate();if(Changed!=null)Changed();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.DrawImage(image,ClientRectangle);
            // Cells use Width/8 both across and down, which matches the square 400 by 400 size.
            float square=Width/8f;
            using(Font font=new Font("Segoe UI",10,FontStyle.Bold))
            using(Font small=new Font("Segoe UI",7))
            for(int n=0;n<64;n++){
                int id=flipped?63-n:n;
                float x=n%8*square,y=n/8*square;
                char piece=Pieces[id];
                // The strip text is '?', empty, or the side letter plus the uppercase piece, so
                // 'n' shows bN.
                string text=piece=='?'?"?":piece=='.'?"empty":
                    (char.IsUpper(piece)?"w":"b")+char.ToUpper(piece);
                using(SolidBrush back=new SolidBrush(piece=='?'?
                    Color.FromArgb(220,170,65,20):Color.FromArgb(215,20,35,42)))
                    e.Graphics.FillRectangle(back,x,y,square,19);
                e.Graphics.DrawString(text,font,Brushes.White,x+2,y);
                e.Graphics.DrawRectangle(Pens.DimGray,x,y,square,square);
                e.Graphics.DrawString("abcdefgh"[id%8]+(8-id/8).ToString(),small,
                    Brushes.Gold,x+2,y+square-13);
            }
        }
    }

    /// <summary>
    /// A form for confirming a starting position. Result is set only when the confirm button's
    /// Build call succeeds, along with DialogResult.OK.
    /// </summary>
    public sealed class CurrentPositionDialog : System.Windows.Forms.Form
    {
        public Position Result;
        readonly CurrentBoardEditor editor;
        readonly System.Windows.Forms.TextBox fen=new System.Windows.Forms.TextBox();
        readonly System.Windows.Forms.TextBox ep=new System.Windows.Forms.TextBox();
        readonly System.Windows.Forms.ComboBox turn=new System.Windows.Forms.ComboBox();
        readonly System.Windows.Forms.NumericUpDown half=new System.Windows.Forms.NumericUpDown();
        readonly System.Windows.Forms.NumericUpDown full=new System.Windows.Forms.NumericUpDown();
        readonly System.Windows.Forms.CheckBox[] rights=new System.Windows.Forms.CheckBox[4];
        readonly System.Windows.Forms.Label message=new System.Windows.Forms.Label();
        readonly System.Windows.Forms.Label material=new System.Windows.Forms.Label();

        public CurrentPositionDialog(Bitmap image,bool flipped,Vision saved,Position seed)
        {
            Text="Start from the current board";Size=new System.Drawing.Size(900,690);MinimumSize=new System.Drawing.Size(860,650);
            StartPosition=System.Windows.Forms.FormStartPosition.CenterScreen;TopMost=true;
            BackColor=AppTheme.Background;ForeColor=AppTheme.Text;Font=new System.Drawing.Font("Segoe UI",10);

            var root=new System.Windows.Forms.TableLayoutPanel{Dock=System.Windows.Forms.DockStyle.Fill,
                ColumnCount=2,RowCount=1,Padding=new System.Windows.Forms.Padding(12)};
            root.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute,415));
            root.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent,100));
            root.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent,100));
            Controls.Add(root);
            var left=new System.Windows.Forms.FlowLayoutPanel{Dock=System.Windows.Forms.DockStyle.Fill,
                FlowDirection=System.Windows.Forms.FlowDirection.TopDown,WrapContents=false,AutoScroll=true};
            var right=new System.Windows.Forms.FlowLayoutPanel{Dock=System.Windows.Forms.DockStyle.Fill,
                FlowDirection=System.Windows.Forms.FlowDirection.TopDown,WrapContents=false,AutoScroll=true};
            
            root.Controls.Add(left,0,0);root.Controls.Add(right,1,0);
            left.Controls.Add(new System.Windows.Forms.Label{Text="Frozen board image: check every piece label",AutoSize=true});
            // Without a calibration, Detect returns all '?', so every square starts unlabelled.
            editor=new CurrentBoardEditor(image,flipped,CurrentBoard.Detect(saved,image,flipped));
            left.Controls.Add(editor);
            left.Controls.Add(new System.Windows.Forms.Label{Text="Choose a piece, then click its square",AutoSize=true});
            var palette=new System.Windows.Forms.ComboBox{DropDownStyle=System.Windows.Forms.ComboBoxStyle.DropDownList,Width=395};
            // The items follow the order of Vision.Labels, so index 0 ("Empty square") maps to
            // '.'.
            palette.Items.AddRange(new object[]{"Empty square","White pawn","White knight","White bishop",
                "White rook","White queen","White king","Black pawn","Black knight","Black bishop","Black rook","Black queen","Black king"});
            // Index 1 is the White pawn item, the same piece as the editor's initial Selected
            // value.
            palette.SelectedIndex=1;
            palette.SelectedIndexChanged+=(s,e)=>editor.Selected=Vision.Labels[palette.SelectedIndex];
            left.Controls.Add(palette);
            // Turns every remaining '?' into '.', which gets the board through Build's first check
            // when only the occupied squares were labelled.
            Button(left,"Mark unlabelled squares empty",()=>{
                for(int i=0;i<64;i++)if(editor.Pieces[i]=='?')editor.Pieces[i]='.';
                editor.Invalidate();UpdateMaterial();
            });
            material.Size=new System.Drawing.Size(395,105);left.Controls.Add(material);
            editor.Changed=UpdateMaterial;UpdateMaterial();

            right.Controls.Add(new System.Windows.Forms.Label{Text="Paste a full FEN if you have it",AutoSize=true});
            fen.Width=390;fen.Multiline=true;fen.Height=64;right.Controls.Add(fen);
            Button(right,"Import FEN",()=>Import(Position.Parse(fen.Text)));
            right.Controls.Add(new System.Windows.Forms.Label{Text="Whose turn is it now?",AutoSize=true});
            turn.DropDownStyle=System.Windows.Forms.ComboBoxStyle.DropDownList;turn.Items.AddRange(new object[]{"White to move","Black to move"});
            turn.Width=220;right.Controls.Add(turn);
            right.Controls.Add(new System.Windows.Forms.Label{Text="Castling: enable only if king and rook never moved",MaximumSize=new System.Drawing.Size(390,0),AutoSize=true});
            string[] names={"White kingside (K)","White queenside (Q)","Black kingside (k)","Black queenside (q)"};
            for(int i=0;i<4;i++){rights[i]=new System.Windows.Forms.CheckBox{Text=names[i],AutoSize=true};right.Controls.Add(rights[i]);}
            right.Controls.Add(new System.Windows.Forms.Label{Text="En passant target, or - if none",AutoSize=true});
            ep.Text="-";ep.Width=100;right.Controls.Add(ep);
            right.Controls.Add(new System.Windows.Forms.Label{Text="Halfmove clock (since pawn move/capture)",AutoSize=true});
            half.Maximum=10000;right.Controls.Add(half);
            right.Controls.Add(new System.Windows.Forms.Label{Text="Fullmove number",AutoSize=true});
            full.Minimum=1;full.Maximum=10000;full.Value=1;right.Controls.Add(full);
            message.Text=saved==null?"No saved calibration: import FEN, or label the occupied squares and mark the rest empty.":
                "Labels were prefilled from your calibration. Correct any ? labels and confirm the board.";
            message.Size=new System.Drawing.Size(395,85);right.Controls.Add(message);
            // The missing-turn check and Build's checks throw here. Button shows the message, and
            // the dialog stays open.
            Button(right,"Use this confirmed position",()=>{
                if(turn.SelectedIndex<0)throw new Exception("Select whose turn it is.");
                string r="";for(int i=0;i<4;i++)if(rights[i].Checked)r+="KQkq"[i];
                Result=CurrentBoard.Build(editor.Pieces,turn.SelectedIndex==0,r,ep.Text,(int)half.Value,(int)full.Value);
                DialogResult=System.Windows.Forms.DialogResult.OK;Close();
            });
            Button(right,"Cancel",()=>{DialogResult=System.Windows.Forms.DialogResult.Cancel;Close();});
            // The seed is imported last because Import writes into the controls built above.
            if(seed!=null)Import(seed);
        }

        void UpdateMaterial()
        {
            material.Text=MaterialReport.Describe(editor.Pieces);
        }

        /// <summary>
        /// The imported position is validated with Build again, and its counters against the boxes'
        /// limits, before any control is changed.
        /// </summary>
        void Import(Position p)
        {
            p=CurrentBoard.Build(p.Squares,p.White,p.Castle,p.EP,p.Half,p.Full);
            // Both maxima are 10000, so the message quotes full.Maximum for both counters.
            if(p.Half>half.Maximum||p.Full>full.Maximum)
                throw new Exception("The halfmove clock and the move number cannot exceed "+full.Maximum+".");
            // Pieces is replaced with a copy, and the material text is refreshed just as after a
            // click.
            editor.Pieces=(char[])p.Squares.Clone();editor.Invalidate();UpdateMaterial();
            turn.SelectedIndex=p.White?0:1;
            // A box is ticked when its letter appears in the castling string, so Kq ticks the
            // first and last boxes.
            for(int i=0;i<4;i++)rights[i].Checked=p.Castle.Contains("KQkq"[i]);
            ep.Text=p.EP;half.Value=p.Half;full.Value=p.Full;fen.Text=p.Fen();
            message.Text="FEN imported. Compare the labels with the frozen board before confirming.";
        }

        void Button(System.Windows.Forms.Control parent,string text,Action action)
        {
            var b=new System.Windows.Forms.Button{Text=text,Width=390,Height=32,FlatStyle=System.Windows.Forms.FlatStyle.Flat,BackColor=AppTheme.Raised};
            // Any exception from an action becomes the message text instead of propagating. This
            // lets one handler report errors from Build, Parse and the dialog's own checks.
            b.Click+=(s,e)=>{try{action();}catch(Exception ex){message.Text=ex.Message;}};
            parent.Controls.Add(b);
        }
    }

    // Missing material can only be inferred from the supplied setup, not from
    // what actually happened on the physical board.
    public static class MaterialReport
    {
        /// <summary>
        /// Piece letters, starting counts and names share each index, and kings are left out.
        /// </summary>
        static readonly string Types="PNBRQ";
        static readonly int[] Original={8,2,2,2,1};
        static readonly string[] Names={"pawn","knight","bishop","rook","queen"};

        /// <summary>
        /// Counts how far one side's pieces fall below their starting numbers, floored at zero. For
        /// example, six white pawns and one knight give "pawn x2, knight", and a side with nothing
        /// missing gives "none".
        /// </summary>
        public static string Missing(char[] board,bool white)
        {
            var items=new System.Collections.Generic.List<string>();
            for(int i=0;i<Types.Length;i++){
                char piece=white?Types[i]:char.ToLower(Types[i]);
                int count=Math.Max(0,Original[i]-board.Count(c=>c==piece));
                if(count>0)items.Add(Names[i]+(count>1?" x"+count:""));
            }
            return items.Count==0?"none":string.Join(", ",items);
        }

        /// <summary>
        /// The range starts at index 1, so pawns are skipped. It returns true when either side has
        /// more knights, bishops, rooks or queens than at the start, such as two queens.
        /// </summary>
        public static bool PossiblePromotion(char[] board)
        {
            return Enumerable.Range(1,Types.Length-1).Any(i=>board.Count(c=>c==Types[i])>Original[i]||
                board.Count(c=>c==char.ToLower(Types[i]))>Original[i]);
        }

        /// <summary>
        /// Any '?' produces only a count of unidentified squares. Otherwise it returns both sides'
        /// missing lists followed by a note about promotion.
        /// </summary>
        public static string Describe(char[] board)
        {
            if(board.Contains('?'))return "Unidentified squares: "+
                board.Count(c=>c=='?')+". Confirm the remaining labels before counting material.";
            return "Off-board (inferred):\nWhite: "+Missing(board,true)+"\nBlack: "+Missing(board,false)+
                (PossiblePromotion(board)?"\nExtra pieces suggest promotion; pawn totals are uncertain.":
                "\nA missing pawn may have promoted rather than been captured.");
        }
    }
}
