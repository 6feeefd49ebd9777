/*
 * Draws an 8x8 chess board preview from a Position, optional piece images and a last-move string.
 * The constructor loads piece bitmaps once. SetPosition stores the state and asks for a repaint,
 * and OnPaint renders squares, highlights, pieces and coordinates from that stored state, falling
 * back to drawn glyphs when a piece image is missing. With no position it draws an empty board
 * under a prompt band, and Dispose releases the loaded bitmaps.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace ChessLens
{
    public sealed class BoardPreview : Control
    {
        Position position;
        bool flipped;
        string move;
        readonly System.Collections.Generic.Dictionary<char, Bitmap> images =
            new System.Collections.Generic.Dictionary<char, Bitmap>();

        public BoardPreview()
        {
            string letters="KQRBNPkqrbnp";
            for(int i=0;i<letters.Length;i++){
                char piece=letters[i];
                // Each file name is the side letter plus the lowercase piece letter, so 'N' looks
                // for wn.png and 'q' for bq.png in the application folder. Missing files are
                // skipped, and those pieces are painted as glyphs instead.
                string file=Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
                    (char.IsUpper(piece)?"w":"b")+char.ToLower(piece)+".png");
                // The pixels are copied into a new Bitmap so that the loaded Image, and its hold
                // on the file, can be disposed right away.
                if(File.Exists(file)) using(Image image=Image.FromFile(file))
                    images[piece]=new Bitmap(image);
            }
            DoubleBuffered = true;
            BackColor = AppTheme.Raised;
        }

        public void SetPosition(Position position, bool flipped, string move)
        {
            // A null position paints the empty board with the prompt. The move string is read only
            // when painting.
            this.position=position; this.flipped=flipped; this.move=move; Invalidate();
        }

        protected override void Dispose(bool disposing)
        {
            if(disposing){
                foreach(Bitmap image in images.Values) image.Dispose();
                images.Clear();
            }
            base.Dispose(disposing);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            bool empty=position==null;
            float size=Math.Min(Width,Height)/8f;
            using(Font large=new Font("Segoe UI Symbol",Math.Max(9,size*.55f),FontStyle.Bold))
            using(Font label=new Font("Segoe UI",6f))
            {
                for(int n=0;n<64;n++){
                    // n is the screen cell and id is the board index, so with flipped set, cell 0
                    // shows board index 63. Colouring squares by n keeps the pattern right either
                    // way, because 63-n leaves the parity of row plus column unchanged.
                    int id=flipped?63-n:n;
                    float x=n%8*size,y=n/8*size;
                    // The first four characters are read as two square names, so e2e4 highlights
                    // the squares that Position.Index gives for e2 and e4. Shorter strings
                    // highlight nothing.
                    bool active=move!=null&&move.Length>=4&&(id==Position.Index(move.Substring(0,2))||
                                id==Position.Index(move.Substring(2,2)));
                    using(SolidBrush brush=new SolidBrush(active?Color.FromArgb(190,233,93):
                        ((n/8+n%8)%2==0?Color.FromArgb(229,231,211):Color.FromArgb(114,140,107))))
                        e.Graphics.FillRectangle(brush,x,y,size,size);

                    char piece=empty?'.':position.Squares[id];
                    if(images.ContainsKey(piece)) e.Graphics.DrawImage(images[piece],
                        x+1,y+1,size-2,size-2);
                    else if(piece!='.')
                    {
                        // The fallback glyph is a base code plus the piece's place in kqrbnp. It
                        // is first drawn in black one pixel lower as a shadow.
                        char glyph=(char)(0x265A+"kqrbnp".IndexOf(char.ToLower(piece)));
                        string text=glyph.ToString();
                        SizeF textSize=e.Graphics.MeasureString(text,large);
                        float tx=x+(size-textSize.Width)/2,ty=y+(size-textSize.Height)/2;
                        e.Graphics.DrawString(text,large,Brushes.Black,tx,ty+1);
                        if(char.IsUpper(piece))
                        {
                            // Uppercase pieces get an ivory fill, and then the character six codes
                            // lower is drawn in black on top.
                            e.Graphics.DrawString(text,large,Brushes.Ivory,tx,ty);
                            e.Graphics.DrawString(((char)(text[0]-6)).ToString(),
                                large,Brushes.Black,tx,ty);
                        }
                    }

                    // Labels are taken from id, so they follow flipping: the rank digit goes in
                    // the left column and the file letter in the bottom row.
                    string coordinate=string.Concat("abcdefgh"[id%8],
                        (8-id/8).ToString());
                    if(n%8==0)e.Graphics.DrawString(coordinate.Substring(1),label,
                        Brushes.Black,x,y);
                    if(n>=56)e.Graphics.DrawString(coordinate.Substring(0,1),label,
                        Brushes.Black,x+size-8,y+size-10);
                }
                if(empty)
                {
                    Rectangle overlay=new Rectangle(0,Height/2-19,Width,38);
                    using(SolidBrush shade=new SolidBrush(AppTheme.Background))
                        e.Graphics.FillRectangle(shade,overlay);
                    TextRenderer.DrawText(e.Graphics,"Connect a board in Board",Font,overlay,AppTheme.Text,
                        TextFormatFlags.HorizontalCenter|TextFormatFlags.VerticalCenter);
                }
            }
        }
    }
}
