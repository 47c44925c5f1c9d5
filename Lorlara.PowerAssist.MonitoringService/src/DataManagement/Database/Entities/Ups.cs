/*
 * A UPS unit the service has seen; the DbContext gives UniqueIdentifier a unique index, so one row
 * stands for each distinct identifier.
 */
namespace Lorlara.PowerAssist.DataManagement.Database.Entities
{
    public class Ups
    {
        public int Id { get; set; }
        public string UniqueIdentifier { get; set; }
        public string Manufacturer { get; set; }
        public string Model { get; set; }
        public string Version { get; set; }
        public string Name { get; set; }
        public DateTime LastConnectedTimestamp { get; set; }
        /// <summary>
        /// Both lists start empty, so a new Ups can have events and readings added without a null
        /// check.
        /// </summary>
        public List<Event> Event { get; set; } = new();
        public List<Reading> Reading { get; set; } = new();
    }
}
