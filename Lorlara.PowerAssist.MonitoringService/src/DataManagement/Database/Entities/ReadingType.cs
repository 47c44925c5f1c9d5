namespace Lorlara.PowerAssist.DataManagement.Database.Entities
{
    /// <summary>
    /// A row of the table seeded from ReadingTypes.
    /// </summary>
    public class ReadingType
    {
        public int Id { get; set; }
        public string Name { get; set; }
    }
}
