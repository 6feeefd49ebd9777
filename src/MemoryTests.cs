/*
 * Checks BoardMemory, which confirms per-square features against a known position and then adjusts
 * a 64 by 13 label cost table. Confirm must reject an observation with missing rows. Apply must
 * pin the matching label's cost low when a feature sits on its anchor, and leave costs alone for a
 * distant feature.
 */
using System;
using System.Linq;
namespace ChessLens {
static class MemoryTests {
    public static void Run(Action<bool,string>check){
        var start=Position.Parse(Tracker.StartFen);
        using(var board=RegressionTests.Render(start,false,false)){
            var features=Vision.Features(board,false);
            var memory=new BoardMemory();
            bool refused=false;
            // An array of 64 null rows counts as incomplete and must raise ArgumentException.
            try{memory.Confirm(start,new float[64][]);}catch(ArgumentException){refused=true;}
            check(refused&&memory.Match('P',features[48])==1,"memory refuses an incomplete observation and scores an unsampled label 1");
            memory.Confirm(start,features);
            // Square 0 holds the black rook; 20 (e6) is empty, so its feature is far from that anchor.
            var costs=new double[64,13];
            int rook=Vision.Labels.IndexOf('r');costs[0,rook]=.5;
            memory.Apply(0,features[0],costs);
            // Worked numbers: the rook cost starts at .5 and must drop to exactly .00008, while
            // every other label must end at .00128 or more.
            check(costs[0,rook]==.00008&&Enumerable.Range(0,13).All(c=>c==rook||costs[0,c]>=.00008+.0012),"a feature at its anchor caps its label and lifts the others");
            // Snapshot so the second Apply can be compared cell by cell.
            var before=(double[,])costs.Clone();
            memory.Apply(0,features[20],costs);
            check(Enumerable.Range(0,13).All(c=>costs[0,c]==before[0,c]),"a far feature leaves the costs unchanged");
        }
    }
}
}
