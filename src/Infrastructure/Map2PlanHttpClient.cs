/*
 * Calls the Map2Plan REST API. Every request goes through Send, which first awaits the identity
 * service's Login, then sets its AccessToken as a Bearer header and serializes any body to JSON
 * with Newtonsoft.Json. The project, tool and domain-settings reads pass the response to
 * ReadResponse, which throws on a non-success status and otherwise deserializes the JSON.
 * CreateFile, Validate and DeleteFileEntry hand back the response itself for the caller to
 * inspect.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Obtalia.Map2Plan.FileUploader.Configuration;
using Obtalia.Map2Plan.FileUploader.Models;
using Obtalia.Map2Plan.FileUploader.Services;

namespace Obtalia.Map2Plan.FileUploader.Infrastructure;

public class Map2PlanHttpClient
{
    private readonly HttpClient _httpClient;
    private readonly IdentityService _identityService;
    private readonly string _apiUrl;

    public Map2PlanHttpClient(HttpClient httpClient, IdentityService identityService, AppConfig appConfig)
    {
        _httpClient = httpClient;
        _identityService = identityService;
        _apiUrl = appConfig.Map2PlanApiUrl.TrimEnd('/');
    }

    public async Task<bool> HasMediaSyncAccess()
    {
        var domainSettings = await ReadResponse<DomainSettingsModel>(await Send(HttpMethod.Get, "domainsettings"));
        return domainSettings.AutomaticFileProjectAssignment;
    }

    public async Task<IEnumerable<Project>> GetProjects() =>
        (await ReadResponse<OData<List<Project>>>(await Send(HttpMethod.Get, "projects"))).value;

    public async Task<IEnumerable<ToolsModel>> GetTools() =>
        (await ReadResponse<OData<List<ToolsModel>>>(await Send(HttpMethod.Get, "tools"))).value;

    public Task<HttpResponseMessage> CreateFile(Guid? projectId, FileModel fileModel) =>
        Send(HttpMethod.Post, projectId.HasValue ? $"projects/{projectId}/files" : "files", fileModel.ToDto());

    public async Task<HttpResponseMessage> Validate(Guid projectId, Guid fileId, string md5Base64)
    {
        var response = await Send(HttpMethod.Get,
            $"projects/{projectId}/files/{fileId}/validate?md5={Uri.EscapeDataString(md5Base64)}");
        // A non-success status yields null instead of an exception, so callers must test for null.
        return response.IsSuccessStatusCode ? response : null;
    }

    public Task<HttpResponseMessage> DeleteFileEntry(string id) => Send(HttpMethod.Delete, $"files/{id}");

    public async Task<T> ReadResponse<T>(HttpResponseMessage response)
    {
        var content = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
            throw new Exception(JsonConvert.DeserializeObject<ErrorListModel>(content)?.errors?.FirstOrDefault()?.Code
                                ?? response.StatusCode.ToString());

        return JsonConvert.DeserializeObject<T>(content);
    }

    private async Task<HttpResponseMessage> Send(HttpMethod method, string path, object body = null)
    {
        await _identityService.Login();

        var request = new HttpRequestMessage(method, $"{_apiUrl}/{path}");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _identityService.AccessToken);
        if (body != null)
            request.Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");

        return await _httpClient.SendAsync(request);
    }
}
