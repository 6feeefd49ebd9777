using System.Windows.Forms;
namespace ChessLens {
public sealed class MainWindow : Form {}
}
