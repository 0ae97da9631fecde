/*
 * Splash window that shows the launcher's display version and build number at construction, then
 * lets the caller update a status line and a download progress bar.
 */
using System.Windows;

namespace GSPNToolV2.Launcher
{
    public partial class SplashWindow : Window
    {
        public SplashWindow()
        {
            InitializeComponent();
            VersionText.Text = "Version " + LauncherApiClient.DisplayVersion;
            BuildText.Text = "Build " + LauncherApiClient.LauncherVersion;
        }

        internal void SetStatus(string message)
        {
            StatusText.Text = message;
        }

        internal void SetProgress(int percent)
        {
            // The bar is made visible on the first call, and the status text is replaced with a
            // progress message that includes the same percent value.
            Progress.Visibility = Visibility.Visible;
            Progress.Value = percent;
            StatusText.Text = $"Đang tải cập nhật... {percent}%";
        }
    }
}
