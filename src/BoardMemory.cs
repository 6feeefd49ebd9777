/*
 * Remembers, for each square, the feature vector and piece it last confirmed there, and up to
 * twelve distinct examples for each piece. Confirm fills this in, Match scores a feature against a
 * piece's examples, and Apply biases a cost matrix toward the remembered piece.
 */
using System.Collections.Generic;
using System.Linq;
namespace ChessLens {
public sealed class BoardMemory {
    readonly float[][]anchors=new float[64][];
    readonly char[]pieces=new char[64];
    readonly Dictionary<char,List<float[]>>examples=new Dictionary<char,List<float[]>>();
    public void Confirm(Position position,float[][]observed){
        if(observed==null||observed.Any(f=>f==null))throw new System.ArgumentException("A complete observation is required.");
        // Only squares never seen before, or whose piece has changed, are re-anchored, so an
        // unchanged square keeps its earlier feature.
        for(int s=0;s<64;s++)if(anchors[s]==null||pieces[s]!=position.Squares[s]){
            char piece=position.Squares[s];pieces[s]=piece;anchors[s]=(float[])observed[s].Clone();
            if(!examples.TryGetValue(piece,out var list))examples[piece]=list=new List<float[]>();
            if(!list.Any(f=>Vision.RawDistance(f,observed[s])<.000005)){list.Add(anchors[s]);if(list.Count>12)list.RemoveAt(0);}
        }
    }
    public double Match(char piece,float[]feature)=>examples.TryGetValue(piece,out var list)?list.Min(f=>Vision.Distance(f,feature)):1;
    public void Apply(int square,float[]feature,double[,]costs){
        if(anchors[square]==null||Vision.Distance(anchors[square],feature)>.00008)return;
        int type=Vision.Labels.IndexOf(pieces[square]);costs[square,type]=System.Math.Min(costs[square,type],.00008);
        // For example, a close match whose remembered label cost 0.3 drops to 0.00008, and every
        // other label is raised to at least 0.00128.
        for(int c=0;c<13;c++)if(c!=type)costs[square,c]=System.Math.Max(costs[square,c],costs[square,type]+.0012);
    }
}
}
