/*
 * One UPS record: a numeric id, identity fields and a display name.
 */
namespace Lorlara.PowerAssist.UpsLogging.Reading
{
    public class UpsItem
    {
        public long Id { get; set; }

        public string Manufacturer { get; set; }

        public string Model { get; set; }

        public string UniqueIdentifier { get; set; }

        public string Version { get; set; }
        
        public string Name { get; set; }

        /// <summary>
        /// Joins the fields with tabs in the order Id, UniqueIdentifier, Version, Manufacturer,
        /// Model, Name, which differs from the property order. Null fields print as empty text.
        /// </summary>
        public override string ToString()
        {
            return $"{Id}\t{UniqueIdentifier}\t{Version}\t{Manufacturer}\t{Model}\t{Name}";
        }
    }
}
