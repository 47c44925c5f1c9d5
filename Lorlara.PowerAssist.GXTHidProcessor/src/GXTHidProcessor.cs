/*
 * Exposes, through a System.Composition export as an IUpsHidProcessor, a processor that fills UPS
 * status from a HID device. It picks the model-specific reader from the trimmed product name, and
 * only names containing "GXT4" are handled.
 */
using System;
using System.Collections.Generic;
using System.Composition;
using HidSharp;
using Lorlara.PowerAssist.Contracts.Data;
using Lorlara.PowerAssist.Contracts.Interfaces;
using Lorlara.PowerAssist.GXTHidProcessor.Models;

namespace Lorlara.PowerAssist.GXTHidProcessor
{
    [Export(typeof(IUpsHidProcessor))]
    public class GXTHidProcessor : IUpsHidProcessor
    {
        public void RefineUpsInformation(UpsDeviceInformation information, HidDevice device)
        {
            if (device.GetProductName().Trim().Contains("GXT4"))
            {
                Gxt4.RefineUpsInformation(information, device);
            }
            else
            {
                // Any other product name ends here with an exception, and no status fields are
                // touched.
                throw new ArgumentException("Unknown GXT Model");
            }
        }

        public List<string> GetModelList() => new List<string>()
        {
            "Liebert GXT4"
        };
    }
}
