/*
 * Maps a target CLR type to one of three shared parser instances. Bool goes to the bit parser;
 * short, int and enum types go to the integer parser; double goes to the scaled parser.
 */
using FlashReflection;
using UpsStatus = Lorlara.PowerAssist.Contracts.Data.UpsStatus;

namespace Lorlara.PowerAssist.HidProcessor.Processor
{
    internal static class UpsHidParsingFactory
    {
        /// <summary>
        /// The parsers hold no state, so one instance of each is reused for every property.
        /// </summary>
        private static BooleanValueParser BooleanValueParser { get; } = new BooleanValueParser();
        private static DoubleValueParser DoubleValueParser { get; } = new DoubleValueParser();
        private static IntValueParser IntValueParser { get; } = new IntValueParser();

        internal static IUpsHidValueParser GetParser(ReflectionProperty prop)
        {
            return GetParser(prop.PropertyType);
        }

        internal static IUpsHidValueParser GetParser(Type propertyType)
        {
            if (propertyType == typeof(bool?) || propertyType == typeof(bool))
            {
                return BooleanValueParser;
            }
            // BaseType is Enum only for non-nullable enums. A nullable enum's base type is
            // ValueType, so it reaches the exception below.
            if (propertyType == typeof(short) || propertyType == typeof(short?) || propertyType.BaseType == typeof(Enum))
            {
                return IntValueParser;
            }
            if (propertyType == typeof(int) || propertyType == typeof(int?))
            {
                return IntValueParser;
            }
            if (propertyType == typeof(double) || propertyType == typeof(double?))
            {
                return DoubleValueParser;
            }
            // Any other type, such as long or string, throws. GetUpsInformation treats that as a
            // failed attempt and retries.
            throw new ArgumentException("Property Type of " + propertyType.FullName + " is not supported. No parser has been defined.");
        }
    }
}
