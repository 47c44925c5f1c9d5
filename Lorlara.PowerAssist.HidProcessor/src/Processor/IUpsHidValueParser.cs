/*
 * Declares two ways to apply HID report bytes, described by a usage item, to a UpsStatus: through
 * a reflected property or a reflected setter method.
 */
using System;
using FlashReflection;
using Lorlara.PowerAssist.Contracts.Data;
using Lorlara.PowerAssist.HidProcessor.Data;

namespace Lorlara.PowerAssist.HidProcessor.Processor;

internal interface IUpsHidValueParser
{
    /// <summary>
    /// Callers may omit the exponent, which then defaults to null.
    /// </summary>
    void SetValue(ReflectionProperty prop, UpsStatus status, byte[] reportData, UpsHidUsageItem usageItem, Double? exponent = null);
    void SetValue(ReflectionMethod setMethod, UpsStatus status, byte[] reportData, UpsHidUsageItem usageItem, Double? exponent = null);
}
