/*
 * Describes one kind of UPS reading: an id, a name, a unit label, and whether it can be trended.
 */
namespace Lorlara.PowerAssist.Contracts.Data.Ups
{
    public class UpsReadingType
    {
        public long Id { get; set; }

        public string Name { get; set; }

        public string UnitOfMeasureLabel { get; set; }

        public bool IsTrendable { get; set; }
    }
}
