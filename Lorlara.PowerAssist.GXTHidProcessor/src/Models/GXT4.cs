/*
 * Reads a set of HID feature reports from a GXT4 device and writes the decoded values into the
 * caller's UpsStatus. RefineUpsInformation opens one stream, sized by the device's largest feature
 * report, and passes it to each reader in turn. Each reader fetches its report by ID through
 * UpsHidProcessor.GetReportData and overwrites only its own fields. The using block disposes the
 * stream when the sequence ends or when any reader throws, so fields written before the failure
 * stay set.
 */
using System;
using HidSharp;
using Lorlara.PowerAssist.Contracts.Data;
using Lorlara.PowerAssist.CommonLib.Extensions;
using Lorlara.PowerAssist.HidProcessor.Processor;

namespace Lorlara.PowerAssist.GXTHidProcessor.Models
{
    public class Gxt4
    {
        public static void RefineUpsInformation(UpsDeviceInformation information, HidDevice device)
        {
            var maxInputBufferSize = device.GetMaxFeatureReportLength();
            var stream = device.Open();

            using (stream)
            {
                GetGxtInputVoltage(stream, maxInputBufferSize, information.Status);
                GetGxtOutputVoltage(stream, maxInputBufferSize, information.Status);
                GetGxtBatteryVoltage(stream, maxInputBufferSize, information.Status);
                GetGxtRemainingCapacity(stream, maxInputBufferSize, information.Status);
                GetGxtChargingStatus(stream, maxInputBufferSize, information.Status);
                GetOutputSource(stream, maxInputBufferSize, information.Status);
            }
        }

        public static void GetGxtInputVoltage(HidStream stream, int maxInputBufferSize, UpsStatus status)
        {
            // Two bytes from offset 1 form a signed 16-bit voltage in the machine's byte order; on
            // a little-endian machine the bytes 0xE6 0x00 give 230.
            var reportData = UpsHidProcessor.GetReportData(0x51, stream, maxInputBufferSize);
            status.InputVoltage = BitConverter.ToInt16(reportData, 1);
            // A positive reading is kept; a zero or negative one falls through to report 0x52,
            // whose value is stored whatever it is.
            if (status.InputVoltage > 0) return;
            reportData = UpsHidProcessor.GetReportData(0x52, stream, maxInputBufferSize);
            status.InputVoltage = BitConverter.ToInt16(reportData, 1);
        }

        public static void GetGxtOutputVoltage(HidStream stream, int maxInputBufferSize, UpsStatus status)
        {
            var reportData = UpsHidProcessor.GetReportData(0x54, stream, maxInputBufferSize);
            status.OutputVoltage = BitConverter.ToInt16(reportData, 1);
            // Load percent is the single unsigned byte at offset 4 of the same report as the
            // voltage, so the fallback below replaces both together.
            status.PercentLoad = reportData[4];
            if (status.OutputVoltage > 0) return;
            reportData = UpsHidProcessor.GetReportData(0x55, stream, maxInputBufferSize);
            status.OutputVoltage = BitConverter.ToInt16(reportData, 1);
            status.PercentLoad = reportData[4];
        }

        public static void GetGxtBatteryVoltage(HidStream stream, int maxInputBufferSize, UpsStatus status)
        {
            var reportData = UpsHidProcessor.GetReportData(0x05, stream, maxInputBufferSize);
            status.BatteryVoltage = BitConverter.ToInt16(reportData, 1);
        }

        public static void GetGxtRemainingCapacity(HidStream stream, int maxInputBufferSize, UpsStatus status)
        {
            var reportData = UpsHidProcessor.GetReportData(0x57, stream, maxInputBufferSize);
            // Capacity percent is the byte at offset 2, and the runtime is a 16-bit value from
            // offsets 3 and 4 stored as seconds with no scaling.
            status.RemainingCapacityInPercent = reportData[2];
            status.RunTimeToEmptyInSeconds = BitConverter.ToInt16(reportData, 3);
        }

        public static void GetOutputSource(HidStream stream, int maxInputBufferSize, UpsStatus status)
        {
            var reportData = UpsHidProcessor.GetReportData(0x58, stream, maxInputBufferSize);
            status.IsOverload = reportData[1].GetBitBool(5);
            // AC presence is inverted: a clear bit 4 in byte 1 means AC is present.
            status.IsAcPresent = reportData[1].GetBitByte(4) == 0;
            status.IsInternalFailure = reportData[2].GetBitBool(2);
            // The UPS is assumed on unless the source code below turns out to be 0.
            status.IsUpsOn = true;

            // Bits 3 and 2 of byte 1 are merged into one small code that selects the output
            // source.
            var outputSourceValue = BitExtensions.CombineBits(reportData[1].GetBitByte(3), reportData[1].GetBitByte(2));
            switch (outputSourceValue)
            {
                case 1:
                case 3:
                    status.OutputSource = UpsStatus.OutputSourceTypes.Inverter;
                    break;
                case 0:
                    status.OutputSource = UpsStatus.OutputSourceTypes.Off;
                    status.IsUpsOn = false;
                    break;
                default:
                    // Codes other than 0, 1 and 3 fall back to bit 4 of byte 1: a set bit gives
                    // Normal and a clear bit gives Other.
                    status.OutputSource = reportData[1].GetBitByte(4) == 1
                        ? UpsStatus.OutputSourceTypes.Normal
                        : UpsStatus.OutputSourceTypes.Other;
                    break;
            }
        }

        public static void GetGxtChargingStatus(HidStream stream, int maxInputBufferSize, UpsStatus status)
        {
            var reportData = UpsHidProcessor.GetReportData(0x0C, stream, maxInputBufferSize);
            status.IsCharging = reportData[1].GetBitBool(0);
            status.IsDischarging = reportData[1].GetBitBool(1);
            // FullyCharged is inferred rather than read: it is true only when both the charging
            // bit 0 and the discharging bit 1 are clear.
            status.FullyCharged = status.IsCharging == false && status.IsDischarging == false;
            status.BelowRemainingCapacityLimit = reportData[1].GetBitBool(3);
        }
    }
}
