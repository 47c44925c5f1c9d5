/*
 * Carries a new shutdown mode with the threshold each mode uses: minutes of battery remaining,
 * capacity percent or a delay in minutes. It also has a flag for shutting down when all UPSes lose
 * power.
 */
using System.Runtime.Serialization;
using Lorlara.PowerAssist.Configuration.Data;

namespace Lorlara.PowerAssist.Contracts.Data.Requests;

public class UpdateMobileShutdownConfigRequest
{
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
}
