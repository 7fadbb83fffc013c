/*
 * An entry in the tools list the API returns.
 */
namespace Obtalia.Map2Plan.FileUploader.Models;

public class ToolsModel
{
    public string Name { get; set; }
    public string Section { get; set; }
    public string Version { get; set; }
    public string Url { get; set; }
}
