/*
 * Holds one discovered device with its discovery index, its serial number, a stable identifier,
 * the report layout that UpsDeviceDataAccess fills in, and an optional processor override.
 */
using HidSharp;
using Lorlara.PowerAssist.HidProcessor.Helpers;
using Lorlara.PowerAssist.Contracts.Interfaces;

namespace Lorlara.PowerAssist.HidProcessor.Data
{
    public class UpsHidDevice
    {
        public UpsHidDevice(int id, HidDevice device)
        {
            UpsDiscoveredOrderIdx = id;
            Device = device;
            this.SerialNumber = SerialNumberHelper.RetrieveSerialNumber(id, device);
            // The identifier falls back from the serial number to the device path. A fresh GUID is
            // used only when the device is null, so in that case it differs on every construction.
            this.UpsUniqueIdentifier = !string.IsNullOrEmpty(this.SerialNumber) ? this.SerialNumber : device?.DevicePath ?? Guid.NewGuid().ToString();
            Reports = new List<UpsHidReportItem>();
        }

        public HidDevice Device { get; private set; }
        public int UpsDiscoveredOrderIdx { get; private set; }
        public string SerialNumber { get; private set; }
        public string UpsUniqueIdentifier { get; private set; }
        public List<UpsHidReportItem> Reports { get; set; }
        public IUpsHidProcessor OverrideProcessor { get; set; }
    }
}
