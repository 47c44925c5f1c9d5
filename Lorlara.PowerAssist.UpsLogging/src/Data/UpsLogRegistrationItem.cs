/*
 * Holds a UPS model string and its unique identifier string as a settable pair.
 */
namespace Lorlara.PowerAssist.UpsLogging.Data
{
   public class UpsLogRegistrationItem
   {
      public string UpsModel { get; set; }
      public string UpsUniqueIdentifier { get; set; }
   }
}
