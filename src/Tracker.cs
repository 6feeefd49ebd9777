using System.Collections.Generic;
using System.Drawing;
using System.Linq;
namespace ChessLens {
/// <summary>
/// The live game: each frame of the board is matched against the tracked position and the positions
/// one or two moves on, and a changed board is committed only once it is confirmed.
/// </summary>
public sealed class Tracker {
    public const string StartFen="rnbqkbnr/pppppppp/8/8/8/8/PPPPPPPP/RNBQKBNR w KQkq - 0 1";
    public Vision Vision;
    public bool Flipped;
    public bool PlayerWhite=>!Flipped;
    public Position Position;
    public string LastMove;
    public int GameSerial;
    public CaptureLedger Ledger=new CaptureLedger();
    public BoardMemory Memory=new BoardMemory();
    public double[,] Costs;
    readonly MoveConfirmation confirmation=new MoveConfirmation();
    Bitmap previous;

    public void Start(Position position,Bitmap frame,bool flipped){
        GameSerial++;Flipped=flipped;Position=position;LastMove=null;
        Ledger=new CaptureLedger();confirmation.Reset();
        Memory.Confirm(position,Vision.Features(frame,flipped));
        Diagnostics.TrackingEvent("Game "+GameSerial+" started, "+(flipped?"Black":"White")+" at the bottom: "+position.Fen());
    }

    /// <summary>
    /// Vision's costs, each lowered to the memory's match where that is lower, then the memory's
    /// anchors applied.
    /// </summary>
    double[,] Table(float[][] features){
        var costs=Vision.Costs(features);
        for(int s=0;s<64;s++){
            for(int c=0;c<Vision.Labels.Length;c++)costs[s,c]=System.Math.Min(costs[s,c],Memory.Match(Vision.Labels[c],features[s]));
            Memory.Apply(s,features[s],costs);
        }
        return costs;
    }

    /// <summary>
    /// Returns true when the tracked game changed: a confirmed move, or a new game.
    /// </summary>
    public bool Observe(Bitmap frame,bool mouseHeld,long ms){
        bool still=previous!=null&&CurrentBoard.SnapshotMatches(previous,frame,Flipped);
        previous?.Dispose();previous=(Bitmap)frame.Clone();
        var features=Vision.Features(frame,Flipped);
        Costs=Table(features);
        if(Position!=null){
            var candidates=new List<Candidate>{new Candidate(Position,"")};
            foreach(var first in Tracking.Expand(Position,Position.LegalMoves())){
                candidates.Add(first);
                candidates.AddRange(Tracking.Expand(first.Position,first.Position.LegalMoves()).Select(c=>new Candidate(c.Position,first.Moves+" "+c.Moves)));
            }
            var chosen=Tracking.Choose(candidates,Costs);
            if(chosen!=null){
                if(!confirmation.Observe(chosen.Position.Fen(),still,mouseHeld,ms)||chosen.Moves=="")return false;
                Ledger.RecordSequence(Position,chosen.Moves);
                Position=chosen.Position;LastMove=chosen.Moves.Split(' ').Last();
                Memory.Confirm(Position,features);
                Diagnostics.TrackingEvent("Moves "+chosen.Moves+": "+Position.Fen());
                return true;
            }
        }
        // No candidate fits, or no game is tracked: a starting position in either orientation
        // starts a new game once confirmed.
        var start=Position.Parse(StartFen);
        foreach(bool flipped in new[]{Flipped,!Flipped}){
            var costs=flipped==Flipped?Costs:Table(Vision.Features(frame,flipped));
            if(!Tracking.Fits(start,costs))continue;
            if(!confirmation.Observe(start.Fen(),still,mouseHeld,ms))return false;
            Start(start,frame,flipped);Costs=costs;
            return true;
        }
        return false;
    }
}
}
