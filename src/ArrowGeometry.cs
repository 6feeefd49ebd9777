using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Text.RegularExpressions;
namespace ChessLens {
/// <summary>
/// Places a move's arrow on a board's bounds, which may be screen coordinates, negative ones too.
/// </summary>
public static class ArrowGeometry {
    public static PointF Center(Rectangle bounds,string square,bool flipped){
        int file=square[0]-'a',rank=square[1]-'1';
        float column=flipped?7-file:file,row=flipped?rank:7-rank;
        return new PointF(bounds.X+(column+.5f)*bounds.Width/8f,bounds.Y+(row+.5f)*bounds.Height/8f);
    }

    public static bool ValidMove(string move)=>move!=null&&Regex.IsMatch(move,"^[a-h][1-8][a-h][1-8][qrbn]?$")&&move.Substring(0,2)!=move.Substring(2,2);

    /// <summary>
    /// The arrow's outline: a shaft from the first square's centre and a head whose tip lies just
    /// past the second square's centre.
    /// </summary>
    public static GraphicsPath Path(Rectangle bounds,string move,bool flipped){
        PointF from=Center(bounds,move.Substring(0,2),flipped),to=Center(bounds,move.Substring(2,2),flipped);
        float size=bounds.Width/8f,length=(float)Math.Sqrt((to.X-from.X)*(to.X-from.X)+(to.Y-from.Y)*(to.Y-from.Y));
        float dx=(to.X-from.X)/length,dy=(to.Y-from.Y)/length;
        Func<float,float,PointF> at=(along,across)=>new PointF(from.X+dx*along-dy*across,from.Y+dy*along+dx*across);
        float tip=length+size*.25f,neck=tip-size*.55f,shaft=size*.09f,head=size*.3f;
        var path=new GraphicsPath();
        path.AddPolygon(new[]{at(0,-shaft),at(neck,-shaft),at(neck,-head),at(tip,0),at(neck,head),at(neck,shaft),at(0,shaft)});
        return path;
    }

    public static void Draw(Graphics g,Rectangle bounds,string move,bool flipped){
        if(!ValidMove(move))return;
        using(var path=Path(bounds,move,flipped))using(var brush=new SolidBrush(Color.FromArgb(235,130,20)))g.FillPath(brush,path);
    }
}
}
