namespace Lorlara.PowerAssist.DataManagement.Database.Enums
{
    /// <summary>
    /// Only Numeric and Percent readings can be trended.
    /// </summary>
    public enum DataTypes
    {
        Numeric,
        Percent,
        Text
    }
}
