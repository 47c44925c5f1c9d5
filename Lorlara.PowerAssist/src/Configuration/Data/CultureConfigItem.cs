/*
 * Supplies a fixed list of culture names. The class is a data contract but declares no data
 * members, so serializing it stores no culture data.
 */
namespace Lorlara.PowerAssist.Configuration.Data
{
    using System.Runtime.Serialization;

    [DataContract]
    public class CultureConfigItem
    {
        /// <summary>
        /// The property is expression-bodied, so every read builds a new 13-element array. Editing
        /// the returned array changes nothing for later callers, and two reads compared by
        /// reference are never equal.
        /// </summary>
        public string[] SupportedCultures => new[]
                                                         {
                                                             "zh",
                                                             "fr-ca",
                                                             "fr",
                                                             "de",
                                                             "it",
                                                             "ja",
                                                             "pl",
                                                             "pt",
                                                             "pt-br",
                                                             "ru",
                                                             "es",
                                                             "en",
                                                             "es-mx"
                                                         };

        public CultureConfigItem() {}
    }
}
