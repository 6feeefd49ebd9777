using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
namespace ChessLens {
/// <summary>
/// A position that the board may show: Moves is "" for the tracked position itself, else the moves
/// from it, separated by a space.
/// </summary>
public sealed class Candidate {
    public readonly Position Position;
    public readonly string Moves;
    public Candidate(Position position,string moves){Position=position;Moves=moves;}
}

public static class Tracking {
    public static bool YourTurn(Position position,bool playerWhite)=>position.White==playerWhite;

    /// <summary>
    /// The engine scores from the side to move; this turns it to the player's side, in pawns or as
    /// moves to mate.
    /// </summary>
    public static string Evaluation(int score,bool playerWhite,bool whiteToMove,bool mate){
        int value=playerWhite==whiteToMove?score:-score;
        if(mate)return (value<0?"-M":"+M")+Math.Abs(value);
        return (value/100.0).ToString("+0.00;-0.00;+0.00",CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// The rule of CurrentBoard.Detect: on every square the position's label costs at most .04 and
    /// beats every other label by at least .0008.
    /// </summary>
    public static bool Fits(Position position,double[,] costs){
        for(int s=0;s<64;s++){
            int type=Vision.Labels.IndexOf(position.Squares[s]);
            if(costs[s,type]>.04)return false;
            for(int c=0;c<Vision.Labels.Length;c++)if(c!=type&&costs[s,c]-costs[s,type]<.0008)return false;
        }
        return true;
    }

    public static List<Candidate> Expand(Position position,IEnumerable<string> moves)=>
        moves.Select(m=>new Candidate(position.Move(m),m)).ToList();

    /// <summary>
    /// The candidate with the least score, only if it fits; else null.
    /// </summary>
    public static Candidate Choose(IEnumerable<Candidate> candidates,double[,] costs){
        var best=candidates.OrderBy(c=>Vision.Score(c.Position,costs)).FirstOrDefault();
        return best!=null&&Fits(best.Position,costs)?best:null;
    }

    public static string Explain(IEnumerable<Candidate> candidates,double[,] costs)=>
        string.Join("; ",candidates.Select(c=>(c.Moves==""?"unchanged":c.Moves)+" score "+
            Vision.Score(c.Position,costs).ToString("0.0000",CultureInfo.InvariantCulture)+(Fits(c.Position,costs)?" fits":" does not fit")));
}

/// <summary>
/// Commits a board only once the same FEN is seen again, with still pixels and no mouse button
/// held, after it has stood for a moment.
/// </summary>
public sealed class MoveConfirmation {
    const long StandMs=150;
    string fen;
    long since;
    public bool Observe(string fen,bool still,bool mouseHeld,long ms){
        if(fen!=this.fen){this.fen=fen;since=ms;return false;}
        return still&&!mouseHeld&&ms-since>=StandMs;
    }
    public void Reset(){fen=null;}
}
}
