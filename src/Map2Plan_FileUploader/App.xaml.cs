/*
 * Wires the app together at startup. It reads appsettings.json from the app's base directory into
 * AppConfig and builds one HttpClient, one identity service and one API client. It shares them
 * among the services and the filter window handed to MainWindow, then shows that window.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using Obtalia.Map2Plan.FileUploader.Configuration;
using Obtalia.Map2Plan.FileUploader.Infrastructure;
using Obtalia.Map2Plan.FileUploader.Services;

namespace Obtalia.Map2Plan.FileUploader
{
	public partial class App
	{
		private void App_OnStartup(object sender, StartupEventArgs e)
		{
			// System.Text.Json matches names case-sensitively by default, so the JSON keys must
			// match AppConfig's property names exactly.
			var appConfig = JsonSerializer.Deserialize<AppConfig>(
				File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "appsettings.json")));
			var httpClient = new HttpClient();
			var identityService = new IdentityService(appConfig);
			var map2PlanHttpClient = new Map2PlanHttpClient(httpClient, identityService, appConfig);
			var projectService = new ProjectService(map2PlanHttpClient, identityService);
			var storageService = new StorageService(httpClient, map2PlanHttpClient);

			new MainWindow(
				new ToolsService(map2PlanHttpClient),
				new DomainSettingsService(map2PlanHttpClient),
				projectService,
				new UploadQueueService(storageService, map2PlanHttpClient),
				identityService,
				new ProjectFilterWindow(projectService)).Show();
		}
	}
}
