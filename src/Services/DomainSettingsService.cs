/*
 * Thin wrapper that forwards the media-sync access check to Map2PlanHttpClient and returns its
 * result unchanged.
 */
using System.Threading.Tasks;
using Obtalia.Map2Plan.FileUploader.Infrastructure;

namespace Obtalia.Map2Plan.FileUploader.Services;

public class DomainSettingsService
{
    private readonly Map2PlanHttpClient _httpClient;

    public DomainSettingsService(Map2PlanHttpClient httpClient)
    {
        _httpClient = httpClient;
    }

    public async Task<bool> HasMediaSyncAccess()
    {
        return await _httpClient.HasMediaSyncAccess();
    }
}
