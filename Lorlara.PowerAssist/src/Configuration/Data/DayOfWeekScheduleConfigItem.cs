/*
 * One weekday's entry in the shutdown schedule, which it turns into a six-field cron string with
 * seconds first.
 */
namespace Lorlara.PowerAssist.Configuration.Data
{
    using System;
    using System.Runtime.Serialization;

    [DataContract]
    public class DayOfWeekScheduleConfigItem
    {
        [DataMember]
        public DayOfWeek DayOfWeek { get; set; }

        [DataMember]
        public bool Enabled { get; set; }
        
        [DataMember]
        public bool RepeatEnabled { get; set; }
        
        [DataMember]
        public short Hours { get; set; }
        
        [DataMember]
        public short Minutes { get; set; }

        /// <summary>
        /// Builds seconds 0, then minutes, hours, '?' for day of month, '*' for month and the first
        /// three letters of the weekday name. For example, Hours 22, Minutes 30 and Monday give "0
        /// 30 22 ? * Mon". Enabled and RepeatEnabled play no part in the string.
        /// </summary>
        public string CronExpression { get { return $"0 {Minutes} {Hours} ? * {DayOfWeek.ToString().Substring(0, 3)}"; } }
    }
}
