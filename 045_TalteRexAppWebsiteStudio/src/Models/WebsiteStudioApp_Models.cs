using System;
using System.Collections.Generic;
using TalteRex.Abstractions.Providers.Database;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TalteRex.App.Website.Studio.Models
{
	public class CollectionRequestModel
	{
		public string Collection { get; set; } = "";
	}

	public class GetRecordsRequestModel
	{
		public string Collection { get; set; } = "";
		public string? FilterText { get; set; }
		public int Page { get; set; } = -1;
		public int PageSize { get; set; } = -1;
	}

	public class GetRecordsByConditionsRequestModel
	{
		public string Collection { get; set; } = "";
		public List<DatabaseQuerySearchItem>? Parameters { get; set; }
		public string? OrderBy { get; set; }
		public string? OrderDescendingBy { get; set; }
		public string? GroupBy { get; set; }
		public int Page { get; set; } = -1;
		public int PageSize { get; set; } = -1;
	}

	public class RecordByIdRequestModel
	{
		public string Collection { get; set; } = "";
		public Guid Id { get; set; }
	}

	public class InsertRecordRequestModel
	{
		public string Collection { get; set; } = "";
		public Dictionary<string, object> Data { get; set; } = new Dictionary<string, object>();
	}

	public class UpdateRecordRequestModel
	{
		public string Collection { get; set; } = "";
		public Guid Id { get; set; }
		public Dictionary<string, object> Data { get; set; } = new Dictionary<string, object>();
	}

	public class UpdateRecordsByConditionsRequestModel
	{
		public string Collection { get; set; } = "";
		public List<DatabaseQuerySearchItem>? Parameters { get; set; }
		public Dictionary<string, object> Data { get; set; } = new Dictionary<string, object>();
	}

	public class GetPageBySlugRequestModel
	{
		public string Slug { get; set; } = "";
	}

	public class ConditionsRequestModel
	{
		public string Collection { get; set; } = "";
		public List<DatabaseQuerySearchItem>? Parameters { get; set; }
	}

	public class GetSitePageRequestModel
	{
		public string? Path { get; set; }
	}


	// -------------------------- Theme Request Models --------------------------

	/// <summary>
	/// Request body for the ApplyTheme action.
	///
	/// Shape mirrors the exported theme JSON so consumers can deserialise the
	/// export file's content straight in. All schema-sensitive fields use the
	/// framework's canonical names (Name, Slug, Route, Role, Description,
	/// Content as JTokens).
	///
	///   {
	///     "Code":        "panda",                // required, used for WHERE clause
	///     "Name":        "Zinnia",
	///     "Version":     "1.0.0",
	///     "Target":      "^1.0.0",
	///     "BaseUrl":     "https://...",
	///     "Styles":      ["PandaStyleCodeV2"],
	///     "Fonts":       ["des","mon"],
	///     "Settings":    { ...complete Theme.settings JSON... },
	///     "Values":      { ...animation / behavior choices... },
	///     "Pages":       [ { "Key":"home","Name":"Home","Slug":"/","Route":"Home",
	///                        "Role":"home","Content":{...}, "Layout":"default",
	///                        "Variables":{...} }, ... ],
	///     "Navbar":      { "Name":"Default Navbar", "Content":{...} },
	///     "Footer":      { "Name":"Default Footer", "Content":{...} }
	///   }
	/// </summary>
	public class ApplyThemeRequestModel
	{
		public string Code { get; set; } = "";
		public string Name { get; set; } = "";
		public string? Version { get; set; }
		public string? Target { get; set; }
		public string? BaseUrl { get; set; }
		public List<string>? Styles { get; set; }
		public List<string>? Fonts { get; set; }
		public JToken? Settings { get; set; }
		public JToken? Values { get; set; }
		public List<ThemePageModel>? Pages { get; set; }
		public ThemeChromeModel? Navbar { get; set; }
		public ThemeChromeModel? Footer { get; set; }

		/// <summary>
		/// Operational flag (not part of the export schema). true = overwrite
		/// existing rows on (Theme_Code, Role, Slug) collision; false = skip
		/// the whole thing if any of those collide.
		/// </summary>
		public bool Overwrite { get; set; }
	}

	public class ThemePageModel
	{
		/// <summary>All-caps enum constant: HOME, ABOUT, SERVICES, etc.</summary>
		public string Key { get; set; } = "";
		public string? Name { get; set; }
		/// <summary>URL slug, e.g. '/' or '/about'.</summary>
		public string? Slug { get; set; }
		/// <summary>'/'-joined parent route PATH only, e.g. 'Docs' or 'Docs/GettingStarted'.</summary>
		public string? Route { get; set; }
		/// <summary>home | about | services | contact | careers | privacy | terms | error</summary>
		public string? Role { get; set; }
		public string? Description { get; set; }
		public JToken? Content { get; set; }
		public string? Layout { get; set; }
		public JToken? Variables { get; set; }
		public bool? ShowInSearchEngine { get; set; }
	}

	/// <summary>Used for both Navbar and Footer chrome.</summary>
	public class ThemeChromeModel
	{
		public string? Name { get; set; }
		[JsonConverter(typeof(ContentAsStringConverter))]
		public string? Content { get; set; }

		private class ContentAsStringConverter : JsonConverter
		{
			public override bool CanConvert(Type objectType) => objectType == typeof(string);

			public override object? ReadJson(JsonReader reader, Type objectType, object? existingValue, JsonSerializer serializer)
			{
				var token = JToken.Load(reader);
				if (token.Type == JTokenType.Null) return null;
				return token.Type == JTokenType.String ? token.Value<string>() : token.ToString(Formatting.None);
			}

			public override void WriteJson(JsonWriter writer, object? value, JsonSerializer serializer) => writer.WriteValue(value as string);
		}
	}


	public class SaveThemeValuesRequestModel
	{
		public string Code { get; set; } = "";
		public JToken? Values { get; set; }
	}
}
