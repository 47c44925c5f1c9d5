/*
 * Declares a call that fills in a UPS information record from a HID device in place, and a call
 * that returns a list of model names.
 */
using HidSharp;
using Lorlara.PowerAssist.Contracts.Data;
using System.Collections.Generic;

namespace Lorlara.PowerAssist.Contracts.Interfaces
{
    public interface IUpsHidProcessor
    {
        void RefineUpsInformation(UpsDeviceInformation information, HidDevice device);
        List<string> GetModelList();
    }
}
