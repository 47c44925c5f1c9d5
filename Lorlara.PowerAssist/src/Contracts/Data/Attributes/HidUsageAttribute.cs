/*
 * Attaches one or more HID usage descriptions to a property or field. Each carries a
 * semicolon-separated id string, an optional unit exponent, optional parent ids and an optional
 * custom set method name. The two list properties parse their id strings again on every read into
 * uint lists, and return an empty list when the string is null or empty.
 */
using System.Globalization;

namespace Lorlara.PowerAssist.Contracts.Data.Attributes;

[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field, AllowMultiple = true)]
public class HidUsageAttribute : Attribute
{
    private readonly char[] _idSeperator = { ';' };

    public HidUsageAttribute(string ids, double unitExponent, string parentIds, string customSetMethod)
    {
        Ids = ids;
        UnitExponent = unitExponent;
        ParentIds = parentIds;
        CustomSetMethod = customSetMethod;
    }

    public HidUsageAttribute(string ids, double unitExponent, string parentIds)
    {
        Ids = ids;
        UnitExponent = unitExponent;
        ParentIds = parentIds;
    }

    public HidUsageAttribute(string ids, double unitExponent)
    {
        Ids = ids;
        UnitExponent = unitExponent;
        ParentIds = string.Empty;
    }

    /// <summary>
    /// With ids alone, UnitExponent is null and ParentIds is empty; only the four-argument
    /// constructor sets CustomSetMethod.
    /// </summary>
    public HidUsageAttribute(string ids)
    {
        Ids = ids;
        UnitExponent = null;
        ParentIds = string.Empty;
    }

    public string? Ids { get; set; }
    public double? UnitExponent { get; set; }
    public string? ParentIds { get; set; }
    public string? CustomSetMethod { get; set; }

    public List<uint> ParentIdsList
    {
        get
        {
            if (string.IsNullOrEmpty(ParentIds))
            {
                return new List<uint>();
            }

            // Each entry loses its first two characters before hex parsing, so "0x1A;0x2B" yields
            // 26 and 43. An entry shorter than two characters or holding non-hex digits makes the
            // getter throw.
            return ParentIds.Split(_idSeperator, StringSplitOptions.RemoveEmptyEntries)
                .Select(id => uint.Parse(id.Substring(2), NumberStyles.AllowHexSpecifier)).ToList();
        }
    }

    public List<uint> IdsList
    {
        get
        {
            if (string.IsNullOrEmpty(Ids))
            {
                return new List<uint>();
            }

            return Ids.Split(_idSeperator, StringSplitOptions.RemoveEmptyEntries)
                .Select(id => uint.Parse(id.Substring(2), NumberStyles.AllowHexSpecifier)).ToList();
        }
    }
}
