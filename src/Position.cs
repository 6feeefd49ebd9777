using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
namespace ChessLens {
/// <summary>
/// A chess position. Squares runs row by row from a8 at index 0 to h1 at 63; '.' is empty,
/// "PNBRQK" are White and lower case Black. Moves are written "e2e4", or "a7a8q" for a promotion.
/// </summary>
public sealed class Position {
    public char[] Squares=new char[64];
    public bool White=true;
    public string Castle="-",EP="-";
    public int Half,Full=1;
    // The first four steps are orthogonal (rook lines), the last four diagonal (bishop lines).
    static readonly int[,] Steps={{1,0},{-1,0},{0,1},{0,-1},{1,1},{1,-1},{-1,1},{-1,-1}};
    static readonly int[,] Jumps={{1,2},{2,1},{2,-1},{1,-2},{-1,-2},{-2,-1},{-2,1},{-1,2}};

    public static int Index(string square){
        if(square==null||square.Length!=2||square[0]<'a'||square[0]>'h'||square[1]<'1'||square[1]>'8')
            throw new Exception("\""+square+"\" is not a square from a1 to h8.");
        return ('8'-square[1])*8+square[0]-'a';
    }
    static string Name(int s)=>"abcdefgh"[s%8].ToString()+(8-s/8);

    public static Position Parse(string fen){
        var fields=(fen??"").Split(new[]{' ','\t','\r','\n'},StringSplitOptions.RemoveEmptyEntries);
        if(fields.Length!=6)throw new Exception("A FEN has six fields: pieces, side to move, castling, en passant, halfmove clock and move number.");
        var rows=fields[0].Split('/');
        if(rows.Length!=8)throw new Exception("The FEN board needs eight ranks separated by '/'.");
        var p=new Position();
        for(int r=0;r<8;r++){
            // Digits stand for that many empty squares.
            string row=Regex.Replace(rows[r],"[1-8]",m=>new string('.',m.Value[0]-'0'));
            if(row.Length!=8||!Regex.IsMatch(row,"^[.PNBRQKpnbrqk]+$"))
                throw new Exception("Rank "+(8-r)+" of the FEN does not describe eight squares.");
            row.CopyTo(0,p.Squares,r*8,8);
        }
        if(fields[1]!="w"&&fields[1]!="b")throw new Exception("The side to move must be w or b.");
        p.White=fields[1]=="w";
        if(fields[2]!="-"&&(fields[2].Length==0||new string("KQkq".Where(c=>fields[2].Contains(c)).ToArray())!=fields[2]))
            throw new Exception("Castling rights must be - or a part of KQkq, in that order.");
        p.Castle=fields[2];
        if(fields[3]!="-"&&(fields[3].Length!=2||!"36".Contains(fields[3][1])))
            throw new Exception("The en passant square must be - or a square on rank 3 or 6.");
        if(fields[3]!="-")Index(fields[3]);
        p.EP=fields[3];
        if(!int.TryParse(fields[4],out p.Half)||p.Half<0||!int.TryParse(fields[5],out p.Full)||p.Full<1)
            throw new Exception("The halfmove clock must be 0 or more and the move number 1 or more.");
        if(p.Squares.Count(c=>c=='K')!=1||p.Squares.Count(c=>c=='k')!=1)
            throw new Exception("Each side needs exactly one king.");
        return p;
    }

    public string Fen(){
        var rows=Enumerable.Range(0,8).Select(r=>Regex.Replace(new string(Squares,r*8,8),"\\.+",m=>m.Length.ToString()));
        return string.Join("/",rows)+" "+(White?"w":"b")+" "+Castle+" "+EP+" "+Half+" "+Full;
    }

    /// <summary>
    /// Returns a new Position with the move played; the move is not checked for legality.
    /// </summary>
    public Position Move(string move){
        int from=Index(move.Substring(0,2)),to=Index(move.Substring(2,2));
        char piece=Squares[from];bool pawn=char.ToLower(piece)=='p',white=char.IsUpper(piece);
        var p=new Position{Squares=(char[])Squares.Clone(),White=!White,Castle=Castle,
            Half=pawn||Squares[to]!='.'?0:Half+1,Full=White?Full:Full+1};
        // A pawn that changes file onto an empty square takes en passant, one row behind the target.
        if(pawn&&from%8!=to%8&&Squares[to]=='.')p.Squares[to+(white?8:-8)]='.';
        if(pawn&&Math.Abs(to-from)==16)p.EP=Name((from+to)/2);
        // A king moving two files castles: its rook comes from the corner to the square it crossed.
        if(char.ToLower(piece)=='k'&&Math.Abs(to-from)==2){
            int rook=to>from?from+3:from-4;p.Squares[(from+to)/2]=p.Squares[rook];p.Squares[rook]='.';}
        p.Squares[to]=move.Length>4?(white?char.ToUpper(move[4]):char.ToLower(move[4])):piece;
        p.Squares[from]='.';
        // K, Q, k, q go when their rook's corner (h1, a1, h8, a8) is left or taken, or their king moves.
        for(int i=0;i<4;i++){int corner=new[]{63,56,7,0}[i],king=i<2?60:4;
            if(from==corner||to==corner||from==king)p.Castle=p.Castle.Replace("KQkq"[i].ToString(),"");}
        if(p.Castle=="")p.Castle="-";
        return p;
    }

    public List<string> LegalMoves(){
        var moves=new List<string>();
        for(int s=0;s<64;s++)if(Squares[s]!='.'&&char.IsUpper(Squares[s])==White)
            foreach(int t in Targets(s)){
                string move=Name(s)+Name(t);
                if(char.ToLower(Squares[s])=='p'&&(t<8||t>=56))moves.AddRange("qrbn".Select(c=>move+c));
                else moves.Add(move);
            }
        // A move is legal when the mover's own king is not attacked afterwards.
        return moves.Where(m=>{var p=Move(m);return !p.Attacked(Array.IndexOf(p.Squares,White?'K':'k'),p.White);}).ToList();
    }

    bool Own(int f,int r)=>Inside(f,r)&&Squares[r*8+f]!='.'&&char.IsUpper(Squares[r*8+f])==White;
    bool Inside(int f,int r)=>f>=0&&f<8&&r>=0&&r<8;

    IEnumerable<int> Targets(int s){
        char kind=char.ToLower(Squares[s]);int f=s%8,r=s/8;
        if(kind=='p'){
            int d=White?-1:1;
            if(Inside(f,r+d)&&Squares[(r+d)*8+f]=='.'){
                yield return (r+d)*8+f;
                if(r==(White?6:1)&&Squares[(r+2*d)*8+f]=='.')yield return (r+2*d)*8+f;
            }
            foreach(int df in new[]{-1,1})if(Inside(f+df,r+d)){
                int t=(r+d)*8+f+df;
                if(Squares[t]!='.'&&char.IsUpper(Squares[t])!=White||EP!="-"&&Index(EP)==t)yield return t;
            }
            yield break;
        }
        if(kind=='n'||kind=='k'){
            var table=kind=='n'?Jumps:Steps;
            for(int i=0;i<8;i++){int tf=f+table[i,0],tr=r+table[i,1];
                if(Inside(tf,tr)&&!Own(tf,tr))yield return tr*8+tf;}
            if(kind=='k'&&s==(White?60:4)&&!Attacked(s,!White)){
                // The king may not castle out of, through or into check, nor over any piece.
                string rights=White?"KQ":"kq";
                if(Castle.Contains(rights[0])&&Squares[s+1]=='.'&&Squares[s+2]=='.'&&!Attacked(s+1,!White)&&!Attacked(s+2,!White))yield return s+2;
                if(Castle.Contains(rights[1])&&Squares[s-1]=='.'&&Squares[s-2]=='.'&&Squares[s-3]=='.'&&!Attacked(s-1,!White)&&!Attacked(s-2,!White))yield return s-2;
            }
            yield break;
        }
        for(int i=kind=='b'?4:0;i<(kind=='r'?4:8);i++)
            for(int tf=f+Steps[i,0],tr=r+Steps[i,1];Inside(tf,tr)&&!Own(tf,tr);tf+=Steps[i,0],tr+=Steps[i,1]){
                yield return tr*8+tf;
                if(Squares[tr*8+tf]!='.')break;
            }
    }

    /// <summary>
    /// Whether a piece of the given side attacks the square.
    /// </summary>
    bool Attacked(int s,bool byWhite){
        int f=s%8,r=s/8;
        Func<int,int,char,bool> at=(tf,tr,kind)=>Inside(tf,tr)&&Squares[tr*8+tf]==(byWhite?char.ToUpper(kind):kind);
        // A White pawn attacks from the row below the square, a Black one from the row above.
        int pawnRow=r+(byWhite?1:-1);
        if(at(f-1,pawnRow,'p')||at(f+1,pawnRow,'p'))return true;
        for(int i=0;i<8;i++){
            if(at(f+Jumps[i,0],r+Jumps[i,1],'n')||at(f+Steps[i,0],r+Steps[i,1],'k'))return true;
            int tf=f+Steps[i,0],tr=r+Steps[i,1];
            while(Inside(tf,tr)&&Squares[tr*8+tf]=='.'){tf+=Steps[i,0];tr+=Steps[i,1];}
            if(at(tf,tr,'q')||at(tf,tr,i<4?'r':'b'))return true;
        }
        return false;
    }
}
}
