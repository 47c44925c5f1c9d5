/*
 * Maps a bool to the localized yes or no text, looking up both strings on every call.
 */
using Lorlara.PowerAssist.Configuration.Localization;

namespace Lorlara.PowerAssist.MonitoringService.Extensions;

public static class BooleanExtensions
{
	public static string ToYesNoString(this bool value)
	{	
		string sYes = LocalizerHelper.GetLocalizedString("Service.Yes");
		string sNo = LocalizerHelper.GetLocalizedString("Service.No");
		
		return value ? sYes : sNo;
	}
}
