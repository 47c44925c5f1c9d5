/*
 * Decodes a GXT5 device's HID feature reports into the caller's UpsStatus. RefineUpsInformation
 * opens one stream sized by the largest feature report and runs the readers in a fixed order: the
 * status-flag report first, then voltages, load and capacity. Each reader fetches one report ID
 * through UpsHidProcessor.GetReportData and overwrites its own fields. The stream is disposed when
 * the sequence finishes or when a reader throws.
 */
using System;
using System.Collections;
using HidSharp;
using Lorlara.PowerAssist.Contracts.Data;
using Lorlara.PowerAssist.CommonLib.Extensions;
using Lorlara.PowerAssist.HidProcessor.Processor;

namespace Lorlara.PowerAssist.GXTHidProcessor.Models
{
    public static class Gxt5
    {
        public static void RefineUpsInformation(UpsDeviceInformation information, HidDevice device)
        {
            var maxInputBufferSize = device.GetMaxFeatureReportLength();
            var stream = device.Open();

            using (stream)
            {
                // The flag report runs first, and the remaining readers set only numeric fields,
                // so the flags it writes are kept.
                GetStatusReport8(stream, maxInputBufferSize, information.Status);
                GetGxtBatteryVoltage(stream, maxInputBufferSize, information.Status);
                GetGxtInputVoltage(stream, maxInputBufferSize, information.Status);
                GetGxtOutputVoltage(stream, maxInputBufferSize, information.Status);
                GetGxtPercentLoad(stream, maxInputBufferSize, information.Status);
                GetGxtRemainingCapacity(stream, maxInputBufferSize, information.Status);
            }
        }

        public static void GetStatusReport8(HidStream stream, int maxInputBufferSize, UpsStatus status)
        {
            var reportData = UpsHidProcessor.GetReportData(0x08, stream, maxInputBufferSize);
            // Byte 1 carries battery and power flags, one per bit; bit 4 is not read.
            status.IsAcPresent = reportData[1].GetBitBool(0);
            status.IsCharging = reportData[1].GetBitBool(1);
            status.IsDischarging = reportData[1].GetBitBool(2);
            status.BelowRemainingCapacityLimit = reportData[1].GetBitBool(3);
            status.FullyCharged = reportData[1].GetBitBool(5);
            status.FullyDischarged = reportData[1].GetBitBool(6);
            status.NeedsReplacement = reportData[1].GetBitBool(7);
            // Byte 2 carries overload, voltage range and on/off in bits 0, 3 and 4; bits 1 and 2
            // are not read.
            status.IsOverload = reportData[2].GetBitBool(0);
            status.VoltageIsOutOfRange = reportData[2].GetBitBool(3);
            status.IsUpsOn = reportData[2].GetBitBool(4);

            // Bits 5 to 7 of byte 2 are copied into a three-bit array so they can be turned into a
            // single number for the source switch.
            var outputSource = new BitArray(3)
            {
                [0] = reportData[2].GetBitBool(5),
                [1] = reportData[2].GetBitBool(6),
                [2] = reportData[2].GetBitBool(7)
            };

            switch (outputSource.BitArrayToU64())
            {
                // Only codes 1, 2 and 6 have a named source; every other value, including 0,
                // becomes Other.
                case 1:
                    status.OutputSource = UpsStatus.OutputSourceTypes.Normal;
                    break;
                case 2:
                    status.OutputSource = UpsStatus.OutputSourceTypes.Inverter;
                    break;
                case 6:
                    status.OutputSource = UpsStatus.OutputSourceTypes.ControlledShutdown;
                    break;
                default:
                    status.OutputSource = UpsStatus.OutputSourceTypes.Other;
                    break;
            }
        }

        public static void GetGxtOutputSource(HidStream stream, int maxInputBufferSize,
            UpsStatus status)
        {
            var reportData = UpsHidProcessor.GetReportData(0x51, stream, maxInputBufferSize);
            // The 16-bit value at offset 1 is cast straight to the enum, so any number is stored
            // as is, including one that matches no named member.
            status.OutputSource = (UpsStatus.OutputSourceTypes) BitConverter.ToInt16(reportData, 1);
        }

        public static void GetGxtBatteryVoltage(HidStream stream, int maxInputBufferSize, UpsStatus status)
        {
            var reportData = UpsHidProcessor.GetReportData(0x09, stream, maxInputBufferSize);
            // Battery voltage is a signed 16-bit value from offsets 1 and 2, in machine byte
            // order, stored with no scaling.
            status.BatteryVoltage = BitConverter.ToInt16(reportData, 1);
        }

        public static void GetGxtInputVoltage(HidStream stream, int maxInputBufferSize, UpsStatus status)
        {
            var reportData = UpsHidProcessor.GetReportData(0x01, stream, maxInputBufferSize);
            status.InputVoltage = BitConverter.ToInt16(reportData, 1);
        }

        public static void GetGxtOutputVoltage(HidStream stream, int maxInputBufferSize, UpsStatus status)
        {
            var reportData = UpsHidProcessor.GetReportData(0x0B, stream, maxInputBufferSize);
            status.OutputVoltage = BitConverter.ToInt16(reportData, 1);
        }

        public static void GetGxtRemainingCapacity(HidStream stream, int maxInputBufferSize, UpsStatus status)
        {
            var reportData = UpsHidProcessor.GetReportData(0x07, stream, maxInputBufferSize);
            // Unlike the GXT4 layout, capacity sits at offset 1 and the runtime at offsets 2 and 3
            // is in minutes; it is multiplied by 60, so a raw 15 becomes 900 seconds.
            status.RemainingCapacityInPercent = reportData[1];
            status.RunTimeToEmptyInSeconds = BitConverter.ToInt16(reportData, 2) * 60;
        }

        public static void GetGxtPercentLoad(HidStream stream, int maxInputBufferSize, UpsStatus status)
        {
            var reportData = UpsHidProcessor.GetReportData(0x10, stream, maxInputBufferSize);
            // Load is read here as a 16-bit value rather than a single byte.
            status.PercentLoad = BitConverter.ToInt16(reportData, 1);
        }
    }
}
