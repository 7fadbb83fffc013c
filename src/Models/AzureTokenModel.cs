namespace Obtalia.Map2Plan.FileUploader.Models;

public class AzureTokenModel
{
    public string Id { get; set; }
    public string Host { get; set; }
    public string Token { get; set; }
    public string Container { get; set; }
    public string DownloadUrl { get; set; }
}
