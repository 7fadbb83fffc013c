/*
 * Dialog window that shows a version number and a download link, which opens in the system's
 * default handler when clicked.
 */
using System;
using System.Diagnostics;
using System.Windows;

namespace Obtalia.Map2Plan.FileUploader
{
    public partial class VersionDialogWindow : Window
    {
        public VersionDialogWindow(string version, string downloadUrl)
        {
            InitializeComponent();

            TxtVersion.Text = version;
            // new Uri throws UriFormatException when downloadUrl is not a valid absolute URI, so
            // the window cannot be constructed with such a link.
            NavigateUrl.NavigateUri = new Uri(downloadUrl);
            TxtUrl.Text = downloadUrl;
        }

        private void BtnDialogOk_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }

        private void NavigateUrl_RequestNavigate(object sender, RoutedEventArgs e)
        {
            var ps = new ProcessStartInfo(((System.Windows.Documents.Hyperlink)sender).NavigateUri.ToString())
            {
                UseShellExecute = true,
            };

            Process.Start(ps);

            e.Handled = true;
        }
    }
}
