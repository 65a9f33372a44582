/*
 * Defines the module's error codes as ErrorCode values and exposes them through an extension
 * method on the shared ErrorCodes type. Each entry uses its field name as both Code and Message,
 * has no additional information, and has the Type WebsiteStudio.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.App.Website.Studio.Extensions
{
	public class WebsiteStudioAppErrorCodes
	{
		/// <summary>
		/// These are readonly instance fields, so every new container builds its own set of six
		/// ErrorCode objects. A new entry follows the same pattern: field name, Code and Message
		/// all identical.
		/// </summary>
		public readonly ErrorCode OBROVIK_APP_WEBSITE_STUDIO_NO_RECORDS_FOUND = new ErrorCode { Code = "OBROVIK_APP_WEBSITE_STUDIO_NO_RECORDS_FOUND", Message = "OBROVIK_APP_WEBSITE_STUDIO_NO_RECORDS_FOUND", AdditionalErrorInformation = null, Type = "WebsiteStudio" };
		public readonly ErrorCode OBROVIK_APP_WEBSITE_STUDIO_COLLECTION_IS_REQUIRED = new ErrorCode { Code = "OBROVIK_APP_WEBSITE_STUDIO_COLLECTION_IS_REQUIRED", Message = "OBROVIK_APP_WEBSITE_STUDIO_COLLECTION_IS_REQUIRED", AdditionalErrorInformation = null, Type = "WebsiteStudio" };
		public readonly ErrorCode OBROVIK_APP_WEBSITE_STUDIO_SLUG_IS_REQUIRED = new ErrorCode { Code = "OBROVIK_APP_WEBSITE_STUDIO_SLUG_IS_REQUIRED", Message = "OBROVIK_APP_WEBSITE_STUDIO_SLUG_IS_REQUIRED", AdditionalErrorInformation = null, Type = "WebsiteStudio" };
		public readonly ErrorCode OBROVIK_APP_WEBSITE_STUDIO_PAGE_NOT_FOUND = new ErrorCode { Code = "OBROVIK_APP_WEBSITE_STUDIO_PAGE_NOT_FOUND", Message = "OBROVIK_APP_WEBSITE_STUDIO_PAGE_NOT_FOUND", AdditionalErrorInformation = null, Type = "WebsiteStudio" };

		// Theme error codes
		public readonly ErrorCode OBROVIK_APP_WEBSITE_STUDIO_THEME_IS_REQUIRED = new ErrorCode { Code = "OBROVIK_APP_WEBSITE_STUDIO_THEME_IS_REQUIRED", Message = "OBROVIK_APP_WEBSITE_STUDIO_THEME_IS_REQUIRED", AdditionalErrorInformation = null, Type = "WebsiteStudio" };
		public readonly ErrorCode OBROVIK_APP_WEBSITE_STUDIO_THEME_NOT_FOUND = new ErrorCode { Code = "OBROVIK_APP_WEBSITE_STUDIO_THEME_NOT_FOUND", Message = "OBROVIK_APP_WEBSITE_STUDIO_THEME_NOT_FOUND", AdditionalErrorInformation = null, Type = "WebsiteStudio" };
	}

	public static class WebsiteStudioAppErrorCodeExtension
	{
		/// <summary>
		/// Creates a new container on every call, so codes taken from two calls are separate
		/// objects. The receiver is not read; it only supplies the extension-call syntax.
		/// </summary>
		public static WebsiteStudioAppErrorCodes WebsiteStudioApp(this ErrorCodes ec)
		{
			return new WebsiteStudioAppErrorCodes();
		}
	}
}
