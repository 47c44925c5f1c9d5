/*
 * Treats two UPS device records as equal when their UpsUniqueIdentifier values match ignoring
 * case; two nulls are equal, one null is not.
 */
namespace Lorlara.PowerAssist.Contracts.Data.Comparers;

public class UpsDeviceInformationComparer : IEqualityComparer<UpsDeviceInformation>
{
    public bool Equals(UpsDeviceInformation? x, UpsDeviceInformation? y)
    {
        if (x == null && y == null)
        {
            return true;
        }

        if (x != null && y == null)
        {
            return false;
        }

        return x != null && string.Equals(x.UpsUniqueIdentifier, y.UpsUniqueIdentifier,
            StringComparison.OrdinalIgnoreCase);
    }

    public int GetHashCode(UpsDeviceInformation obj)
    {
        // Hashes with the same case-insensitive comparer and treats a null identifier as empty, so
        // equal records share a hash.
        return StringComparer.OrdinalIgnoreCase.GetHashCode(obj.UpsUniqueIdentifier ?? string.Empty);
    }
}
