/*
 * Keeps an ordered list of captured piece letters, uppercase for White, read from the position
 * before each move, and reports them grouped by piece.
 */
using System.Collections.Generic;
using System.Linq;
namespace ChessLens {
public sealed class CaptureLedger {
    readonly List<char> captured=new List<char>();
    public void Record(Position before,string move){
        var from=Position.Index(move.Substring(0,2));var to=Position.Index(move.Substring(2,2));
        var moving=before.Squares[from];char victim=before.Squares[to];
        // A pawn moving diagonally onto an empty square is en passant. For White's e5d6, d6 is
        // index 19 and the taken pawn is at 19+8=27, which is d5.
        if(victim=='.'&&char.ToLower(moving)=='p'&&from%8!=to%8)victim=before.Squares[to+(before.White?8:-8)];
        if(victim!='.')captured.Add(victim);
    }
    public void RecordSequence(Position before,string moves){
        // Each move is recorded against the position before it and then applied, so later captures
        // see the updated board.
        foreach(var m in moves.Split(new[]{' '},System.StringSplitOptions.RemoveEmptyEntries)){Record(before,m);before=before.Move(m);} }
    public int Count(char piece)=>captured.Count(c=>c==piece);
    public string Summary(){
        if(captured.Count==0)return "No captures recorded since this setup.";
        return "Captured since setup: "+string.Join(", ",captured.GroupBy(c=>c).Select(g=>(char.IsUpper(g.Key)?"White ":"Black ")+char.ToUpper(g.Key)+(g.Count()>1?" x"+g.Count():"")));
    }
}
}
