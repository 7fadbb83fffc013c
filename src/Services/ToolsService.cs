/*
 * Finds the newest published File Uploader release that is newer than the running assembly. Tools
 * are filtered by exact name and section and sorted by version in descending order, and the first
 * one above the current version is returned, or null if there is none.
 */
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Obtalia.Map2Plan.FileUploader.Infrastructure;
using Obtalia.Map2Plan.FileUploader.Models;

namespace Obtalia.Map2Plan.FileUploader.Services;

public class ToolsService
{
    private readonly Map2PlanHttpClient _httpClient;

    public ToolsService(Map2PlanHttpClient httpClient)
    {
        _httpClient = httpClient;
    }

    public async Task<ToolsModel> GetNewestToolsModel()
    {
        var tools = (await _httpClient.GetTools()).Where(x => x.Name.Equals("File Uploader") && x.Section.Equals("FileUploader"));
        var currentVersion = Assembly.GetExecutingAssembly().GetName().Version;
        return tools.OrderByDescending(x => System.Version.TryParse(x.Version, out var version) ? version : null).FirstOrDefault(x => System.Version.Parse(x.Version) > currentVersion);
    }
}
