using System;

namespace ClubManagerWindows;

public static class Program
{
    /// <summary>The application entry point.</summary>
    [STAThread]
    public static void Main()
    {
        // Opt into per-monitor-v2 DPI awareness before any window exists.
        System.Windows.Forms.Application.SetHighDpiMode(
            System.Windows.Forms.HighDpiMode.PerMonitorV2);
        // Run blocks until shutdown. WPF needs the STA thread that the attribute provides.
        new System.Windows.Application().Run(new MainWindow());
    }
}
