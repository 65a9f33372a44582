/*
 * Defines the module's two success codes, DATA_LOADED and THEME_APPLIED, which are reached through
 * WebsiteStudioApp() on the shared SuccessCodes type.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.App.Website.Studio.Extensions
{
	public class WebsiteStudioAppSuccessCodes
	{
		public readonly SuccessCode DATA_LOADED = new SuccessCode { Code = "DATA_LOADED", Message = "DATA_LOADED", AdditionalSuccessInformation = null, Type = "WebsiteStudio" };
		public readonly SuccessCode THEME_APPLIED = new SuccessCode { Code = "THEME_APPLIED", Message = "THEME_APPLIED", AdditionalSuccessInformation = null, Type = "WebsiteStudio" };
	}

	public static class WebsiteStudioAppSuccessCodeExtension
	{
		/// <summary>
		/// Returns a new container on each call; the receiver only supplies the call syntax.
		/// </summary>
		public static WebsiteStudioAppSuccessCodes WebsiteStudioApp(this SuccessCodes sc)
		{
			return new WebsiteStudioAppSuccessCodes();
		}
	}
}
