/*
 * Checks FEN parsing and legal move generation. Count recursively plays every legal move down to
 * the given depth and counts the positions reached at the bottom, so any missing or extra move
 * changes the total. Seven malformed FEN strings must each be refused, and four positions must
 * give fixed counts at depth 2 or 3.
 */
using System;
namespace ChessLens {
static class MoveGeneratorTests {
    static long Count(Position position,int depth){
        // Depth zero counts the current position as one leaf, which is what makes the recursion
        // sum leaf positions.
        if(depth==0)return 1;
        long total=0;foreach(string move in position.LegalMoves())total+=Count(position.Move(move),depth-1);
        return total;
    }
    public static void Run(Action<bool,string>check){
        int refused=0;
        // Each string breaks one rule, such as a missing clock field, a rank of nine squares, an
        // en passant square on the wrong rank, a negative clock or two white kings.
        foreach(string fen in new[]{"8/8/8/8/8/8/8/4K2k w - -","4k3/8/8/8/8/8/8/4K3 x - - 0 1","4k3/8/8/8/8/8/8/4K4 w - - 0 1",
            "4k3/8/8/8/8/8/8/4K3 w qK - 0 1","4k3/8/8/8/8/8/8/4K3 w - e4 0 1","4k3/8/8/8/8/8/8/4K3 w - - -1 1","4k3/8/8/8/8/8/8/4KK2 w - - 0 1"})
            try{Position.Parse(fen);}catch(Exception){refused++;}
        // A single string that parses leaves the tally below 7 and fails this check.
        check(refused==7,"malformed FEN fields are refused");
        check(Count(Position.Parse(Tracker.StartFen),3)==8902,"move counts from the starting position");
        // Castling both ways, promotions and pins, then en passant that would expose the king.
        check(Count(Position.Parse("r3k2r/p1ppqpb1/bn2pnp1/3PN3/1p2P3/2N2Q1p/PPPBBPPP/R3K2R w KQkq - 0 1"),2)==2039,"move counts with castling, pins and promotions");
        check(Count(Position.Parse("8/2p5/3p4/KP5r/1R3p1k/8/4P1P1/8 w - - 0 1"),3)==2812,"move counts with en passant and pinned pawns");
        check(Count(Position.Parse("r3k2r/Pppp1ppp/1b3nbN/nP6/BBP1P3/q4N2/Pp1P2PP/R2Q1RK1 w kq - 0 1"),2)==264,"move counts with promotion captures and checks");
    }
}
}
