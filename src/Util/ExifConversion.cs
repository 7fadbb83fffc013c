/*
 * Turns MetadataExtractor directories and XMP properties into plain values. ConvertToModelMetaData
 * flattens all tags into a dictionary keyed by compacted tag names, and TryParseDate searches that
 * dictionary for a capture date. ReadGps and ReadDouble pull single numbers out of tag lists,
 * handing GPS coordinates to CoordinateConversion.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using MetadataExtractor;
using MetadataExtractor.Formats.Jpeg;
using XmpCore;

namespace Obtalia.Map2Plan.FileUploader.Util;

public static class ExifConversion
{
    private static readonly string[] IgnoredTags = { "Windows XP Comment", "Windows XP Keywords" };

    public static Dictionary<string, object> ConvertToModelMetaData(IReadOnlyList<Directory> directories)
    {
        var metaData = new Dictionary<string, object>();

        foreach (var directory in directories)
        {
            foreach (var tag in directory.Tags)
            {
                if (IgnoredTags.Any(tag.Name.Contains)) continue;

                var key = FormatTagName(tag.Name);

                // When several directories yield the same key, the first value is kept.
                if (!metaData.ContainsKey(key))
                {
                    metaData.Add(key, FormatValue(directory, tag));
                }
            }
        }

        return metaData;
    }

    /// <summary>
    /// The fragments are tried in order and matched as case-insensitive substrings, so DateTime
    /// also matches DateTimeOriginal. The first value that DateTimeOffset.TryParse accepts in the
    /// current culture wins; if none is accepted, the result is null.
    /// </summary>
    public static DateTimeOffset? TryParseDate(Dictionary<string, object> dictionary) =>
        new[] { "DateTimeOriginal", "DateTime", "DateTimeDigitized" }
            .SelectMany(s => dictionary.Where(x => x.Key.Contains(s, StringComparison.InvariantCultureIgnoreCase))
                .Select(x => x.Value?.ToString()))
            .Where(x => x != null)
            .Select(s => DateTimeOffset.TryParse(s, out var date) ? date : default(DateTimeOffset?))
            .FirstOrDefault(x => x.HasValue);

    public static (double? altitude, double? longitude, double? latitude) ReadGps(IReadOnlyList<Tag> tags)
    {
        if (tags == null)
        {
            return (null, null, null);
        }
        
        var latRef = tags.FirstOrDefault(x => x.Name == "GPS Latitude Ref")?.Description;
        var latDms = tags.FirstOrDefault(x => x.Name == "GPS Latitude")?.Description;
        var lngRef = tags.FirstOrDefault(x => x.Name == "GPS Longitude Ref")?.Description;
        var lngDms = tags.FirstOrDefault(x => x.Name == "GPS Longitude")?.Description;

        double? altitude = tags
            .Where(x => x.Name == "GPS Altitude" && !string.IsNullOrWhiteSpace(x.Description))
            .Select(x => ToDouble(Regex.Match(x.Description!, @"\d+([.,]\d+)?").Groups[0].Value))
            .FirstOrDefault();
        
        // If the ref tag is missing and the DMS description has three parts, DmsToDecimal sees too
        // few parts and returns 0.
        double? latitude = latDms == null ? null : CoordinateConversion.DmsToDecimal(latRef + " " + latDms);
        double? longitude = lngDms == null ? null : CoordinateConversion.DmsToDecimal(lngRef + " " + lngDms);

        return (altitude, longitude, latitude);
    }

    public static double? ReadDouble(IEnumerable<IXmpPropertyInfo> xmpDirectoryProperties, string name) =>
        xmpDirectoryProperties?
            .Where(x => x?.Path?.Equals(name, StringComparison.InvariantCultureIgnoreCase) ?? false)
            .Select(x => ToDouble(x?.Value))
            .FirstOrDefault();

    public static double? ReadDouble(IEnumerable<Tag> tags, string name) =>
        tags?
            .Where(x => (x.Name?.Equals(name, StringComparison.InvariantCultureIgnoreCase) ?? false) &&
                        !string.IsNullOrWhiteSpace(x.Description))
            .Select(x => ToDouble(x.Description))
            .FirstOrDefault();

    private static double? ToDouble(string input)
    {
        if (string.IsNullOrWhiteSpace(input)) return null;

        // Commas count as decimal points, and text that is still not a number throws
        // FormatException.
        return Convert.ToDouble(input.Replace(',', '.'), CultureInfo.InvariantCulture);
    }
    
    private static string FormatTagName(string tagName)
    {
        // The class is a range from space to slash, so spaces, hyphens, dots and similar marks are
        // stripped: "Date/Time Original" becomes DateTimeOriginal.
        Regex regex = new Regex(@"[ -\/]");
        return regex.Replace(tagName, "");
    }
    
    private static object FormatValue(Directory directory, Tag tag)
    {
        var value = directory.GetObject(tag.Type);

        // Rationals become doubles and arrays use the tag description. Strings that
        // MetadataExtractor reads as dates become local DateTime values, and a null result falls
        // back to the description.
        value = value switch
        {
            JpegComponent => value.ToString(),
            MetadataExtractor.Rational => directory.GetDouble(tag.Type),
            Array => tag.Description,
            MetadataExtractor.StringValue =>
                directory.TryGetDateTime(tag.Type, out var date)
                    ? DateTime.SpecifyKind(date, DateTimeKind.Local)
                    : value.ToString(),
            _ => value
        };

        return value ?? tag.Description;
    }
}
