/*
 * Shape of a file-creation result: the entry's id, upload URLs for the file and its three
 * thumbnail sizes, storage details and the assigned project.
 */
using System;

namespace Obtalia.Map2Plan.FileUploader.Models;

public class PostStorageNodeResultModel
{
    public string Id { get; set; }
    public string Host { get; set; }
    public string Token { get; set; }
    public string Container { get; set; }
    public string DownloadUrl { get; set; }
    public string UploadUrl { get; set; }
    public string MimeType { get; set; }
    public string ThumbnailSmallUploadUrl { get; set; }
    public string ThumbnailMediumUploadUrl { get; set; }
    public string ThumbnailLargeUploadUrl { get; set; }
    public Guid? ProjectId { get; set; }
}
