/*
 * Drives a Tracker through a short scripted game to check move commits, capture tracking and
 * new-game detection. Vision is calibrated on a rendered starting board before tracking starts.
 * Each later position goes through the show helper on one shared simulated clock, and the checks
 * then read the tracker's position, last move, ledger and game serial.
 */
using System;
namespace ChessLens {
static class GameDetectionTests {
    public static void Run(Action<bool,string>check){
        var start=Position.Parse(Tracker.StartFen);
        var tracker=new Tracker{Vision=new Vision()};
        using(var board=RegressionTests.Render(start,false,false)){
            tracker.Vision.Calibrate(board,start,false,false);
            tracker.Start(start,board,false);
        }
        // Shared simulated clock in milliseconds; every Observe call adds 200, so timestamps keep
        // rising across all checks.
        int ms=0;
        // Each board is shown twice, 200 ms apart; the first sighting alone must not commit.
        Func<Position,bool,bool> show=(position,flipped)=>{
            using(var frame=RegressionTests.Render(position,flipped,true)){
                bool first=tracker.Observe(frame,false,ms+=200);
                return !first&&tracker.Observe(frame,false,ms+=200);
            }
        };
        // Two half-moves are shown as a single board, so the tracker must commit both from one
        // frame and report d7d5 last.
        var opened=start.Move("e2e4").Move("d7d5");
        check(show(opened,false)&&tracker.Position.Fen()==opened.Fen()&&tracker.LastMove=="d7d5","two moves are committed once their board is seen again with still pixels");
        check(show(opened.Move("e4d5"),false)&&tracker.Ledger.Count('p')==1,"a tracked capture lands in the ledger");
        // Read before the flipped start is shown, so the check can require an increase of exactly
        // one.
        int serial=tracker.GameSerial;
        check(show(start,true)&&tracker.GameSerial==serial+1&&tracker.Flipped&&!tracker.PlayerWhite&&
            tracker.Position.Fen()==start.Fen()&&tracker.Ledger.Summary().StartsWith("No captures"),"a starting position shown the other way up starts a new game");
    }
}
}
