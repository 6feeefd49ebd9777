/*
 * Checks starting a session from an arbitrary mid-game board. FEN fields must survive
 * CurrentBoard.Build, and unknown squares or impossible castling rights must be refused. Missing
 * material and extra queens must be reported, and CaptureLedger must handle ordinary, en passant
 * and promotion moves. A calibration taken from the start position must still recognise a rendered
 * mid-game board, both directly and after its profile is saved and reloaded.
 */
using System;
using System.IO;
using System.Linq;
namespace ChessLens {
static class MidgameTests {
    public static void Run(Action<bool,string>check){
        var position=Position.Parse("1r1qr1k1/2p2ppp/p4n2/8/3pNP2/1P1R1Q2/P1P3PP/R5K1 b - - 3 19");
        var rebuilt=CurrentBoard.Build(position.Squares,position.White,position.Castle,position.EP,position.Half,position.Full);
        check(rebuilt.Fen()==position.Fen(),"mid-game setup preserves all FEN fields");
        // The FEN has Black to move and no castling rights, and the rebuilt board must keep both
        // as given.
        check(!rebuilt.White&&rebuilt.Castle=="-","mid-game turn is independent from player color");
        bool invalid=false;var unknown=(char[])position.Squares.Clone();unknown[0]='?';
        try{CurrentBoard.Build(unknown,false,"-","-",0,1);}catch{invalid=true;}check(invalid,"unknown squares cannot start a mid-game session");
        invalid=false;
        // White's king stands on g1 in this position, so claiming kingside rights must throw.
        try{CurrentBoard.Build(position.Squares,false,"K","-",0,1);}catch{invalid=true;}check(invalid,"castling rights require original king and rook squares");
        var enPassant=Position.Parse("4k3/8/8/3pP3/8/8/8/4K3 w - d6 0 1");
        check(CurrentBoard.Build(enPassant.Squares,true,"-","d6",0,1).EP=="d6","mid-game en passant metadata preserved");
        check(MaterialReport.Missing(Position.Parse(Tracker.StartFen).Squares,true)=="none","starting board has no missing material");
        var missingQueen=Position.Parse(Tracker.StartFen);
        missingQueen.Squares[Position.Index("d1")]='.';
        check(MaterialReport.Missing(missingQueen.Squares,true).Contains("queen"),"missing queen is detected from board contents");
        // Restoring d1 and adding a second white queen on a7 leaves White with more queens than at
        // the start.
        missingQueen.Squares[Position.Index("d1")]='Q';missingQueen.Squares[Position.Index("a7")]='Q';
        check(MaterialReport.PossiblePromotion(missingQueen.Squares),"extra queen flags promotion uncertainty");
        // With Black to move, the f6 knight takes White's knight on e4, so exactly one 'N' is
        // recorded.
        var ledger=new CaptureLedger();ledger.Record(position,"f6e4");
        check(ledger.Count('N')==1,"tracked capture records the taken knight");
        ledger=new CaptureLedger();ledger.Record(enPassant,"e5d6");
        check(ledger.Count('p')==1,"en passant records the removed pawn");
        ledger=new CaptureLedger();ledger.Record(Position.Parse("4k3/P7/8/8/8/8/8/4K3 w - - 0 1"),"a7a8q");
        check(ledger.Count('P')==0,"promotion is not counted as a captured pawn");
        using(var start=RegressionTests.Render(Position.Parse(Tracker.StartFen),false,false))
        using(var current=RegressionTests.Render(position,false,false))
        using(var captured=RegressionTests.Render(position.Move("f6e4"),false,false)){
            var vision=new Vision();vision.Calibrate(start,Position.Parse(Tracker.StartFen),false,false);
            check(CurrentBoard.Detect(vision,current,false).SequenceEqual(position.Squares),"saved calibration detects a complete mid-game board");
            // The second snapshot has the capture applied, standing in for a board that changed
            // between two grabs.
            check(CurrentBoard.SnapshotMatches(current,current,false)&&!CurrentBoard.SnapshotMatches(current,captured,false),"setup refuses a board that changed while the dialog was open");
            var directory=Path.Combine(Path.GetTempPath(),"ChessLens-test-"+Guid.NewGuid().ToString("N"));
            var file=Path.Combine(directory,"profile.bin");
            try{VisionProfiles.Save(vision,file);
                var restored=VisionProfiles.Load(file);
                check(CurrentBoard.Detect(restored,current,false).SequenceEqual(position.Squares),"saved piece descriptors survive a profile round trip");
            }finally{if(File.Exists(file))File.Delete(file);if(Directory.Exists(directory))Directory.Delete(directory);}
        }
    }
}
}
