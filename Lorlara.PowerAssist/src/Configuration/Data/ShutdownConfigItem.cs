/*
 * Holds the rules for shutting down on battery. ShutdownType selects the rule, and each threshold
 * has its own property, so switching type leaves the other values in place. Defaults are the
 * battery-capacity rule at 20 percent, 20 minutes remaining, 1 for AfterXMinutes, and shutdown
 * when all UPS units lose power. Scripted shutdown and maintenance mode start off.
 */
namespace Lorlara.PowerAssist.Configuration.Data
{
    using System.Runtime.Serialization;

    [DataContract]
    public class ShutdownConfigItem
    {
        public ShutdownConfigItem()
        {
            ShutdownIfAllUpsLosesPower = true;
            ShutdownType = ShutdownType.BatteryCapacity;
            BatteryTimeRemainingMinutes = 20;
            BatteryCapacityPercent = 20;
            AfterXMinutes = 1;
        }

        [DataMember]
        public ShutdownType ShutdownType { get; set; }

        [DataMember]
        public int BatteryTimeRemainingMinutes { get; set; }

        [DataMember]
        public int BatteryCapacityPercent { get; set; }

        [DataMember]
        public int AfterXMinutes { get; set; }

        [DataMember]
        public bool ShutdownIfAllUpsLosesPower { get; set; }

        [DataMember]
        public bool MaintenanceModeActive { get; set; }

        [DataMember]
        public bool EnableScriptedShutdown { get; set; }

        [DataMember]
        public string ScriptedShutdownFilePath { get; set; }
    }
}
