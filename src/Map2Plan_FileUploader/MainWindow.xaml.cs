/*
 * Main upload window: it wires injected services to the project list, the upload queue grid and
 * the upload buttons. On load it checks media sync access and tool updates, loads projects,
 * restores the saved queue and binds both lists. Files are added to the queue from a file dialog,
 * uploaded in parallel with a cancellable token, and then confirmed Completed or Duplicate entries
 * are removed. The services own the data, and the window only rebinds or toggles controls after
 * calls return, using the Dispatcher whenever an await has left the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Obtalia.Map2Plan.FileUploader.Models;
using Obtalia.Map2Plan.FileUploader.Services;
using Obtalia.Map2Plan.FileUploader.Util;
using Microsoft.Win32;

namespace Obtalia.Map2Plan.FileUploader
{
	public partial class MainWindow
	{
		private readonly ProjectFilterWindow _projectFilterWindow;
		private readonly ToolsService _toolsService;
		private readonly DomainSettingsService _domainSettingsService;
		private readonly ProjectService _projectService;
		private readonly UploadQueueService _uploadQueueService;
		private readonly IdentityService _identityService;
		/// <summary>
		/// Replaced after each Stop, so every upload run reads whichever source is current when it
		/// starts.
		/// </summary>
		private CancellationTokenSource _cancellationTokenSource = new();

		public MainWindow(
			ToolsService toolsService,
			DomainSettingsService domainSettingsService,
			ProjectService projectService,
			UploadQueueService uploadQueueService,
			IdentityService identityService,
			ProjectFilterWindow projectFilterWindow)
		{
			InitializeComponent();
			_toolsService = toolsService;
			_domainSettingsService = domainSettingsService;
			_projectService = projectService;
			_uploadQueueService = uploadQueueService;
			_identityService = identityService;
			_projectFilterWindow = projectFilterWindow;
		}

		private async void Window_Loaded(object sender, RoutedEventArgs e)
		{
			// The button is Hidden rather than Collapsed, so it keeps its layout space while
			// unavailable.
			MediaSyncButton.Visibility = await _domainSettingsService.HasMediaSyncAccess() ? Visibility.Visible : Visibility.Hidden;
			var newestToolModel = await _toolsService.GetNewestToolsModel();
			if (newestToolModel is not null)
			{
				var versionDialogWindow = new VersionDialogWindow("New Version: " + newestToolModel.Version, newestToolModel.Url);
				var dialogResult       = versionDialogWindow.ShowDialog();
				// A dialog is only shown when GetNewestToolsModel returns a model, and loading
				// continues whichever way it is dismissed.
				if (dialogResult.HasValue && dialogResult.Value)
				{
					versionDialogWindow.Close();	
				}
			}
			
			// Projects and the restored queue must be loaded before the lists are bound below, or
			// the first binding would show stale collections.
			await _projectService.LoadData();
			await _uploadQueueService.RestoreUploadQueue();
			
			SelectedProjectsList.ItemsSource = _projectService.FilteredProjects;
			// Every filter change reloads the projects and rebinds the list, because
			// FilteredProjects is read again rather than observed.
			_projectService.ProjectFilterChanged += async (_, _) =>
			{
				await _projectService.LoadData();
				Console.WriteLine("Filter changed");
				SelectedProjectsList.ItemsSource = _projectService.FilteredProjects;
			};
			
			QueuedFilesGrid.ItemsSource = _uploadQueueService.QueuedFiles;
			
			// Start stays disabled until a restored or newly added file exists.
			StartButton.IsEnabled = _uploadQueueService.QueuedFiles.Any();
			FullName.HeaderStringFormat = "Hello, {0}";
			FullName.Header = _identityService.UserName;
		}

		private void LoadProjects_OnClick(object sender, RoutedEventArgs e)
		{
			_projectFilterWindow.ShowDialog();
		}

		private async void Refresh_OnClick(object sender, RoutedEventArgs e)
		{
			UserInput.Text = string.Empty;
			UserInput.Visibility = Visibility.Collapsed;
			WatermarkedTxt.Visibility = Visibility.Visible;
			await _projectService.LoadData();
			SelectedProjectsList.ItemsSource = _projectService.FilteredProjects;
			MediaSyncButton.Visibility = await _domainSettingsService.HasMediaSyncAccess() ? Visibility.Visible : Visibility.Hidden;
		}

		private async void QueuedFilesGrid_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			// Any change of selection in the grid writes the whole queue back to storage.
			await _uploadQueueService.PersistUploadQueue(CancellationToken.None);
		}

		private void StopUpload_OnClick(object sender, RoutedEventArgs e)
		{
			// The old token stays cancelled for the run that captured it, and the fresh source
			// lets the next Start begin uncancelled.
			_cancellationTokenSource.Cancel();
			_cancellationTokenSource = new CancellationTokenSource();
		}

		private async void ClearQueue_OnClick(object sender, RoutedEventArgs e)
		{
			_uploadQueueService.QueuedFiles.Clear();
			await _uploadQueueService.PersistUploadQueue(CancellationToken.None).ConfigureAwait(false);
			// After ConfigureAwait(false) the continuation may be on a pool thread, so the button
			// change is sent back to the UI thread.
			Dispatcher.Invoke(() => StartButton.IsEnabled = false);
		}

		private async void UploadSelectedFiles_OnClick(object sender, RoutedEventArgs e)
		{
			try
			{
				StartButton.IsEnabled = false;
				ClearButton.IsEnabled = false;
				StopButton.IsEnabled = true;
				SelectedProjectsList.IsEnabled = false;
				
				// The argument false is passed to Login before any upload begins.
				await _identityService.Login(false);
				
				// Only Queued or Failed files are retried, so with 5 queued entries of which 2 are
				// Completed the bar's maximum is 3.
				var queuedFiles = _uploadQueueService.QueuedFiles.Where(x => x.UploadStatus is UploadStatus.Queued or UploadStatus.Failed).ToList();
				UploadProgressBar.Value = 0;
				UploadProgressBar.Maximum = queuedFiles.Count;
					
				// The token is captured once, so a Stop click cancels this run even though the
				// field is replaced.
				var cancellationToken = _cancellationTokenSource.Token;
				await queuedFiles.AsyncParallelForEach(async x =>
				{
					await _uploadQueueService.Upload(x, cancellationToken);
					// Cancelled uploads do not advance the bar, so after a Stop it ends below its
					// maximum.
					if (!cancellationToken.IsCancellationRequested)
					{
						Dispatcher.Invoke(() => UploadProgressBar.Value++);
					}
				}).ConfigureAwait(false);
			}
			catch (Exception exception)
			{
				// Errors from login or upload are only written to the console, and the finally
				// block still restores the controls.
				Console.WriteLine(exception);
			}	
			finally
			{
				// Runs on the Dispatcher because ConfigureAwait(false) above may have left the UI
				// thread.
				Dispatcher.Invoke(() =>
				{
					StartButton.IsEnabled = true;
					ClearButton.IsEnabled = true;
					StopButton.IsEnabled = false;
					SelectedProjectsList.IsEnabled = true;
					var filesStatDialogWindow = new FilesStatDialogWindow(_uploadQueueService.QueuedFiles);
					var filesStatDialogResult = filesStatDialogWindow.ShowDialog();
					if (filesStatDialogResult.HasValue && filesStatDialogResult.Value)
					{
						// ToList snapshots the queue, so removing entries from QueuedFiles does
						// not disturb the sequence being enumerated.
						var uploadedFiles = _uploadQueueService.QueuedFiles.ToList().Where(queuedFile => queuedFile.UploadStatus is UploadStatus.Duplicate or UploadStatus.Completed);
						foreach (var queueFile in uploadedFiles)
						{
							_uploadQueueService.QueuedFiles.Remove(queueFile);	
						}
						filesStatDialogWindow.Close();
						StartButton.IsEnabled = _uploadQueueService.QueuedFiles.Any();
					}
				});
			}
		}

		private void CloseApplication_OnClick(object sender, RoutedEventArgs e)
		{
			Application.Current.Shutdown();
		}
		
		protected override void OnClosed(EventArgs e)
		{
			base.OnClosed(e);
			// An explicit shutdown ends the process even while hidden windows, such as the filter
			// window that cancels its own close, still exist.
			Application.Current.Shutdown();
		}

		private async void Logout_OnClick(object sender, RoutedEventArgs e)
		{
			_identityService.Logout();
			// After logout the window waits 3 seconds, brings itself back to normal state, and
			// then exits, because a restart is required.
			await Task.Delay(3000);
			WindowState = WindowState.Minimized;
			Show();
            WindowState = WindowState.Normal;
			MessageBox.Show("Application needs to be restarted after logout.");
			Application.Current.Shutdown();
		}

		private void OnProjectSearched(object sender, TextChangedEventArgs e)
		{
			var textBox = sender as TextBox;
			if (!string.IsNullOrEmpty(textBox?.Text))
			{
				var returnedProjects =
					_projectService.FilteredProjects.Where(x => x.Name.ToLower().Contains(textBox.Text.ToLower()));
				SelectedProjectsList.ItemsSource = returnedProjects;
			}
			else
			{
				SelectedProjectsList.ItemsSource = _projectService.FilteredProjects;
			}
		}

		/// <summary>
		/// The watermark and the real input are two controls swapped by visibility, and focusing
		/// the watermark hands focus to the input.
		/// </summary>
		private void WatermarkedTxt_OnGotFocus(object sender, RoutedEventArgs e)
		{
			WatermarkedTxt.Visibility = Visibility.Collapsed;
			UserInput.Visibility = Visibility.Visible;
			UserInput.Focus();
		}

		private void UserInput_OnLostFocus(object sender, RoutedEventArgs e)
		{
			// The watermark comes back only when the input is left empty.
			if (!string.IsNullOrEmpty(UserInput.Text))
				return;
			UserInput.Visibility = Visibility.Collapsed;
			WatermarkedTxt.Visibility = Visibility.Visible;
		}

		private async void AddFilesToUploadQueue_OnClick(object sender, RoutedEventArgs e)
		{
			// This handler sits on a project row, and the button's DataContext gives the project
			// that every chosen file is queued under.
			var project      = (sender as Button)?.DataContext as Project ?? throw new Exception("Error with selected project");
			var openFileDialog = new OpenFileDialog { Multiselect = true, Filter = "All files (*.*)|*.*|Image Files|*.jpg;*.jpeg;*.png"};
			var dialogResult = openFileDialog.ShowDialog();
			// Only an explicit cancel returns here, and a true result goes on to queue every
			// selected path.
			if (dialogResult.HasValue && dialogResult.Value == false)
			{
				return;
			}
			
			var queueFiles = openFileDialog.FileNames.Select(x => QueueFile.Create(x, (sender as Button)?.DataContext as Project));
			foreach (var queueFile in queueFiles)
			{
				await _uploadQueueService.AddToUploadQueue(queueFile);
			}
			
			StartButton.IsEnabled = true;
		}
		
		private async void AddFilesToQueue_OnClick(object sender, RoutedEventArgs e)
		{
			var openFileDialog = new OpenFileDialog { Multiselect = true, Filter = "All files (*.*)|*.*|Image Files|*.jpg;*.jpeg;*.png"};
			var dialogResult = openFileDialog.ShowDialog();
			if (dialogResult.HasValue && dialogResult.Value == false)
			{
				return;
			}
			
			// The project comes from the button's DataContext and is null when the button is not
			// bound to a Project.
			var queueFiles = openFileDialog.FileNames.Select(x => QueueFile.Create(x, (sender as Button)?.DataContext as Project));
			foreach (var queueFile in queueFiles)
			{
				await _uploadQueueService.AddToUploadQueue(queueFile);
			}
			
			StartButton.IsEnabled = true;
		}
	}
}
