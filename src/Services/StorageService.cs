/*
 * Transfers a local file and its image thumbnails to upload URLs, then has the server confirm the
 * upload. UploadFile sends the main file first, with progress reporting. For image MIME types it
 * then generates and sends each thumbnail size whose URL is present. Finally it asks the server to
 * validate a hash of the local file. Upload uses the Azure Blob SDK for URLs containing
 * core.windows.net and a plain HTTP PUT otherwise. Any failure removes the server-side file entry
 * and reports false.
 */
using Azure.Storage.Blobs;
using Azure.Storage.Blobs.Models;
using System;
using Obtalia.Map2Plan.FileUploader.Infrastructure;
using Obtalia.Map2Plan.FileUploader.Models;
using Obtalia.Map2Plan.FileUploader.Util;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Serilog;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace Obtalia.Map2Plan.FileUploader.Services;

public class StorageService
{
    /// <summary>
    /// A folder named ObtaLiaUploader under the system temp path, joined with a backslash;
    /// thumbnails are written here and deleted after their upload.
    /// </summary>
    private readonly string _thumbnailTempFolder =
        Path.Combine($"{Path.GetTempPath()}\\ObtaLiaUploader");

    private readonly HttpClient _httpClient;
    private readonly Map2PlanHttpClient _map2PlanHttpClient;

    public StorageService(HttpClient httpClient, Map2PlanHttpClient map2PlanHttpClient)
    {
        _httpClient = httpClient;
        _map2PlanHttpClient = map2PlanHttpClient;
    }

    public async Task<bool> UploadFile(FileModel fileModel, PostStorageNodeResultModel uploadModel,
        Action<long> uploadProgressHandler, CancellationToken cancellationToken)
    {
        try
        {
            await Upload(uploadModel.UploadUrl, fileModel.LocalFilePath, cancellationToken, uploadProgressHandler);

            if (uploadModel.MimeType.Contains("image"))
            {
                if (uploadModel.ThumbnailSmallUploadUrl != null)
                    await UploadThumbnail(uploadModel.ThumbnailSmallUploadUrl, fileModel.LocalFilePath,
                        ThumbnailSize.Small, cancellationToken);
                if (uploadModel.ThumbnailMediumUploadUrl != null)
                    await UploadThumbnail(uploadModel.ThumbnailMediumUploadUrl, fileModel.LocalFilePath,
                        ThumbnailSize.Medium, cancellationToken);
                if (uploadModel.ThumbnailLargeUploadUrl != null)
                    await UploadThumbnail(uploadModel.ThumbnailLargeUploadUrl, fileModel.LocalFilePath,
                        ThumbnailSize.Large, cancellationToken);
            }

            // Returns false when the server gives no response, while a missing project id throws
            // and lands in the catch below.
            return await ValidateUpload(fileModel, uploadModel.ProjectId);
        }
        catch (Exception e)
        {
            Log.Error(e.Message);
            // The entry is deleted on any failure, including a thumbnail or validation error after
            // the main file was already uploaded.
            await _map2PlanHttpClient.DeleteFileEntry(uploadModel.Id);
            return false;
        }
    }

    private async Task UploadThumbnail(string uploadUri, string originalFilePath, ThumbnailSize size,
        CancellationToken cancellationToken)
    {
        if (!Directory.Exists(_thumbnailTempFolder)) Directory.CreateDirectory(_thumbnailTempFolder);

        var fileInfo = new FileInfo(originalFilePath);
        var prefix = size.ToString();
        // The regex keeps printable ASCII and Latin-1 characters, and the IsAscii filter then
        // drops the Latin-1 ones, so "Ärger 1.jpg" becomes "rger 1.jpg" and the small thumbnail is
        // named "Small-Thumbnail-rger 1.jpg".
        var name = string.Join("", Regex.Replace(fileInfo.Name, @"[^\u0020-\u007E\u00A0-\u00FF]+", string.Empty).Where(char.IsAscii));
        var fileName = $"{prefix}-Thumbnail-{name}";
        var outputPath = Path.Combine(_thumbnailTempFolder, fileName);
        await ThumbnailGenerator.CreateThumbnail(size, originalFilePath, ThumbnailGenerator.DefaultQuality, outputPath);

        await Upload(uploadUri, outputPath, cancellationToken);

        File.Delete(outputPath);
    }

    private async Task Upload(string uploadUri, string filePath, CancellationToken cancellationToken,
        Action<long> uploadProgressHandler = null)
    {
        // This is a substring test on the whole URL; only the Azure branch uses the file name, for
        // the Content-Disposition header.
        if (uploadUri.Contains("core.windows.net"))
        {
            var fileInfo = new FileInfo(filePath);
            await UploadAzure(uploadUri, fileInfo.Name, filePath, uploadProgressHandler, cancellationToken);
        }
        else
            await UploadMinio(uploadUri, filePath, cancellationToken);
    }

    private async Task<bool> ValidateUpload(FileModel fileModel, Guid? projectId)
    {
        if (!projectId.HasValue)
            throw new ArgumentException("Missing container id");
        // The Base64 hash of the local file is sent with the project and file ids, and the boolean
        // in the server's OData reply is the result.
        var hash = HashGenerator.GetHashBase64(fileModel.LocalFilePath);
        var response = await _map2PlanHttpClient.Validate(projectId.Value, fileModel.Id, hash);

        if (response == null)
            return false;
        var odata = await _map2PlanHttpClient.ReadResponse<OData<bool>>(response);
        return odata.value;
    }

    private async Task UploadMinio(string uploadUri, string path, CancellationToken cancellationToken)
    {
        // Reads the whole file into memory and sends it as a single PUT body, with no progress
        // reporting.
        var bytes = await File.ReadAllBytesAsync(path, cancellationToken);
        await _httpClient.PutAsync(uploadUri, new ByteArrayContent(bytes), cancellationToken);
    }

    private static async Task UploadAzure(string uploadUri, string fileName, string path, Action<long> progress,
        CancellationToken cancellationToken)
    {
        var client = new BlobClient(new Uri(uploadUri));
        var blobHttpHeaders = new BlobHttpHeaders
            { ContentDisposition = $"attachment; filename=\"{fileName}\"" };
        var options = new BlobUploadOptions { HttpHeaders = blobHttpHeaders };
        // Progress is reported only for the main file, because thumbnail uploads pass a null
        // handler.
        if (progress != null) options.ProgressHandler = new Progress<long>(progress);
        await client.UploadAsync(path, options, cancellationToken);
    }
    
}
