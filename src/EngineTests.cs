using System;
using System.Linq;
using System.Threading;
namespace ChessLens {
static class EngineTests {
    public static void Run(Action<bool,string>check){
        var mateInOne=Position.Parse("6k1/5ppp/8/8/8/8/8/R5K1 w - - 0 1");
        using(var engine=new UciEngine("stockfish")){
            // Depth 3 is below the minimum: the answer is allowed because its score is a mate.
            var result=AnalysisResult.Parse(mateInOne,true,engine.Search(mateInOne,3,CancellationToken.None),mateInOne.LegalMoves(),engine.Name);
            check(result.Allowed&&result.Move=="a1a8"&&Tracking.Evaluation(result.Score,true,true,result.Mate)=="+M1"&&!string.IsNullOrEmpty(engine.Name),
                "the engine finds a mate in one through UCI");
            // Without the stop that cancelling sends, a search this deep would not end.
            using(var cancel=new CancellationTokenSource(300)){
                var lines=engine.Search(Position.Parse(Tracker.StartFen),99,cancel.Token);
                check(lines.Last().StartsWith("bestmove "),"a cancelled search stops and returns its bestmove");
            }
        }
    }
}
}
