/*
 * Shows a dialog that counts the queued files per upload status and closes with a true dialog
 * result when its OK button is clicked.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using Obtalia.Map2Plan.FileUploader.Models;

namespace Obtalia.Map2Plan.FileUploader
{
    public partial class FilesStatDialogWindow : Window
    {
        public FilesStatDialogWindow(ObservableCollection<QueueFile> queuedFiles)
        {
            InitializeComponent();

            // Each line reads like "Failed: 2"; a status no file has gets no line.
            StatusCounts.ItemsSource = queuedFiles.GroupBy(x => x.UploadStatus).Select(x => $"{x.Key}: {x.Count()}");
        }

        private void BtnDialogOk_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}
