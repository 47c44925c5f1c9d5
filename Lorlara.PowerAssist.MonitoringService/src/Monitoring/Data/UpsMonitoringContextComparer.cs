/*
 * Treats two UPS monitoring contexts as equal when their unique identifiers match ignoring case.
 * Hash codes use the same case-insensitive rule, so hashed sets and dictionaries agree with
 * Equals.
 */
using System;
using System.Collections.Generic;

namespace Lorlara.PowerAssist.MonitoringService.Monitoring.Data
{
    public class UpsMonitoringContextComparer : IEqualityComparer<UpsMonitoringContext>
    {
        public bool Equals(UpsMonitoringContext x, UpsMonitoringContext y)
        {
            // Two nulls are equal, and a null never equals a non-null.
            if (x == null && y == null)
            {
                return true;
            }
            if (x != null && y == null)
            {
                return false;
            }
            if (x == null && y != null)
            {
                return false;
            }
            if (x != null)
                return String.Equals(x.UpsUniqueIdentifier, y.UpsUniqueIdentifier, StringComparison.OrdinalIgnoreCase);

            return false;
        }

        public int GetHashCode(UpsMonitoringContext obj)
        {
            return StringComparer.OrdinalIgnoreCase.GetHashCode(obj.UpsUniqueIdentifier);
        }
    }
}
