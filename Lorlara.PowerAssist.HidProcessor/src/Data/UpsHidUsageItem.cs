/*
 * Gives the position and shape of one usage inside a feature report buffer. ByteIndex already
 * skips the leading report id byte, and BitIndex is always in the range 0 to 7.
 */
namespace Lorlara.PowerAssist.HidProcessor.Data
{
    public class UpsHidUsageItem
    {

        public List<uint>? Ids { get; set; }
        public List<uint>? ParentIds { get; set; }
        public uint ElementNumberOfBits { get; set; }
        public uint ElementCount { get; set; }
        public int ByteIndex { get; set; }
        public int BitIndex { get; set; }
        public int UnitExponent { get; set; }
    }
}
