/*
 * Makes sure the user is signed in, then loads projects from the Map2Plan API and keeps both the
 * full list and a date-filtered view of it. SetFilter recomputes that view and raises
 * ProjectFilterChanged.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Obtalia.Map2Plan.FileUploader.Infrastructure;
using Obtalia.Map2Plan.FileUploader.Models;

namespace Obtalia.Map2Plan.FileUploader.Services;

public class ProjectService
{
    private readonly Map2PlanHttpClient _httpClient;
    private readonly IdentityService _identityService;

    public ProjectFilter ProjectFilter { get; set; } = new ProjectFilter();
    public ObservableCollection<Project> FilteredProjects { get; private set; } = new ObservableCollection<Project>();
    public ObservableCollection<Project> AllProjects { get; set; } = new ObservableCollection<Project>();

    public ProjectService(Map2PlanHttpClient httpClient, IdentityService identityService)
    {
        _httpClient = httpClient;
        _identityService = identityService;
    }

    public event EventHandler<ProjectFilter> ProjectFilterChanged;

    public async Task LoadData()
    {
        await _identityService.Login();

        var projects = await _httpClient.GetProjects();

        AllProjects = new ObservableCollection<Project>(projects);
        // Both collections are replaced rather than updated, so bindings must re-read these
        // properties after LoadData or SetFilter.
        FilteredProjects = new ObservableCollection<Project>(GetFilteredProjects(ProjectFilter ?? new ProjectFilter()));
    }

    public void SetFilter(ProjectFilter projectFilter)
    {
        ProjectFilter = projectFilter;
        FilteredProjects = new ObservableCollection<Project>(GetFilteredProjects(projectFilter));

        ProjectFilterChanged?.Invoke(this, projectFilter);
    }

    /// <summary>
    /// Compares calendar dates only: with a range from the 1st to the 31st, a project from the 5th
    /// to the 20th stays, and one ending on the next month's 2nd is dropped.
    /// </summary>
    private IEnumerable<Project> GetFilteredProjects(ProjectFilter projectFilter) => AllProjects
        .Where(p => p.StartDate.Date >= projectFilter.DateFrom.Date)
        .Where(p => p.EndDate.Date <= projectFilter.DateTo.Date);
}
