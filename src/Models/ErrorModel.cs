/*
 * One error entry: a code, a message and arbitrary extra data.
 */
namespace Obtalia.Map2Plan.FileUploader.Models;

public class ErrorModel
{
    public string Code { get; set; }
    public string Error { get; set; }
    public object Data { get; set; }
}
