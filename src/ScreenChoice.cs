using System.Windows.Forms;

namespace ClubManagerWindows;

/// <summary>One row of the presentation-screen chooser: holds the
/// <see cref="Screen"/> and shows its device name.</summary>
public class ScreenChoice
{
    public Screen Screen;
    public ScreenChoice(Screen s) { Screen = s; }
    /// <summary>
    /// This text is what the chooser list shows, so the primary screen is flagged here.
    /// </summary>
    public override string ToString() => Screen.DeviceName + (Screen.Primary ? " (primary)" : "");
}
