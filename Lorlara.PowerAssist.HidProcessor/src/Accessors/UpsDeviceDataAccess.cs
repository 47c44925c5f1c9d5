/*
 * Finds HID devices with the vendor id that expose feature reports, and turns each one into a
 * UpsHidDevice whose report list records where every usage's bits sit inside its feature report
 * buffer. GetDeviceList walks each device's report descriptor, hands out discovery indexes
 * starting at 1, and attaches an override processor matched by trimmed product name. Each device
 * is retried up to retryCount times, and one exception is collected for each device that never
 * succeeds. GetDeviceCount applies the same vendor and feature-length filter as the list.
 * DumpDebugLine writes to the console on Linux and does nothing elsewhere.
 */
using HidSharp;
using HidSharp.Reports;
using Lorlara.PowerAssist.HidProcessor.Data;
using Lorlara.PowerAssist.HidProcessor.Helpers;
using Lorlara.PowerAssist.Contracts.Interfaces;
using System.Runtime.InteropServices;

namespace Lorlara.PowerAssist.HidProcessor.Accessors
{
    public class UpsDeviceDataAccess
    {
        /// <summary>
        /// This is a public static field rather than a const, so it can be changed at runtime.
        /// SerialNumberHelper reads it too, to build its ioreg grep on macOS.
        /// </summary>
        public static int AltariaVendorId = 0x10af;

        public static int GetDeviceCount()
        {
           // Devices whose maximum feature report length is zero are skipped, using the same
           // predicate as GetDeviceList.
           return DeviceList.Local.GetHidDevices(AltariaVendorId).Count(d => d.GetMaxFeatureReportLength() > 0);
        }

        /// <summary>
        /// Errors are reported through exceptions and are not thrown. If retryCount is zero or
        /// less, the retry loop never runs, so the result is empty and no exception is recorded.
        /// </summary>
        public static List<UpsHidDevice> GetDeviceList(Dictionary<string, IUpsHidProcessor> processorLookup, int retryCount, out List<Exception> exceptions)
        {
            exceptions = new List<Exception>();
            try
            {
                List<HidDevice> devices = DeviceList.Local.GetHidDevices(vendorID: AltariaVendorId).Where(d => d.GetMaxFeatureReportLength() > 0).ToList();

                List<UpsHidDevice> upsHidDevices = new List<UpsHidDevice>();

                // The index becomes UpsDiscoveredOrderIdx, and SerialNumberHelper uses it to pick
                // a serial from a model's list on macOS.
                var index = 1;//SystemCoreAttributes will only work on the primary UPS

                foreach (var device in devices)
                {
                    var discoveryAttempts = retryCount;
                    while (discoveryAttempts > 0)
                    {
                        try
                        {
                            // If the constructor throws, the index is not advanced. If a later
                            // step throws and the device is retried, the next attempt gets the
                            // next index, so indexes can have gaps.
                            var upsHidDevice = new UpsHidDevice(index, device);
                            index++;
                            var productName = device.GetProductName().Trim();
                            // The trimmed product name must match a lookup key under the
                            // dictionary's own comparer. If nothing matches, OverrideProcessor
                            // stays null.
                            if (processorLookup.ContainsKey(productName))
                            {
                                upsHidDevice.OverrideProcessor = processorLookup[productName];
                            }
                            // ReSharper disable once UseDeconstruction
                            foreach (var featureReport in device.GetReportDescriptor().FeatureReports)
                            {
                                UpsHidReportItem reportItem = new UpsHidReportItem { Id = featureReport.ReportID, Type = featureReport.ReportType, Length = featureReport.Length };

                                // This is the running bit offset into the report's data, counted
                                // from just after the report id byte.
                                var totalBits = 0;
                                // ReSharper disable once LoopCanBePartlyConvertedToQuery
                                foreach (DataItem dataItem in featureReport.DataItems)
                                {
                                    var ids = dataItem.Usages.GetAllValues().ToList();
                                    if (ids.Count == 0)
                                    {
                                        // A data item with no usages still takes up space in the
                                        // report, so the whole item is skipped over.
                                        totalBits += dataItem.TotalBits;//If there are no usages specified this is a spacer item a specified but not used so no corresponding property
                                    }
                                    else
                                    {
                                        foreach (var id in ids)
                                        {
                                            // Byte 0 of the buffer holds the report id, so one is
                                            // added to the byte position. For example, at
                                            // totalBits 12 the usage gets ByteIndex 2 and BitIndex
                                            // 4.
                                            reportItem.Usages.Add(new UpsHidUsageItem
                                            {
                                                Ids = new List<uint> { id },
                                                ParentIds = dataItem.ParentItem.Usages.GetAllValues().ToList(),
                                                ElementNumberOfBits = (uint)dataItem.ElementBits,
                                                ElementCount = (uint)dataItem.ElementCount,
                                                ByteIndex = (totalBits / 8) + 1,//Feature Reports start at Byte 2 rather than 1
                                                BitIndex = totalBits % 8,
                                                UnitExponent = dataItem.UnitExponent
                                            });

                                            // The offset advances by one element's width for each
                                            // usage. For example, three 1-bit usages on one item
                                            // land at bits 0, 1 and 2.
                                            totalBits += dataItem.ElementBits;
                                        }
                                    }
                                }

                                upsHidDevice.Reports.Add(reportItem);
                            }
                            upsHidDevices.Add(upsHidDevice);
                            // Success ends the retry loop for this device.
                            break;
                        }
                        catch (Exception e)
                        {
                            discoveryAttempts--;
                            if (discoveryAttempts == 0)
                            {
                                // Only the failure on the last attempt is kept, wrapped with the
                                // product name as its message.
                                exceptions.Add(new Exception(device.GetProductName(), e));
                            }
                        }
                    }
                }
                return upsHidDevices;
            }
            catch (Exception e)
            {
                // A failure outside the per-device loop, such as during enumeration, discards any
                // devices already built, and an empty list is returned.
                exceptions.Add(e);
            }

            return new List<UpsHidDevice>();
        }

        public static void DumpDebugLine(string debugText, bool newLine = false)
        {
            // newLine picks WriteLine over Write. On any other OS the call is a no-op.
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                if (newLine)
                {
                    Console.WriteLine(debugText);
                    return;
                }
                Console.Write(debugText);
            }
        }
    }
}
