/*
 * One snapshot of UPS state. Each property carries an Oid attribute, a HidUsage attribute, or
 * both, tying it to the SNMP object or HID usage code it is filled from. Most properties are
 * nullable, so a value that is never read stays null. The input and output voltage lists are
 * filled through SetInputVoltage and SetOutputVoltage, which their HidUsage attributes name. The
 * constructor creates both lists.
 */
namespace Lorlara.PowerAssist.Contracts.Data
{
    using Lorlara.PowerAssist.Contracts.Data.Attributes;
    using Lorlara.PowerAssist.Contracts.Data.Ups;

    public class UpsStatus
    {
        public UpsStatus()
        {
            InputVoltages = new UpsPhaseVoltages();
            OutputVoltages = new UpsPhaseVoltages();
        }

        /// <summary>
        /// Not nullable, so before any reading it holds Normal (value 0), the same as a real normal
        /// reading. The HID attribute lists two codes separated by ';'.
        /// </summary>
        [Oid(".1.3.6.1.2.1.33.1.4.1.0", OidAttribute.ConverterTypes.OutputSource)]
        [HidUsage("0x840091;0xffff0091")]
        public OutputSourceTypes OutputSource { get; set; }

        [HidUsage("0x8500d0")]
        public bool? IsAcPresent { get; set; }
        
        /// <summary>
        /// Shares its OID with FullyDischarged and differs only in the converter, so one SNMP value
        /// yields both flags.
        /// </summary>
        [Oid(".1.3.6.1.2.1.33.1.2.1.0", OidAttribute.ConverterTypes.BatteryStatusToBelowRemainingCapacity)]
        [HidUsage("0x850042")]
        public bool? BelowRemainingCapacityLimit { get; set; }

        [HidUsage("0x850046")]
        public bool? FullyCharged { get; set; }
        
        [HidUsage("0x840062")]
        public bool? IsInternalFailure { get; set; }
        
        [HidUsage("0x850044")]
        public bool? IsCharging { get; set; }
        
        [HidUsage("0x850045")]
        public bool? IsDischarging { get; set; }
        
        [Oid(".1.3.6.1.2.1.33.1.2.1.0", OidAttribute.ConverterTypes.BatteryStatusToFullyDischarged)]
        [HidUsage("0x850047")]
        public bool? FullyDischarged { get; set; }

        [HidUsage("0x85004B")]
        public bool? NeedsReplacement { get; set; }
        
        [HidUsage("0x840063")]
        public bool? VoltageIsOutOfRange { get; set; }

        [HidUsage("0x840065")]
        public bool? IsOverload { get; set; }

        [HidUsage("0x84006d")]
        public bool? IsUpsOn { get; set; }
        
        [HidUsage("0x840069")]
        public bool? IsShutDownImminent { get; set; }

        [Oid(".1.3.6.1.2.1.33.1.2.3.0", OidAttribute.ConverterTypes.MinutesToSeconds)]
        [HidUsage("0x850068")]
        public int? RunTimeToEmptyInSeconds { get; set; }

        [Oid(".1.3.6.1.2.1.33.1.8.4.0")]
        [HidUsage("0x840055")]
        public int? DelayBeforeRebootInSeconds { get; set; }

        [Oid(".1.3.6.1.2.1.33.1.2.4.0")]
        [HidUsage("0x850066")]
        public int? RemainingCapacityInPercent { get; set; }

        [Oid(".1.3.6.1.2.1.33.1.2.5.0", OidAttribute.ConverterTypes.BatteryVoltageMultiplier)]
        [HidUsage("0x840030", 0.1, "0x840024;0x840012")]
        public double? BatteryVoltage { get; set; }

        /// <summary>
        /// The attribute names SetInputVoltage through nameof, so renaming that method keeps the
        /// reference valid at compile time.
        /// </summary>
        [HidUsage("0x840030", 0.1, "0x84001A", nameof(SetInputVoltage))]
        public UpsPhaseVoltages InputVoltages { get; set; }

        [HidUsage("0x840030", 0.1, "0x84001C",nameof(SetOutputVoltage))]
        public UpsPhaseVoltages OutputVoltages { get; set; }

        [Oid(".1.3.6.1.2.1.33.1.4.4.1.5.1")]
        [HidUsage("0x840035")]
        public int? PercentLoad { get; set; }

        /// <summary>
        /// Appends rather than replaces: each call adds one phase, and nothing here clears the
        /// list. Reusing an instance for a new reading therefore keeps the old values.
        /// </summary>
        public void SetInputVoltage(double voltage)
        {
            InputVoltages.Voltages.Add(voltage);
        }

        public void SetOutputVoltage(double voltage)
        {
            OutputVoltages.Voltages.Add(voltage);
        }
        
        /// <summary>
        /// Values are set explicitly from 0 to 12, so each name keeps its number even if the
        /// members are reordered.
        /// </summary>
        public enum OutputSourceTypes
        {
            Normal = 0,
            Battery = 1,
            Bypass = 2,
            Reducing = 3,
            Boosting = 4,
            ManualBypass = 5,
            None = 6,
            Standby = 7,
            Others = 8,
            Unknown = 9,
            EcoBypass = 10,
            DoubleConversion = 11,
            LoadSegment = 12
        }
    }
}
