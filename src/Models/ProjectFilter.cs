/*
 * Date range for filtering projects; the parameterless form runs from midnight today one year back
 * to midnight today one year ahead.
 */
using System;

namespace Obtalia.Map2Plan.FileUploader.Models;

public class ProjectFilter
{
    public ProjectFilter() : this(DateTime.Today.AddYears(-1), DateTime.Today.AddYears(1))
    {
    }

    public ProjectFilter(DateTime dateFrom, DateTime dateTo)
    {
        DateFrom = dateFrom;
        DateTo = dateTo;
    }

    public DateTime DateFrom { get; set; }
    public DateTime DateTo { get; set; }
}
