/*
 * Builds a UpsDeviceInformation snapshot for one discovered device. Static fields come from
 * HidSharp, and a UpsStatus is filled by reading feature reports for each UpsStatus property that
 * carries a HidUsageAttribute. For each such property, FindReportId locates a report and usage
 * item in the layout built by UpsDeviceDataAccess. GetReportData then fetches that report over an
 * open HidStream, and a parser chosen by the target type decodes the bits into the property or a
 * named custom set method. The override processor may then adjust the result, and RefineValues
 * reconciles the output source with AC presence.
 */
using FlashReflection;
using HidSharp;
using Lorlara.PowerAssist.Contracts.Data;
using Lorlara.PowerAssist.HidProcessor.Data;
using Serilog;
using UpsStatus = Lorlara.PowerAssist.Contracts.Data.UpsStatus;

namespace Lorlara.PowerAssist.HidProcessor.Processor
{
    public static class UpsHidProcessor
    {
        /// <summary>
        /// Each attempt rebuilds everything from scratch, including reopening the stream. If
        /// retryCount is zero or less, it throws straight away with a null inner exception.
        /// </summary>
        public static UpsDeviceInformation GetUpsInformation(UpsHidDevice upsHidDevice, int retryCount)
        {
            int left = retryCount;
            Exception? lastException = null;
            while (left > 0)
            {
                try
                {
                    UpsDeviceInformation upsDevice = new UpsDeviceInformation
                    {
                        UpsDiscoveredOrderIdx = upsHidDevice.UpsDiscoveredOrderIdx,
                        SerialNumber = upsHidDevice.SerialNumber,
                        UpsUniqueIdentifier = upsHidDevice.UpsUniqueIdentifier,
                        Manufacturer = upsHidDevice.Device.GetManufacturer()?.Trim(),
                        ModelNumber = upsHidDevice.Device.GetProductName()?.Trim(),
                        Version = upsHidDevice.Device.ReleaseNumberBcd.ToString().Trim(),
                        VendorId = upsHidDevice.Device.VendorID,
                        ConnectionTypeId = 1
                    };
                    upsDevice.Status = GetUpsStatus(upsHidDevice);
                    // The override runs before RefineValues, so any output source it sets is
                    // reconciled too.
                    upsHidDevice.OverrideProcessor?.RefineUpsInformation(upsDevice, upsHidDevice.Device);
                    RefineValues(upsDevice);
                    return upsDevice;
                }
                catch (Exception e)
                {
                    lastException = e;
                    left--;
                }
            }
            throw new Exception($"Failed to connect to UPS after {retryCount} attempts.", lastException);
        }

        private static void RefineValues(UpsDeviceInformation upsDevice)
        {
            // With AC present, a Battery source is changed to Normal and other sources are kept.
            if (upsDevice.Status.IsAcPresent == true)
            {
                upsDevice.Status.OutputSource = upsDevice.Status.OutputSource == UpsStatus.OutputSourceTypes.Battery ? UpsStatus.OutputSourceTypes.Normal : upsDevice.Status.OutputSource;
            }

            // A false or null IsAcPresent counts as no AC. In that case Normal, DoubleConversion
            // and LoadSegment become Battery, and other sources are kept.
            if (upsDevice.Status.IsAcPresent != true)
            {
                upsDevice.Status.OutputSource = upsDevice.Status.OutputSource   switch
                {
                    UpsStatus.OutputSourceTypes.Normal or UpsStatus.OutputSourceTypes.DoubleConversion or UpsStatus.OutputSourceTypes.LoadSegment => UpsStatus.OutputSourceTypes.Battery,
                    _ => upsDevice.Status.OutputSource
                };
            }
        }

        private static UpsStatus GetUpsStatus(UpsHidDevice upsDevice)
        {
            var upsStatus = new UpsStatus();
            var statusType = ReflectionCache.Instance.GetReflectionType(typeof(UpsStatus));
            // The device's maximum feature report length sizes the buffer for every report read,
            // whatever the report.
            var inputBufferSize = upsDevice.Device.GetMaxFeatureReportLength();
            // One stream serves every property read in this attempt and is disposed when the
            // method returns.
            using var stream = upsDevice.Device.Open();
            foreach (var prop in statusType.Properties)
            {
                // SingleOrDefault throws if a property has two of these attributes, which fails
                // the whole attempt. Properties without an attribute or with an empty id list keep
                // their default value.
                var usageIdAttr = prop.Attributes.OfType<Contracts.Data.Attributes.HidUsageAttribute>().SingleOrDefault();
                if (usageIdAttr != null && usageIdAttr.IdsList.Count != 0)
                {
                    SetValue(upsStatus, prop, upsDevice, stream, inputBufferSize, usageIdAttr);
                }
            }

            return upsStatus;
        }

        private static void SetValue(UpsStatus upsStatus, ReflectionProperty property, UpsHidDevice upsDevice, HidStream hidStream, int maxInputBufferSize, Contracts.Data.Attributes.HidUsageAttribute hidUsageAttribute)
        {
            // If no report contains any of the usage ids, the property is left unset.
            var reportId = FindReportId(upsDevice.Reports, hidUsageAttribute.IdsList, hidUsageAttribute.ParentIdsList, out UpsHidUsageItem? usageItem);
            if (reportId == null)
            {
                return;
            }

            // A report is fetched separately for each property, even when several properties share
            // one report. A read that still fails after its retries leaves the property unset
            // instead of failing the attempt.
            var (reportData, isSuccess) = GetReportData((byte)reportId, hidStream, maxInputBufferSize, property.PropertyInfo.Name);
            if (!isSuccess)
            {
                return;
            }

            if (string.IsNullOrEmpty(hidUsageAttribute.CustomSetMethod))
            {
                UpsHidParsingFactory.GetParser(property).SetValue(property, upsStatus, reportData, usageItem!, hidUsageAttribute.UnitExponent);
            }
            else
            {
                // The custom method is found by exact name among UpsStatus methods. Its single
                // parameter's type chooses the parser, as the property type does otherwise.
                var setMethod = ReflectionCache.Instance.GetReflectionType(typeof(UpsStatus)).Methods.SingleOrDefault(m => m.Name == hidUsageAttribute.CustomSetMethod);
                if (setMethod == null)
                {
                    throw new Exception($"Property {property.Name} has a custom set method: {hidUsageAttribute}, but it is not implemented in the UpsStatus class");
                }
                if (setMethod.Parameters.Length > 1)
                {
                    throw new Exception($"Property {property.Name} has a custom set method: {hidUsageAttribute} that has {setMethod.Parameters.Length} parameters. Only 1 parameter is allowed!");
                }
                UpsHidParsingFactory.GetParser(setMethod.Parameters[0].ParameterType).SetValue(setMethod, upsStatus, reportData, usageItem!, hidUsageAttribute.UnitExponent);
            }
        }

        /// <summary>
        /// Parent ids narrow the candidate reports to those with any usage under one of the
        /// parents, but the usage then chosen is not itself checked for that parent. A report
        /// matching several parents is added more than once, which does not change FirstOrDefault.
        /// </summary>
        private static int? FindReportId(List<UpsHidReportItem> reports, List<uint> usageIds, List<uint> parentIds, out UpsHidUsageItem? usageItem)
        {
            usageItem = null;
            List<UpsHidReportItem> reportList = new List<UpsHidReportItem>();

            if (parentIds.Count > 0)
            {
                parentIds.ForEach(pid =>
                {
                    reportList.AddRange(reports.Where(r => r.Usages.Any(u => u.ParentIds!.Contains(pid))));
                });
            }
            else
            {
                reportList = reports;
            }

            UpsHidReportItem? selectedReport = null;

            // Usage ids are tried in order and the first one found wins. For example, with ids [A,
            // B] where only B is in report 3, the result is 3 with B's first usage item.
            foreach (var uid in usageIds)
            {
                selectedReport = reportList.FirstOrDefault(r => r.Usages.Any(u => u.Ids!.Contains(uid)));

                if (selectedReport != null)
                {
                    usageItem = selectedReport.Usages.FirstOrDefault(u => u.Ids!.Contains(uid));

                    break;
                }
            }
            
            // Returns null when no candidate report holds any of the ids, and usageItem stays
            // null.
            return selectedReport?.Id;
        }

        /// <summary>
        /// Makes up to five attempts, each with a fresh buffer whose byte 0 carries the report
        /// number for the feature request. On failure it logs the last error and returns a null
        /// buffer with false.
        /// </summary>
        public static (byte[], bool) GetReportData(byte reportNumber, HidStream stream, int maxInputBufferSize, string propertyName)
        {
            int left = 5;
            Exception? lastException = null;
            byte[]? reportData;
            
            while (left > 0)
            {
                try
                {
                    reportData = new byte[maxInputBufferSize];
                    reportData[0] = reportNumber;

                    stream.GetFeature(reportData);
                    return (reportData, true);
                }
                catch (Exception e)
                {
                    lastException = e;
                    left--;
                }
            }
            

            Log.Error("{0} => Property {1} on Report Id {2}", lastException?.Message, propertyName, reportNumber);
            return (null!, false);
        }


    }
}
