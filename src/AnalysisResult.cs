using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
namespace ChessLens {
/// <summary>
/// One engine answer. Allowed only when its primary line is exact, starts with the bestmove and is
/// deep enough, or is a mate.
/// </summary>
public sealed class AnalysisResult {
    public const int MinimumDepth=12;
    public string Fen,Move,PV,EngineName;
    public bool PlayerWhite,Mate,Allowed;
    public int Depth,Score;

    public static AnalysisResult Parse(Position position,bool playerWhite,IEnumerable<string> lines,IEnumerable<string> legalMoves,string engineName){
        var words=lines.Select(l=>l.Split(new[]{' '},StringSplitOptions.RemoveEmptyEntries)).ToList();
        var best=words.LastOrDefault(w=>w.Length>1&&w[0]=="bestmove");
        if(best==null)throw new Exception("The engine gave no bestmove.");
        if(!legalMoves.Contains(best[1]))throw new Exception("The engine's move "+best[1]+" is not legal in "+position.Fen()+".");
        var result=new AnalysisResult{Fen=position.Fen(),PlayerWhite=playerWhite,Move=best[1],EngineName=engineName};
        // The primary line is the last info line of multipv 1, or of no multipv, with a score and a pv.
        var primary=words.LastOrDefault(w=>w.Length>0&&w[0]=="info"&&w.Contains("score")&&w.Contains("pv")&&
            (!w.Contains("multipv")||Value(w,"multipv")=="1"));
        if(primary==null)return result;
        int.TryParse(Value(primary,"depth"),out result.Depth);
        int score=Array.IndexOf(primary,"score");
        result.Mate=primary[score+1]=="mate";
        int.TryParse(primary[score+2],out result.Score);
        result.PV=string.Join(" ",primary.Skip(Array.IndexOf(primary,"pv")+1));
        bool exact=!primary.Contains("lowerbound")&&!primary.Contains("upperbound");
        result.Allowed=exact&&result.PV.Split(' ')[0]==result.Move&&(result.Depth>=MinimumDepth||result.Mate);
        return result;
    }

    static string Value(string[] words,string key){int i=Array.IndexOf(words,key);return i>=0&&i+1<words.Length?words[i+1]:null;}

    public bool Matches(Position position,bool playerWhite)=>Fen==position.Fen()&&PlayerWhite==playerWhite;
}

/// <summary>
/// A premove checked against every legal reply of the opponent.
/// </summary>
public sealed class PremoveResult {
    public bool Allowed;
    public int Checked,Total,MinDepth,GameSerial;
    public string Move,Text,Fen;
    public bool PlayerWhite;
    public int Depth;
    public bool Matches(Position position,bool playerWhite,int depth,int gameSerial)=>
        Fen==position.Fen()&&PlayerWhite==playerWhite&&Depth==depth&&GameSerial==gameSerial;
}

public static class PremoveChecker {
    /// <summary>
    /// On the opponent's turn, plays each legal reply and asks the engine; a premove is offered only
    /// when every answer is verified, legal and the same move.
    /// </summary>
    public static PremoveResult Check(Position position,bool playerWhite,int depth,Func<Position,List<string>> legalMoves,
        Func<Position,AnalysisResult> engine,CancellationToken token){
        token.ThrowIfCancellationRequested();
        var result=new PremoveResult{Fen=position.Fen(),PlayerWhite=playerWhite,Depth=depth,MinDepth=depth};
        if(position.White==playerWhite){result.Text="Premoves are checked on the opponent's turn.";return result;}
        var replies=legalMoves(position);result.Total=replies.Count;
        if(replies.Count==0){result.Text="The opponent has no legal move.";return result;}
        string move=null;
        foreach(string reply in replies){
            token.ThrowIfCancellationRequested();
            var after=position.Move(reply);
            var answer=engine(after);
            token.ThrowIfCancellationRequested();
            string problem=answer==null||!answer.Allowed||!answer.Matches(after,playerWhite)?"the answer is not verified":
                answer.Depth<depth&&!answer.Mate?"the answer reached only depth "+answer.Depth:
                !legalMoves(after).Contains(answer.Move)?answer.Move+" is not legal there":
                move!=null&&answer.Move!=move?"the best answers differ":null;
            if(problem!=null){result.Text="No premove: after "+reply+", "+problem+".";return result;}
            move=answer.Move;result.Checked++;result.MinDepth=Math.Min(result.MinDepth,answer.Depth);
        }
        result.Allowed=true;result.Move=move;
        result.Text="Premove "+move+": best against all "+result.Total+" replies at depth "+depth+
            (result.MinDepth<depth?" (resolved early by mate at depth "+result.MinDepth+")":"")+".";
        return result;
    }
}
}
