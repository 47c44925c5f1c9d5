/*
 * Weekly shutdown schedule, made of one DayOfWeekScheduleConfigItem per weekday.
 */
namespace Lorlara.PowerAssist.Configuration.Data
{
    using System;
    using System.Runtime.Serialization;

    [DataContract]
    public class ScheduledShutdownConfigItem
    {
        public ScheduledShutdownConfigItem()
        {
            // Filled Sunday through Saturday, the same order as the DayOfWeek values 0 to 6. In a
            // new instance, index (int)day therefore finds that day's entry. Each day starts
            // disabled at hour 0, minute 0.
            DaysOfWeek = new DayOfWeekScheduleConfigItem[]
                         {
                             new() { DayOfWeek = DayOfWeek.Sunday },
                             new() { DayOfWeek = DayOfWeek.Monday },
                             new() { DayOfWeek = DayOfWeek.Tuesday },
                             new() { DayOfWeek = DayOfWeek.Wednesday },
                             new() { DayOfWeek = DayOfWeek.Thursday },
                             new() { DayOfWeek = DayOfWeek.Friday },
                             new() { DayOfWeek = DayOfWeek.Saturday }
                         };
        }

        [DataMember]
        public DayOfWeekScheduleConfigItem[] DaysOfWeek { get; set; }
    }
}
