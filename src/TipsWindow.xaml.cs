/*
 * Shows the tips window, whose button opens the video tutorial web page with the system's default
 * handler for web addresses.
 */
using System.Windows;

namespace RenviRio
{
    /// <summary>
    /// Interaction logic for TipsWindow.xaml
    /// </summary>
    public partial class TipsWindow : Window
    {
        public TipsWindow()
        {
            InitializeComponent();
        }

        private void OpenVideoTutorial_Click(object sender, RoutedEventArgs e)
        {
            // UseShellExecute is needed so the web address opens in the default handler rather
            // than being started as an executable.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = "https://vendor.example/obuchenie/",
                UseShellExecute = true
            });
        }
    }
}
