/*
 * Upload states of a queued file; Queued, being zero, is the default.
 */
namespace Obtalia.Map2Plan.FileUploader.Models;

public enum UploadStatus
{
    Queued,
    Uploading,
    Completed,
    Failed,
    Duplicate,
    NotAssignable
}
