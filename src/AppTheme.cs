using System.Drawing;
namespace ChessLens {
/// <summary>
/// The dark colours of the windows.
/// </summary>
public static class AppTheme {
    public static readonly Color Background=Color.FromArgb(30,32,36),Text=Color.FromArgb(228,230,235),Raised=Color.FromArgb(52,56,64);
}
}
