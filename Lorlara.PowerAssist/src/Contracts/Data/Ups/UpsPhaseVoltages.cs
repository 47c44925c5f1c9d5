/*
 * Holds per-phase voltage readings and formats them as one delimited string.
 */
namespace Lorlara.PowerAssist.Contracts.Data.Ups
{
    using System.Collections.Generic;
    using System.Text;

    public class UpsPhaseVoltages
    {
        /// <summary>
        /// Public, static and writable, so changing it affects ToString for every instance.
        /// </summary>
        public static string Delimiter = "/";

        public UpsPhaseVoltages()
        {
            Voltages = new List<double?>();
        }

        public List<double?> Voltages { get; set; }

        /// <summary>
        /// Skips null entries and rounds each value with "N0", so readings 230.4 and 229.6 give
        /// "230/230". A delimiter follows any value that is not at the last index. N0 also follows
        /// the current culture, so 1234 prints as "1,234" under English formatting.
        /// </summary>
        public override string ToString()
        {
            var sb = new StringBuilder();

            for (var i = 0; i < Voltages.Count; i++)
            {
                if (Voltages[i].HasValue)
                {
                    sb.Append(Voltages[i].Value.ToString("N0"));
                
                    if (i + 1 < Voltages.Count)
                    {
                        sb.Append(Delimiter);
                    }
                }
            }

            return sb.ToString();
        }
    }
}
