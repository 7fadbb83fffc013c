/*
 * Unit tests of rules that need no server: reading degree-minute-second text, choosing the EXIF
 * date and GPS values, and turning error responses into exceptions.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Obtalia.Map2Plan.FileUploader.Configuration;
using Obtalia.Map2Plan.FileUploader.Infrastructure;
using Obtalia.Map2Plan.FileUploader.Models;
using Obtalia.Map2Plan.FileUploader.Util;
using MetadataExtractor;
using MetadataExtractor.Formats.Exif;
using Xunit;

namespace Obtalia.Map2Plan.FileUploader.Tests;

public class RuleTests
{
    /// <summary>
    /// Worked case: N 48° 30' 36" gives 48 + 30/60 + 36/3600 = 48.51, and S makes the result
    /// negative; 3,6 with a decimal comma adds 0.001 to 9.25; text with degrees only, or an empty
    /// string, gives 0.
    /// </summary>
    [Theory]
    [InlineData("S 48° 30' 0\"", -48.5)]
    [InlineData("N 48° 30' 36\"", 48.51)]
    [InlineData("E 9° 15' 3,6\"", 9.251)]
    [InlineData("N 48°", 0)]
    [InlineData("", 0)]
    public void DmsToDecimalSignsSouthAndWestAndReadsDecimalCommas(string dms, double expected)
    {
        Assert.Equal(expected, CoordinateConversion.DmsToDecimal(dms), 6);
    }

    [Fact]
    public void ExifConversionPrefersTheOriginalDateAndReadsNoGpsAsNull()
    {
        // Both keys are present, and the original date must win over DateTime.
        var metaData = new Dictionary<string, object>
        {
            ["DateTime"] = "2020-01-01 08:00:00", ["DateTimeOriginal"] = "2024-05-10 10:00:00"
        };

        Assert.Equal(new DateTime(2024, 5, 10, 10, 0, 0), ExifConversion.TryParseDate(metaData)?.DateTime);
        // Null tags give three nulls; a directory with only an altitude of 3125/10 gives 312.5
        // first and null for the other two.
        Assert.Equal((null, null, null), ExifConversion.ReadGps(null));
        var altitudeOnly = new GpsDirectory();
        altitudeOnly.Set(GpsDirectory.TagAltitude, new Rational(3125, 10));
        Assert.Equal((312.5, null, null), ExifConversion.ReadGps(altitudeOnly.Tags));
    }

    [Theory]
    [InlineData(HttpStatusCode.Conflict, "{\"errors\":[{\"code\":\"FileDuplicateException\"}]}", "FileDuplicateException")]
    [InlineData(HttpStatusCode.Unauthorized, "", "Unauthorized")]
    public async Task ReadResponseThrowsTheErrorCode(HttpStatusCode status, string body, string message)
    {
        var client = new Map2PlanHttpClient(new HttpClient(), null, new AppConfig { Map2PlanApiUrl = "http://localhost" });
        var response = new HttpResponseMessage(status) { Content = new StringContent(body) };

        // A conflict body's first error code becomes the message; an empty body falls back to the
        // status name.
        var exception = await Assert.ThrowsAsync<Exception>(() => client.ReadResponse<OData<bool>>(response));

        Assert.Equal(message, exception.Message);
    }
}
