/*
 * Builds an upload record for a queued local file and maps it to the transfer DTO. Create copies
 * the queue entry's identity fields and assigns a fresh Guid. For non-image MIME types it stops
 * there. For images it reads the embedded metadata, stores it as JSON, and fills in dimensions,
 * pose, position and capture date. Each pose and position field takes the DJI XMP value first,
 * then the makernote or EXIF GPS value, and otherwise keeps its prior value. ToDto later copies
 * the collected fields into the DTO.
 */
using System;
using System.Linq;
using System.Text.Json;
using Obtalia.Map2Plan.FileUploader.DTOs;
using Obtalia.Map2Plan.FileUploader.Util;
using MetadataExtractor;
using MetadataExtractor.Formats.Exif;
using MetadataExtractor.Formats.Exif.Makernotes;
using MetadataExtractor.Formats.Jpeg;
using MetadataExtractor.Formats.Xmp;
using Serilog;
using XmpCore;

namespace Obtalia.Map2Plan.FileUploader.Models;

public class FileModel
{
    public Guid Id { get; init; }
    public string Name { get; init; }
    public string LocalFilePath { get; init; }
    public long ContentLength { get; init; }
    public Guid? ProjectId { get; init; }
    public string MimeType { get; init; }
    public double Latitude { get; set; }
    public double Longitude { get; set; }
    public double? AbsoluteAltitude { get; set; }
    public double? RelativeAltitude { get; set; }
    public double? GimbalYawDegree { get; set; }
    public double? GimbalPitchDegree { get; set; }
    public double? FlightPitchDegree { get; set; }
    public double? FlightYawDegree { get; set; }
    public int? ImageWidth { get; set; }
    public int? ImageHeight { get; set; }
    public string MetaData { get; set; }
    public DateTimeOffset? RecordedDate { get; set; }

    public static FileModel Create(QueueFile queueFile)
    {
        // The check is a case-sensitive substring test, so "image/jpeg" takes the metadata path,
        // while anything without "image" returns here with only identity fields and zero
        // coordinates.
        if (!queueFile.MimeType.Contains("image"))
            return new FileModel
            {
                Id = Guid.NewGuid(),
                Name = queueFile.Name,
                LocalFilePath = queueFile.LocalFilePath,
                ProjectId = queueFile.ProjectId,
                ContentLength = queueFile.ContentLength,
                MimeType = queueFile.MimeType
            };

        var model = new FileModel
        {
            Id = Guid.NewGuid(),
            Name = queueFile.Name,
            LocalFilePath = queueFile.LocalFilePath,
            ProjectId = queueFile.ProjectId,
            ContentLength = queueFile.ContentLength,
            MimeType = queueFile.MimeType,
            Latitude = 0.0,
            Longitude = 0.0
        };
        // Any exception during extraction is logged and swallowed, and the model is still returned
        // with whatever fields were assigned before the failure; for example, a read error leaves
        // MetaData and RecordedDate null.
        try
        {
            var directories = ImageMetadataReader.ReadMetadata(queueFile.LocalFilePath);
            var convertedEntries = ExifConversion.ConvertToModelMetaData(directories);
            model.MetaData = JsonSerializer.Serialize(convertedEntries);

            // Only the first directory of each kind is used, while XMP properties from all XMP
            // directories are flattened into one list.
            var jpegDirectory = directories.OfType<JpegDirectory>()
                .FirstOrDefault();
            var gpsTagEntries = directories.OfType<GpsDirectory>().Select(x => x.Tags).FirstOrDefault();
            var cameraTagEntries = directories.OfType<DjiMakernoteDirectory>().Select(x => x.Tags).FirstOrDefault();
            var xmpPropertyInfos = directories.OfType<XmpDirectory>().SelectMany(x => x.XmpMeta?.Properties)
                .Where(x => x != null).ToList();
            var gpsLocation = ExifConversion.ReadGps(gpsTagEntries);
            if (jpegDirectory != null)
            {
                model.ImageHeight = jpegDirectory.GetImageHeight();
                model.ImageWidth = jpegDirectory.GetImageWidth();
            }

            // Altitude order is XMP AbsoluteAltitude, else the GPS altitude, else the existing
            // value, which is still null at this point.
            model.AbsoluteAltitude =
                ExifConversion.ReadDouble(xmpPropertyInfos, "drone-dji:AbsoluteAltitude") ??
                gpsLocation.altitude ?? model.AbsoluteAltitude;
            model.RelativeAltitude =
                ExifConversion.ReadDouble(xmpPropertyInfos, "drone-dji:RelativeAltitude") ??
                model.RelativeAltitude;
            // Example: with no drone-dji:GimbalYawDegree in XMP but a "Camera Yaw" makernote tag,
            // that tag's value is used; with neither, the field stays null.
            model.GimbalYawDegree = ExifConversion.ReadDouble(xmpPropertyInfos, "drone-dji:GimbalYawDegree") ??
                                    ExifConversion.ReadDouble(cameraTagEntries, "Camera Yaw") ??
                                    model.GimbalYawDegree;
            model.GimbalPitchDegree =
                ExifConversion.ReadDouble(xmpPropertyInfos, "drone-dji:GimbalPitchDegree") ??
                ExifConversion.ReadDouble(cameraTagEntries, "Camera Pitch") ??
                model.GimbalPitchDegree;
            model.FlightYawDegree = ExifConversion.ReadDouble(xmpPropertyInfos, "drone-dji:FlightYawDegree") ??
                                    ExifConversion.ReadDouble(cameraTagEntries, "Aircraft Yaw") ??
                                    model.FlightYawDegree;
            model.FlightPitchDegree =
                ExifConversion.ReadDouble(xmpPropertyInfos, "drone-dji:FlightPitchDegree") ??
                ExifConversion.ReadDouble(cameraTagEntries, "Aircraft Pitch") ??
                model.FlightPitchDegree;
            // Coordinates stay 0.0 when neither XMP nor the GPS directory yields a value, because
            // the model was initialised with zeros.
            model.Latitude = ExifConversion.ReadDouble(xmpPropertyInfos, "drone-dji:GPSLatitude") ??
                             gpsLocation.latitude ?? model.Latitude;
            model.Longitude = ExifConversion.ReadDouble(xmpPropertyInfos, "drone-dji:GPSLongitude") ??
                              gpsLocation.longitude ?? model.Longitude;
            // When no date can be parsed from the converted entries, the current local time is
            // stored instead of null.
            model.RecordedDate = ExifConversion.TryParseDate(convertedEntries) ?? DateTimeOffset.Now;
        }
        catch (Exception e)
        {
            Log.Error(e.Message);
        }

        return model;
    }

    /// <summary>
    /// Copies every collected field except LocalFilePath and ProjectId, which are not part of the
    /// DTO mapping.
    /// </summary>
    public Map2PlanFileModel ToDto()
    {
        return new Map2PlanFileModel
        {
            Id = Id,
            Name = Name,
            Latitude = Latitude,
            Longitude = Longitude,
            ContentLength = ContentLength,
            MimeType = MimeType,
            AbsoluteAltitude = AbsoluteAltitude,
            RelativeAltitude = RelativeAltitude,
            FlightPitchDegree = FlightPitchDegree,
            FlightYawDegree = FlightYawDegree,
            GimbalPitchDegree = GimbalPitchDegree,
            GimbalYawDegree = GimbalYawDegree,
            ImageWidth = ImageWidth,
            ImageHeight = ImageHeight,
            MetaData = MetaData,
            RecordedDate = RecordedDate
        };
    }
}
