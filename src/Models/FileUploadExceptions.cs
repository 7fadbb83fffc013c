/*
 * Names of the two error codes that file creation can report.
 */
namespace Obtalia.Map2Plan.FileUploader.Models;

public enum FileUploadExceptions
{
    FileDuplicateException,
    FileNotInFlightLogsException
}
