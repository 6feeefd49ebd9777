/*
 * Checks ArrowGeometry through a pass/fail callback: how square centres map for both board
 * orientations and for negative screen coordinates, which move strings are accepted, and a real
 * draw onto a white bitmap that is checked by sampling pixels.
 */
using System;
using System.Drawing;
namespace ChessLens {
static class ArrowTests {
    public static void Run(Action<bool,string>check){
        // An 800-pixel board gives 100-pixel squares. With White at the bottom, e2 is
        // 100+4*100+50=550 across and 200+6*100+50=850 down. Flipping turns file index 4 into 3
        // and rank row 6 into 1, giving 450 and 350.
        var bounds=new Rectangle(100,200,800,800);
        var white=ArrowGeometry.Center(bounds,"e2",false);var whiteTarget=ArrowGeometry.Center(bounds,"e4",false);
        check(white==new PointF(550,850)&&whiteTarget==new PointF(550,650),"live arrow maps white-bottom e2 to e4");
        var black=ArrowGeometry.Center(bounds,"e2",true);var blackTarget=ArrowGeometry.Center(bounds,"e4",true);
        check(black==new PointF(450,350)&&blackTarget==new PointF(450,550),"live arrow reverses both axes for black-bottom boards");
        check(ArrowGeometry.Center(new Rectangle(-1600,0,800,800),"e2",false).X==-1150,"live arrow supports a monitor left of the primary display");
        check(ArrowGeometry.ValidMove("e7e8q")&&ArrowGeometry.ValidMove("e1g1")&&!ArrowGeometry.ValidMove("e9e4")&&!ArrowGeometry.ValidMove("e2e2"),"arrow accepts promotion and castling moves and rejects invalid coordinates");
        using(var bitmap=new Bitmap(400,400)){
            using(var g=Graphics.FromImage(bitmap)){g.Clear(Color.White);ArrowGeometry.Draw(g,new Rectangle(0,0,400,400),"e2e4",false);}
            // On the 400-pixel board the squares are 50 pixels, so e2 is centred at (225,325) and
            // e4 at (225,225). The first pixel lies on the shaft and the second on the head.
            check(bitmap.GetPixel(225,300).ToArgb()!=Color.White.ToArgb()&&bitmap.GetPixel(225,225).ToArgb()!=Color.White.ToArgb(),"arrow draws a visible shaft and destination head");
            check(bitmap.GetPixel(5,5).ToArgb()==Color.White.ToArgb(),"arrow leaves unrelated board squares clear");
        }
    }
}
}
