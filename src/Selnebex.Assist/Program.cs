using Selnebex.Assist.Session;
using Selnebex.Assist.UI;

namespace Selnebex.Assist;

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        // The banner scales itself from DeviceDpi and OnDpiChanged, which need per-monitor DPI.
        Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);
        Application.EnableVisualStyles();
        var shutdown = new ShutdownOperation();
        using var border = new SharingBorderForm();
        SharingBannerForm banner = null!;
        // The Stop button and a close that the session did not ask for both call this; only the
        // first call ends the sharing. The close is posted so that it never runs inside the
        // banner's own FormClosing.
        banner = new SharingBannerForm(() => shutdown.RunAsync(() =>
        {
            banner.BeginInvoke(() =>
            {
                banner.CloseForSessionEnd();
                border.Close();
            });
            return Task.CompletedTask;
        }));
        border.Show();
        Application.Run(banner);
    }
}
