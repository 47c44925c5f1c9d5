/*
 * Keeps a list of per-UPS monitoring contexts and reconciles it with a newly collected list. Merge
 * drops contexts whose identifier is absent from the incoming list, copies current device
 * information onto matching ones, builds new contexts from the configuration for unseen
 * identifiers, then refills the same list instance. IsMerging is true only while Merge runs. The
 * constructor calls Reset so the list starts empty rather than null.
 */
using Lorlara.PowerAssist.Configuration.Data;
using System.Collections.Generic;
using System.Linq;

namespace Lorlara.PowerAssist.MonitoringService.Monitoring.Data
{
    #nullable enable
    public class UpsDataCollection
    {
        public bool IsMerging { get; set; }
        public List<UpsMonitoringContext>? UpsMonitoringContexts { get; set; }
        public void Merge(List<UpsMonitoringContext> mergeFrom, ConfigurationData configurationData)
        {
            try
            {
                IsMerging = true;
                // Relies on Reset having created the list; if the property was later set to null
                // this throws NullReferenceException.
                if (UpsMonitoringContexts!.Count == 0)
                {
                    // On first fill the incoming objects themselves are stored, not new contexts
                    // built from configurationData.
                    UpsMonitoringContexts.AddRange(mergeFrom);
                }
                else
                {
                    List<UpsMonitoringContext> notinMasterList = new();
                    UpsMonitoringContexts.ForEach(mc =>
                    {
                        if (!mergeFrom.Any(rd => rd.UpsUniqueIdentifier == mc.UpsUniqueIdentifier))
                        {
                            notinMasterList.Add(mc);
                        }
                    });

                    UpsMonitoringContextComparer comparer = new();
                    // The comparer's equality decides which stale contexts are removed; existing
                    // objects are kept, so their other state survives.
                    List<UpsMonitoringContext> combined = UpsMonitoringContexts.Except(notinMasterList, comparer).ToList();
                    
                    foreach (UpsMonitoringContext mergeDevice in mergeFrom)
                    {
                        bool updated = false;
                        // Only the first match is updated because of the break.
                        foreach (UpsMonitoringContext? updateDevice in combined.Where(t => mergeDevice.UpsUniqueIdentifier == t.UpsUniqueIdentifier))
                        {
                            updateDevice.CurrentDeviceInformation = mergeDevice.CurrentDeviceInformation!;
                            updated = true;
                            break;
                        }
                        if (!updated)
                        {
                            combined.Add(
                                new UpsMonitoringContext(mergeDevice.UpsUniqueIdentifier, configurationData)
                                {
                                    CurrentDeviceInformation = mergeDevice.CurrentDeviceInformation
                                }
                            );
                        }
                    }
                    // Clearing and refilling keeps the same list object for other holders.
                    // Example: existing A,B and incoming B,C give B (updated) then new C.
                    UpsMonitoringContexts.Clear();
                    UpsMonitoringContexts.AddRange(combined);
                }
                IsMerging = false;
            }
            catch
            {
                // Clears the flag so a failed merge does not leave it stuck at true.
                IsMerging = false;
                throw;
            }
        }
        public void Reset()
        {
            if (UpsMonitoringContexts is null)
            {
                UpsMonitoringContexts = new List<UpsMonitoringContext>();
            }
            else
            {
                UpsMonitoringContexts!.Clear();
            }

        }
        public UpsDataCollection()
        {
            Reset();
        }
    }
    #nullable disable
}
