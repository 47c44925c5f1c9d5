namespace Lorlara.PowerAssist.DataManagement.Database.Entities
{
    public class Event
    {
        public int Id { get; set; }
        public int UpsId { get; set; }
        public Ups Ups { get; set; }
        /// <summary>
        /// The value of an EventTypes member.
        /// </summary>
        public int EventTypeId { get; set; }
        public DateTime Timestamp { get; set; }
        public string Note { get; set; }
    }
}
