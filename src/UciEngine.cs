using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
namespace ChessLens {
/// <summary>
/// A UCI chess engine run as a child process. One search runs at a time; a cancelled search sends
/// "stop" and still waits for its bestmove.
/// </summary>
public sealed class UciEngine : IDisposable {
    readonly Process process;
    readonly object searching=new object();
    public readonly string Path;
    public string Name;

    public UciEngine(string path){
        Path=path;
        try{process=Process.Start(new ProcessStartInfo(path){UseShellExecute=false,CreateNoWindow=true,RedirectStandardInput=true,RedirectStandardOutput=true});}
        catch(Exception ex){throw new Exception("The engine \""+path+"\" could not be started: "+ex.Message,ex);}
        Send("uci");
        for(string line=Read();line!="uciok";line=Read())if(line.StartsWith("id name "))Name=line.Substring(8);
    }

    void Send(string command){lock(process){process.StandardInput.WriteLine(command);process.StandardInput.Flush();}}

    string Read()=>process.StandardOutput.ReadLine()??throw new Exception("The engine \""+Path+"\" stopped.");

    /// <summary>
    /// Every line the engine writes for the search, up to and with its bestmove.
    /// </summary>
    public List<string> Search(Position position,int depth,CancellationToken token){
        lock(searching){
            Send("position fen "+position.Fen());Send("go depth "+depth);
            var lines=new List<string>();
            using(token.Register(()=>Send("stop")))
                do lines.Add(Read());while(!lines[lines.Count-1].StartsWith("bestmove"));
            return lines;
        }
    }

    public void Dispose(){
        try{Send("quit");if(!process.WaitForExit(1000))process.Kill();}catch{}
        process.Dispose();
    }
}
}
