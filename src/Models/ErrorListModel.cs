/*
 * Holds a list of error entries under a lowercase errors property.
 */
using System.Collections.Generic;

namespace Obtalia.Map2Plan.FileUploader.Models;

public class ErrorListModel
{
    public List<ErrorModel> errors { get; set; }
}
