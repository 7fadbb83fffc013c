/*
 * Deserialization wrapper for OData responses: context metadata plus a typed value payload.
 */
using Newtonsoft.Json;

namespace Obtalia.Map2Plan.FileUploader.Models;

public class OData<T>
{
    [JsonProperty("@odata.context")] public string context { get; set; }

    [JsonProperty("value")] public T value { get; set; }
}
