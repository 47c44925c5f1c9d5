/*
 * Pairs a UPS unique identifier with a new name for it.
 */
namespace Lorlara.PowerAssist.Contracts.Data.Requests;

public class UpdateUpsNameRequest
{
    public string? UpsUniqueIdentifier { get; set; }
    public string? Name { get; set; }
}
