/*
 * Every reading type the service records, as a smart enum. A member's value becomes the id of the
 * ReadingType row that the DbContext seeds, and Reading.ReadingTypeId stores it. Each member also
 * carries its DataType, which decides whether its readings can be trended, a localization key for
 * its name and a localization key for its unit label. Changing a value changes the seeded row id
 * and the meaning of Reading rows already stored, so values must stay unique and fixed.
 */
using Ardalis.SmartEnum;

namespace Lorlara.PowerAssist.DataManagement.Database.Enums
{
    public sealed class ReadingTypes : SmartEnum<ReadingTypes>
    {
        /// <summary>
        /// Only the Numeric members name a unit key; an empty key means no unit label is shown, as
        /// for every Percent and Text member.
        /// </summary>
        public static readonly ReadingTypes RunTimeToEmpty = new(nameof(RunTimeToEmpty), 1, DataTypes.Numeric, "Service.Runtime To Empty", "Service.minutes");
        public static readonly ReadingTypes RemainingCapacity = new(nameof(RemainingCapacity), 2, DataTypes.Percent, "Service.Remaining Capacity", "");
        public static readonly ReadingTypes OutputSource = new(nameof(OutputSource), 3, DataTypes.Text, "Service.Output Source", "");
        public static readonly ReadingTypes AcPresent = new(nameof(AcPresent), 4, DataTypes.Text, "Service.AC Present", "");
        public static readonly ReadingTypes IsCharging = new(nameof(IsCharging), 5, DataTypes.Text, "Service.Charging", "");
        public static readonly ReadingTypes IsUpsOn = new(nameof(IsUpsOn), 6, DataTypes.Text, "Service.UPS On", "");
        public static readonly ReadingTypes IsDischarging = new(nameof(IsDischarging), 7, DataTypes.Text, "Service.Discharging", "");
        public static readonly ReadingTypes FullyCharged = new(nameof(FullyCharged), 8, DataTypes.Text, "Service.Fully Charged", "");
        public static readonly ReadingTypes FullyDischarged = new(nameof(FullyDischarged), 9, DataTypes.Text, "Service.Fully Discharged", "");
        public static readonly ReadingTypes InternalFailureDetected = new(nameof(InternalFailureDetected), 10, DataTypes.Text, "Service.Internal Failure Detected", "");
        public static readonly ReadingTypes NeedsReplacement = new(nameof(NeedsReplacement), 11, DataTypes.Text, "Service.Needs Replacement", "");
        public static readonly ReadingTypes VoltageIsOutOfRange = new(nameof(VoltageIsOutOfRange), 12, DataTypes.Text, "Service.Voltage Out Of Range", "");
        public static readonly ReadingTypes BatteryVoltage = new(nameof(BatteryVoltage), 13, DataTypes.Numeric, "Service.Battery Voltage", "Service.volts");
        public static readonly ReadingTypes OutputVoltage = new(nameof(OutputVoltage), 14, DataTypes.Numeric, "Service.Output Voltage", "Service.volts");
        public static readonly ReadingTypes InputVoltage = new(nameof(InputVoltage), 15, DataTypes.Numeric, "Service.Input Voltage", "Service.volts");
        public static readonly ReadingTypes PercentLoad = new(nameof(PercentLoad), 16, DataTypes.Percent, "Service.Percent Load", "");

        /// <summary>
        /// Members can only be built here, so the static fields are the whole set that SmartEnum
        /// lists and the seed data uses.
        /// </summary>
        private ReadingTypes(string name, int value, DataTypes dataType, string localizedKey, string unitOfMeasureLabelKey) : base(name, value)
        {
            DataType = dataType;
            LocalizedKey = localizedKey;
            UnitOfMeasureLabelKey = unitOfMeasureLabelKey;
        }

        public DataTypes DataType { get; }
        public string LocalizedKey { get; }
        public string UnitOfMeasureLabelKey { get; }
    }
}
