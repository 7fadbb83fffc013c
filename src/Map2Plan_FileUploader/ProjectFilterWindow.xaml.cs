/*
 * A filter dialog that MainWindow receives as a single shared instance: its calendars start from
 * the service's current DateFrom and DateTo, Save passes a new ProjectFilter to
 * ProjectService.SetFilter, and closing only hides it, so it can be shown again.
 */
using System.Windows;
using System.Windows.Controls;
using Obtalia.Map2Plan.FileUploader.Models;
using Obtalia.Map2Plan.FileUploader.Services;

namespace Obtalia.Map2Plan.FileUploader
{
	public partial class ProjectFilterWindow
	{
		private readonly ProjectService _projectService;

		public ProjectFilterWindow(ProjectService projectService)
		{
			InitializeComponent();
			_projectService = projectService;
			CalFrom.SelectedDate = projectService.ProjectFilter.DateFrom;
			CalTo.SelectedDate   = projectService.ProjectFilter.DateTo;
		}

		private void ProjectFilterWindow_OnClosing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			// Closing is cancelled and the window hidden, so the same instance can be shown again;
			// the Close call in Save also comes through here.
			Visibility = Visibility.Hidden;
			e.Cancel = true;
		}

		private void Save_OnClick(object sender, RoutedEventArgs e)
		{
			// Both calendars must have a selected date, or the Value access throws.
			var projectFilter = new ProjectFilter(CalFrom.SelectedDate!.Value, CalTo.SelectedDate!.Value);
			_projectService.SetFilter(projectFilter);
			Close();
		}
	}
}
