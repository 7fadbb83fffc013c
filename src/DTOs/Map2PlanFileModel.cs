/*
 * Data shape for one file record: id, name, size and MIME type, latitude and longitude, optional
 * altitudes, flight and gimbal angles and image size, free-form metadata text and an optional
 * recording time.
 */
using System;

namespace Obtalia.Map2Plan.FileUploader.DTOs;

public class Map2PlanFileModel
{
    public Guid Id { get; set; }
    public string Name { get; set; }
    public double Latitude { get; set; }
    public double Longitude { get; set; }
    public long ContentLength { get; set; }
    public string MimeType { get; set; }
    public double? AbsoluteAltitude { get; set; }
    public double? RelativeAltitude { get; set; }
    public double? FlightPitchDegree { get; set; }
    public double? FlightYawDegree { get; set; }
    public double? GimbalPitchDegree { get; set; }
    public double? GimbalYawDegree { get; set; }
    public int? ImageWidth { get; set; }
    public int? ImageHeight { get; set; }
    public string MetaData { get; set; }
    public DateTimeOffset? RecordedDate { get; set; }
}
