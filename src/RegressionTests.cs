/*
 * Regression checks for the tracking pipeline. They cover MoveConfirmation timing, side-to-move
 * gates and evaluation signs, exact FEN reproduction of a reported game, and cost-matrix fit
 * checks. They also test engine-output validation in AnalysisResult and end-to-end recognition of
 * synthetic boards drawn by Render in both orientations. The vision part calibrates on a clean
 * start board, then feeds highlighted frames of a ten-ply line to Tracking.Choose and expects the
 * played position to win every frame.
 */
using System;
using System.Drawing;
using System.Linq;
namespace ChessLens {
static class RegressionTests{
    /// <summary>
    /// Ten plies from the start, including White's kingside castling written as e1g1, so tracking
    /// also sees a king-and-rook move.
    /// </summary>
    static readonly string[] Line={"e2e4","e7e5","g1f3","b8c6","f1b5","a7a6","b5a4","g8f6","e1g1","f8e7"};
    public static void Run(Action<bool,string>check){
        var start=Position.Parse(Tracker.StartFen);
        var gate=new MoveConfirmation();
        var after=Position.Parse("rnbqkb1r/ppp1pppp/3p4/3nP3/3P4/8/PPP2PPP/RNBQKBNR w KQkq - 0 4");
        // pawnOnC3 is the c3 frame on the way to c4; aborted adds Black's reply, so White is to
        // move again.
        var pawnOnC3=after.Move("c2c3");var aborted=after.Move("c2c4").Move("d5b6");
        check(!gate.Observe(pawnOnC3.Fen(),false,false,0),"intermediate c3 animation is not committed");
        // A different final board starts its own confirmation; the earlier c3 frame does not count
        // toward it.
        check(!gate.Observe(aborted.Fen(),false,false,180),"new final board needs its own confirmation");
        // It commits only when the same board is seen again with the second argument true.
        check(gate.Observe(aborted.Fen(),true,false,360)&&aborted.White,"c2-c4 plus opponent reply preserves White turn");
        gate.Reset();
        check(!gate.Observe(pawnOnC3.Fen(),true,true,1000)&&!gate.Observe(pawnOnC3.Fen(),true,true,1300),"held mouse prevents committing a dragged piece");
        gate.Reset();
        check(!gate.Observe(pawnOnC3.Fen(),false,false,2000)&&!gate.Observe(pawnOnC3.Fen(),false,false,2300),"moving pixels prevent a turn change");
        check(Tracking.YourTurn(start,true)&&!Tracking.YourTurn(start,false),"White-only analysis gate");
        check(Tracking.YourTurn(start.Move("e2e4"),false)&&!Tracking.YourTurn(start.Move("e2e4"),true),"Black-only analysis gate");
        // 125 becomes "+1.25" here, and it is negated when the third argument is set.
        check(Tracking.Evaluation(125,false,false,false)=="+1.25","Black evaluation uses player's perspective");
        check(Tracking.Evaluation(125,false,true,false)=="-1.25","opponent evaluation reverses perspective");
        // Playing Nc3-e4 from this position must give exactly the mid-game FEN used in
        // MidgameTests, move counters included.
        var knightOnE4=Position.Parse("1r1qr1k1/2p2ppp/p4n2/8/3p1P2/1PNR1Q2/P1P3PP/R5K1 w - - 2 19").Move("c3e4");
        check(knightOnE4.Fen()=="1r1qr1k1/2p2ppp/p4n2/8/3pNP2/1P1R1Q2/P1P3PP/R5K1 b - - 3 19","reported Nc3-e4 reproduces supplied FEN exactly");
        var captured=knightOnE4.Move("f6e4");var exchanged=captured.Move("f3e4").Move("e8e4");
        check(captured.Squares[Position.Index("e4")]=='n'&&exchanged.Squares[Position.Index("e4")]=='r'&&!exchanged.Squares.Contains('Q'),"reported blunder permits Nxe4 Qxe4 Rxe4");
        var ambiguous=new double[64,13];
        // The correct label costs 0 and every other label 0.1, so the start position fits
        // perfectly before square 0 is changed.
        for(int s=0;s<64;s++)for(int type=0;type<13;type++)ambiguous[s,type]=Vision.Labels[type]!=start.Squares[s]?.1:0;
        // Square 0 is a8, which holds the black rook. Making the queen cheaper than the rook means
        // the best reading disagrees with the position.
        ambiguous[0,Vision.Labels.IndexOf('r')]=.01;ambiguous[0,Vision.Labels.IndexOf('q')]=0;
        check(!Tracking.Fits(start,ambiguous),"a single misrecognized piece blocks the recommendation");
        // With rook and queen both at 0 the square is a tie, which must also block.
        ambiguous[0,Vision.Labels.IndexOf('r')]=0;
        check(!Tracking.Fits(start,ambiguous),"an ambiguous piece identity blocks the recommendation");
        var verified=new[]{"info depth 18 multipv 1 score cp 125 pv e2e4 e7e5","bestmove e2e4"};
        var primary=AnalysisResult.Parse(start,true,verified,new[]{"e2e4","d2d4"},"Fixture");
        check(primary.Allowed&&primary.Matches(start,true),"validated primary line can be displayed");
        check(!primary.Matches(start.Move("e2e4"),true)&&!primary.Matches(start,false),"stale position and wrong player cannot display a result");
        // With only d2d4 legal, bestmove e2e4 is illegal, so Parse throws instead of returning a
        // withheld result.
        bool illegalRejected=false;try{AnalysisResult.Parse(start,true,verified,new[]{"d2d4"},"Fixture");}catch{illegalRejected=true;}
        check(illegalRejected,"illegal engine bestmove is rejected");
        var shallow=AnalysisResult.Parse(start,true,new[]{"info depth 8 score cp 50 pv e2e4","bestmove e2e4"},new[]{"e2e4"},"Fixture");
        check(!shallow.Allowed,"shallow engine search is withheld");
        var mismatchedPrimary=AnalysisResult.Parse(start,true,new[]{"info depth 20 score cp 50 pv d2d4","bestmove e2e4"},new[]{"e2e4","d2d4"},"Fixture");
        check(!mismatchedPrimary.Allowed,"PV for a different move cannot validate bestmove");
        var boundOnlyPrimary=AnalysisResult.Parse(start,true,new[]{"info depth 20 score cp 50 lowerbound pv e2e4","bestmove e2e4"},new[]{"e2e4"},"Fixture");
        check(!boundOnlyPrimary.Allowed,"bound-only score cannot validate bestmove");
        foreach(bool flipped in new[]{false,true}){
            using(var cleanBoard=Render(start,flipped,false)){
                var vision=new Vision();vision.Calibrate(cleanBoard,start,flipped,false);
                var sequence=start;bool tracking=true;
                for(int step=0;step<Line.Length;step++){
                    string move=Line[step];var next=sequence.Move(move);
                    // Frames are rendered with squares 28 and 36 recoloured, which calibration
                    // never saw.
                    using(var shot=Render(next,flipped,true)){
                        var costs=vision.Costs(shot,flipped);
                        // The candidates are the unchanged board (empty move string) and the
                        // played move. The first ply also offers d2d4 as a legal but wrong
                        // alternative.
                        var candidates=new System.Collections.Generic.List<Candidate>{new Candidate(sequence,""),new Candidate(next,move)};
                        if(step==0)candidates.Add(new Candidate(sequence.Move("d2d4"),"d2d4"));
                        var selected=Tracking.Choose(candidates,costs);
                        // A wrong or missing choice prints the candidate explanation, and one
                        // failed frame leaves tracking false for the whole line.
                        if(selected==null||selected.Position.Fen()!=next.Fen())Console.WriteLine("FRAME "+step+" "+move+" "+Tracking.Explain(candidates,costs));tracking&=selected!=null&&selected.Position.Fen()==next.Fen();
                    }
                    sequence=next;
                }
                check(tracking,"ten-ply tracking with checkerboard and highlights, flipped="+flipped);
                var missedTwo=start.Move("e2e4").Move("e7e5");
                using(var shot=Render(missedTwo,flipped,true)){
                    var costs=vision.Costs(shot,flipped);
                    var twoPly=Tracking.Expand(start,new[]{"e2e4","d2d4","g1f3"});
                    // Two plies were played but only one-ply candidates exist, so none fits and
                    // Choose must return null rather than the nearest one.
                    check(Tracking.Choose(twoPly,costs)==null,"two missed moves reject stale one-ply state, flipped="+flipped);
                    twoPly.Add(new Candidate(missedTwo,"e2e4 e7e5"));twoPly.Add(new Candidate(start.Move("d2d4").Move("d7d5"),"d2d4 d7d5"));
                    var selected=Tracking.Choose(twoPly,costs);check(selected!=null&&selected.Position.Fen()==missedTwo.Fen(),"two-ply recovery selects observed board, flipped="+flipped);
                }
                using(var shot=Render(start,flipped,false)){
                    // Magenta covers the top-left 240 pixels, a four-by-four block of squares, so
                    // even the true position must not be accepted.
                    using(var g=Graphics.FromImage(shot))g.FillRectangle(Brushes.Magenta,0,0,240,240);
                    check(Tracking.Choose(new[]{new Candidate(start,"")},vision.Costs(shot,flipped))==null,"obscured board hides suggestion, flipped="+flipped);
                }
            }
        }
    }
    /// <summary>
    /// Draws a 480-pixel board with 60-pixel squares. Board index s runs from a8=0 at the top-left
    /// to h1=63. When flipped, screen square s shows board square 63-s.
    /// </summary>
    internal static Bitmap Render(Position position,bool flipped,bool highlights){
        var bitmap=new Bitmap(480,480);
        using(var g=Graphics.FromImage(bitmap)){
            for(int rank=0;rank<8;rank++)for(int file=0;file<8;file++){
                int s=flipped?63-(rank*8+file):rank*8+file;bool dark=(rank+file)%2!=0;
                int x=file*60,y=rank*60;
                // The highlight test uses the board index, so e5 (28) and e4 (36) are recoloured
                // in either orientation.
                Color color=highlights&&(s==28||s==36)?Color.FromArgb(190,195,80):(dark?Color.FromArgb(118,150,86):Color.FromArgb(238,238,210));
                using(var b=new SolidBrush(color))g.FillRectangle(b,x,y,60,60);
                char p=position.Squares[s];
                // Every piece gets a light or dark fill and a shared base and stem. The shape on
                // top is chosen by its index in "PNBRQK", and the last branch draws the king.
                if(p!='.')using(var pb=new SolidBrush(char.IsUpper(p)?Color.FromArgb(250,250,250):Color.FromArgb(25,25,25))){int type="PNBRQK".IndexOf(char.ToUpper(p));
                    g.FillRectangle(pb,x+13,y+42,34,6);g.FillRectangle(pb,x+22,y+25,16,20);
                    if(type==0)g.FillEllipse(pb,x+22,y+14,16,16);
                    else if(type==1)g.FillPolygon(pb,new[]{new Point(x+17,y+31),new Point(x+20,y+12),new Point(x+39,y+18),new Point(x+34,y+31)});
                    else if(type==2)g.FillEllipse(pb,x+19,y+9,22,24);
                    else if(type==3){g.FillRectangle(pb,x+15,y+14,30,12);g.FillRectangle(pb,x+15,y+10,7,18);g.FillRectangle(pb,x+38,y+10,7,18);}
                    else if(type==4)g.FillPolygon(pb,new[]{new Point(x+15,y+13),new Point(x+24,y+20),new Point(x+30,y+8),new Point(x+36,y+20),new Point(x+45,y+13),new Point(x+38,y+32),new Point(x+22,y+32)});
                    else{g.FillRectangle(pb,x+26,y+7,8,25);g.FillRectangle(pb,x+19,y+14,22,7);g.FillEllipse(pb,x+18,y+25,24,15);}}
            }
        }
        return bitmap;
    }
}
}
