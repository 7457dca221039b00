/*
 * Shows a message in a borderless overlay and hides it once Expire runs six or more seconds after
 * the latest Display.
 */
using System.Drawing;
using System.Windows.Forms;
namespace FahrerApp;
sealed class GameNotification : GameOverlayWindow
{
    private long hideAt;
    private readonly Label caption=new(){Dock=DockStyle.Fill,ForeColor=Color.White,TextAlign=ContentAlignment.MiddleCenter,UseMnemonic=false};
    internal GameNotification() { TransparencyKey=Color.Magenta; BackColor=Color.FromArgb(25,52,58); Controls.Add(caption); }
    /// <summary>
    /// Each call resets the six-second deadline, so repeated messages keep the overlay up.
    /// </summary>
    internal void Display(string message,Rectangle bounds) { caption.Text=message; Bounds=bounds; hideAt=Environment.TickCount64+6000; if(!Visible) Show(); }
    internal void Expire() { if(Visible&&Environment.TickCount64>=hideAt) Hide(); }
}
