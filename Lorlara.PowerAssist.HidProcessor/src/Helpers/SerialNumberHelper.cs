/*
 * Gets a device's serial number. On every OS except macOS it comes from HidSharp. On macOS it runs
 * ioreg through sh, extracts each quoted serial and product string near the vendor id match, and
 * groups the serials by lowercased, trimmed model name. The device's discovery index then picks
 * one serial from its model's list. Any failure in RetrieveSerialNumber is logged and gives an
 * empty string, which UpsHidDevice treats as having no serial.
 */
using HidSharp;
using Lorlara.PowerAssist.HidProcessor.Accessors;
using Serilog;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
// ReSharper disable StringIndexOfIsCultureSpecific.1
// ReSharper disable StringIndexOfIsCultureSpecific.2

namespace Lorlara.PowerAssist.HidProcessor.Helpers
{
    internal static class SerialNumberHelper
    {
        /// <summary>
        /// Both tokens end with the key's closing quote and " = ". ParseSerialNumber steps one
        /// character further to get past the value's opening quote.
        /// </summary>
        private const string _serialToken = "USB Serial Number\" = ";
        private const string _modelsToken = "kUSBProductString\" = ";

        public static string RetrieveSerialNumber(int index, HidDevice device)
        {
            string serialNumber = string.Empty;

            try
            {
                // The model is lowercased and trimmed so it matches the dictionary keys built from
                // the ioreg output.
                serialNumber = RuntimeInformation.IsOSPlatform(OSPlatform.OSX) ? RetrieveSerialNumberFromMac(index, device.GetProductName().ToLower().Trim()) : device.GetSerialNumber();
            }
            catch (Exception e)
            {
                Log.Error(e, $"Failed to get UPS Serial Number for UPS {index}");
            }

            return serialNumber;
        }
        
        public static string  RetrieveSerialNumberFromMac(int index, string model)
        {
            var upsSerialNumbers = UpsSerialNumbersFromMac();
            if (!upsSerialNumbers.TryGetValue(model, out var serialNumbers))
            {
                return string.Empty;
            }

            if (serialNumbers.Count == 0)
            {
                return string.Empty;
            }

            // Indexes start at 1. With one serial for a model, index 1 returns serial 0. With two
            // serials, index 1 returns the second and index 2 falls back to the first.
            if (index >= serialNumbers.Count)
            {
                //If more than single UPS is same model number, but only got one serial from Mac return it for device 0
                return serialNumbers[0];
            }

            return serialNumbers[index];
        }

        private static Dictionary<string, List<string>> UpsSerialNumbersFromMac()
        {
            try
            {
                // Lists the USB registry with its properties and keeps each line matching the
                // vendor id key plus the four lines after it. The id is interpolated as a decimal
                // integer.
                string args = $"-c \"ioreg -p IOUSB -l | grep -E 'idVendor\\\" = {UpsDeviceDataAccess.AltariaVendorId}' -A4\"";

                ProcessStartInfo processStartInfo = new ProcessStartInfo();
                processStartInfo.FileName = "sh";
                processStartInfo.Arguments = args;
                processStartInfo.UseShellExecute = false;
                processStartInfo.CreateNoWindow = false;
                processStartInfo.RedirectStandardOutput = true;
                processStartInfo.RedirectStandardError = true;
                processStartInfo.RedirectStandardInput = true;

                var output=new StringBuilder();

                // The output is read in full only after the process exits. If Process.Start
                // returns null, nothing is appended and both token lists come back empty.
                using (Process process = Process.Start(processStartInfo))
                {
                    process?.WaitForExit();
                    output.Append(process?.StandardOutput.ReadToEnd());
                }

                var serialNumbers = ParseSerialNumbers(output.ToString(), _serialToken);
                var modelNumbers = ParseSerialNumbers(output.ToString(), _modelsToken);
                // Serials and models are paired by position, so their counts must match. A
                // mismatch is rethrown below and ends up as an empty serial in
                // RetrieveSerialNumber.
                if (serialNumbers.Count != modelNumbers.Count)
                {
                    throw new Exception("There is a mismatch in the count between serial numbers and models numbers found from ioreg");
                }

                Dictionary<string, List<string>> upsSerials = new Dictionary<string, List<string>>();

                for (int i = 0; i < serialNumbers.Count; i++)
                {
                    // Keys are lowercased and trimmed the same way as the model passed to
                    // RetrieveSerialNumberFromMac. Repeated models collect several serials in
                    // order of appearance.
                    var model = modelNumbers[i].Trim().ToLower();

                    if (upsSerials.TryGetValue(model, out var serialsList))
                    {
                        //Possible to have same model UPS on the same system so a dictionary of model to list of serials
                        serialsList.Add(serialNumbers[i].Trim());
                    }
                    else
                    {
                        upsSerials.Add(modelNumbers[i].Trim().ToLower(), new List<string>{serialNumbers[i].Trim()});
                    }
                }

                return upsSerials;
            }
            catch (Exception e)
            {
                // The exception is rethrown after being reported, so the caller's catch still logs
                // it.
                UpsDeviceDataAccess.DumpDebugLine($"Exception calling ioreg {e}", false);
                throw;
            }
        }

        private static List<string> ParseSerialNumbers(string ioRegStringToParse, string pattern)
        {
            // Collects every position where the pattern matches, ignoring case. Windows that would
            // run past the end of the text get a shorter length and are dropped by the length
            // check.
            var tokenStarts = Enumerable.Range(0, ioRegStringToParse.Length)
                .Select(index => new { Index = index, Length = (index + pattern.Length) > ioRegStringToParse.Length ? ioRegStringToParse.Length - index : pattern.Length })
                .Where(searchbit => searchbit.Length == pattern.Length && pattern.Equals(ioRegStringToParse.Substring(searchbit.Index, searchbit.Length), StringComparison.OrdinalIgnoreCase))
                .Select(searchbit => searchbit.Index);

            List<string> serialNumbers = new List<string>();
            var tokenLength = pattern.Length;
            foreach (int indexToken in tokenStarts)
            {
                // Each call receives the text starting at the token, so token-relative offsets
                // apply.
                serialNumbers.Add(ParseSerialNumber(ioRegStringToParse.Substring(indexToken), tokenLength));
            }
            return serialNumbers;
        }

        private static string ParseSerialNumber(string ioRegStringToParse, int tokenLength)
        {
            try
            {
                // The value starts one character after the token, past its opening quote. For
                // example, with a token of length L, text "ABC" gives quotes at L and L+4, and the
                // substring covers the 3 characters between them.
                var endOfSerialQuote = ioRegStringToParse.IndexOf('\"', tokenLength + 1);
                if (endOfSerialQuote == -1)
                {
                    // A missing closing quote still adds an entry, which keeps the serial and
                    // model lists aligned in count.
                    return string.Empty;
                }

                return ioRegStringToParse.Substring(tokenLength + 1, endOfSerialQuote - tokenLength - 1);
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
                throw;
            }
        }
    }
}
