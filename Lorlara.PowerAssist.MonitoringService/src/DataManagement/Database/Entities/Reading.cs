namespace Lorlara.PowerAssist.DataManagement.Database.Entities
{
    /// <summary>
    /// One value of one reading type, held from its initial to its latest timestamp.
    /// </summary>
    public class Reading
    {
        public int Id { get; set; }
        public int UpsId { get; set; }
        public Ups Ups { get; set; }
        public int ReadingTypeId { get; set; }
        public ReadingType ReadingType { get; set; }
        public DateTime InitialReadingTimestamp { get; set; }
        public DateTime LatestReadingTimestamp { get; set; }
        public string Value { get; set; }
    }
}
