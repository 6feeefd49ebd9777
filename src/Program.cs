using System;
using System.Windows.Forms;
namespace ChessLens {
static class Program {
    /// <summary>
    /// With --test, runs the self-test on the console; otherwise opens the main window.
    /// </summary>
    [STAThread]
    static int Main(string[] args){
        if(Array.IndexOf(args,"--test")>=0){
            try{Tests.Run();return 0;}catch(Exception ex){Console.WriteLine(ex.Message);return 1;}
        }
        Application.EnableVisualStyles();
        Application.Run(new MainWindow());
        return 0;
    }
}
}
