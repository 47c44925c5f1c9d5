/*
 * Maps the lowercase JSON keys major, minor and build to integer firmware version parts.
 */
using System.Text.Json.Serialization;

namespace Lorlara.PowerAssist.Contracts.Data.Responses;

public class FirmwareVersionResponse
{
    [JsonPropertyName("major")]
    public int Major { get; set; }

    [JsonPropertyName("minor")]
    public int Minor { get; set; }

    [JsonPropertyName("build")]
    public int Build { get; set; }
}
