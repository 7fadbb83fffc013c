/*
 * The three thumbnail sizes, one per thumbnail upload URL.
 */
namespace Obtalia.Map2Plan.FileUploader.Models;

public enum ThumbnailSize
{
    Small,
    Medium,
    Large
}
