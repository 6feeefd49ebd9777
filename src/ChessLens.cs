/*
 * Runs self-checks of the chess core and the board vision, and appends diagnostic logs. Tests.Run
 * parses FEN strings, plays moves in coordinate notation, and inspects squares, turn, en passant
 * and castling fields. It then draws synthetic boards to check that calibration and cost scoring
 * favour the position matching the image. Each check prints PASS or throws, so the first failure
 * ends the run. Diagnostics writes timestamped lines under the local application data folder.
 */
using System;
using System.Drawing;
using System.IO;

namespace ChessLens {
 static class Tests {
  const string Start=Tracker.StartFen;
  /// <summary>
  /// Because a failure throws, no later check or suite runs after it; the same delegate is handed
  /// to every suite below.
  /// </summary>
  static void Check(bool ok,string text){if(!ok)throw new Exception("FAILED: "+text);Console.WriteLine("PASS "+text);}
  public static void Run(){
   Position pos=Position.Parse(Start);
   Check(pos.Fen()==Start,"FEN round trip");
   pos=pos.Move("e2e4");
   // Squares run row by row from a8 at index 0, so e4 is 4*8+4=36.
   Check(pos.EP=="e3"&&!pos.White&&pos.Squares[36]=='P',"double pawn move and turn");
   pos=Position.Parse("r3k2r/8/8/8/8/8/8/R3K2R w KQkq - 0 1").Move("e1g1");
   // g1 is 7*8+6=62 and f1 is 61.
   Check(pos.Squares[62]=='K'&&pos.Squares[61]=='R'&&pos.Castle=="kq","castling");
   pos=Position.Parse("4k3/8/8/3pP3/8/8/8/4K3 w - d6 0 1").Move("e5d6");
   // The captured pawn on d5 (27) must vanish while the capturer lands on d6 (19).
   Check(pos.Squares[27]=='.'&&pos.Squares[19]=='P',"en passant");
   pos=Position.Parse("4k3/P7/8/8/8/8/8/4K3 w - - 0 1").Move("a7a8q");
   Check(pos.Squares[0]=='Q',"promotion");
   pos=Position.Parse("r3k2r/8/8/8/8/8/8/R3K2R w KQkq - 0 1").Move("a1a8");
   // The a1 rook leaving drops Q, and capturing the a8 rook drops q.
   Check(pos.Castle=="Kk","rook capture removes both rights");
   using(Bitmap board=new Bitmap(400,400)){
    using(Graphics g=Graphics.FromImage(board)){g.Clear(Color.Beige);g.FillEllipse(Brushes.Black,10,10,30,30);}
    float[] plain=Vision.Feature(board,0,false);
    // The only mark is in the top-left cell, which is square 0 unflipped and square 63 flipped, so
    // both features must match exactly.
    float[] flipped=Vision.Feature(board,63,true);
    Check(Vision.Distance(plain,flipped)==0d,"flipped board mapping");
    Vision vision=new Vision();
    vision.Calibrate(board,Position.Parse(Start),false,false);
    Check(Vision.Score(Position.Parse(Start),vision.Costs(board,false))==0d,"calibration self-match");
   }
   using(Bitmap before=Render(Position.Parse(Start))){
    using(Bitmap after=Render(Position.Parse(Start).Move("e2e4"))){
     Vision vision=new Vision();
     Position start=Position.Parse(Start);
     vision.Calibrate(before,start,false,false);
     double[,] costs=vision.Costs(after,false);
     // Costs come from the after image, so the e2e4 position should score lower than both the
     // unchanged start and d2d4.
     Check(Vision.Score(start.Move("e2e4"),costs)<Vision.Score(start,costs),"visual tracker detects e2e4");
     Check(Vision.Score(start.Move("e2e4"),costs)<Vision.Score(start.Move("d2d4"),costs),"visual tracker rejects wrong move");
    }
   }
   bool rejected=false;
   try{Position.Parse("8/8/8/8/8/8/8/8 w - - 0 1");}catch{rejected=true;}
   Check(rejected,"invalid FEN rejection");
   RegressionTests.Run(Check);
   MidgameTests.Run(Check);
   ArrowTests.Run(Check);
   MemoryTests.Run(Check);
   GameDetectionTests.Run(Check);
   SearchModeTests.Run(Check);
   MoveGeneratorTests.Run(Check);
   EngineTests.Run(Check);
   Console.WriteLine("All core tests passed.");
  }
  /// <summary>
  /// Draws each piece as an ellipse and a bar in a 60-pixel cell, white or black by case; the
  /// caller disposes the bitmap.
  /// </summary>
  static Bitmap Render(Position p){
   Bitmap img=new Bitmap(480,480);
   using(Graphics g=Graphics.FromImage(img)){
    g.Clear(Color.Beige);
    for(int i=0;i<64;i++){
     if(p.Squares[i]=='.')continue;
     int x=i%8*60,y=i/8*60;
     using(SolidBrush brush=new SolidBrush(char.IsUpper(p.Squares[i])?Color.White:Color.Black)){
      g.FillEllipse(brush,x+16,y+12,28,36);
      g.FillRectangle(brush,x+10,y+43,40,7);
     }
    }
   }
   return img;
  }
 }
 static class Diagnostics {
  public static readonly string Folder=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"ChessLens");
  public static void Log(Exception ex){
   // Any IO error is swallowed so logging never throws to the caller.
   try{Directory.CreateDirectory(Folder);File.AppendAllText(Path.Combine(Folder,"errors.log"),DateTime.Now.ToString("s")+" "+ex+Environment.NewLine);}catch{}
  }
  public static void Record(AnalysisResult result,bool displayed,string currentFen){
   try{
    Directory.CreateDirectory(Folder);
    File.AppendAllText(Path.Combine(Folder,"analysis.log"),DateTime.Now.ToString("s")+" | "+(displayed?"DISPLAYED":"WITHHELD")+" | engine="+result.EngineName+" | player="+(result.PlayerWhite?"White":"Black")+" | analyzed="+result.Fen+" | visible="+currentFen+" | move="+result.Move+" | depth="+result.Depth+" | pv="+result.PV+Environment.NewLine);
   }catch{}
  }
  public static void TrackingEvent(string message){
   try{Directory.CreateDirectory(Folder);File.AppendAllText(Path.Combine(Folder,"tracking.log"),DateTime.Now.ToString("s")+" "+message+Environment.NewLine);}catch{}
  }
 }
}
