/*
 * A project as the API lists it, with start and end dates.
 */
using System;

namespace Obtalia.Map2Plan.FileUploader.Models;

public class Project
{
    public Guid Id { get; set; }
    public string Name { get; set; }
    public DateTime StartDate { get; set; }
    public DateTime EndDate { get; set; }
}
