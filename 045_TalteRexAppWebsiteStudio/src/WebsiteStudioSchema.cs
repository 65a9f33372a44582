/*
 * Supplies default rows for page modes, settings and the home page as dictionaries keyed by column
 * name. Each property is expression-bodied, so every read builds new lists and dictionaries, and a
 * caller can change what it receives without affecting later reads.
 */
using System;
using System.Collections.Generic;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.App.Website.Studio.Constants;

namespace TalteRex.App.Website.Studio
{
	internal static class WebsiteStudioSchema
	{
		/// <summary>
		/// The Ids are fixed Guids, so every read returns the same four Ids.
		/// </summary>
		public static List<Dictionary<string, object>> DefaultPageModes => new List<Dictionary<string, object>>
		{
			new Dictionary<string, object>
			{
				["Id"] = Guid.Parse("25015c8d-7bd8-4c26-a3d6-a9ba0f7d9058"),
				["Name"] = "Default",
				["Description"] = "Default",
			},
			new Dictionary<string, object>
			{
				["Id"] = Guid.Parse("74272f47-3ef7-4260-aad0-3def57547734"),
				["Name"] = "No Toolbar",
				["Description"] = "No Toolbar",
			},
			new Dictionary<string, object>
			{
				["Id"] = Guid.Parse("f07d40de-1b81-49cf-9218-917a2e7624d9"),
				["Name"] = "No Navbar",
				["Description"] = "No Navbar",
			},
			new Dictionary<string, object>
			{
				["Id"] = Guid.Parse("e26ed572-8f1e-4315-9245-0d1ecb2dddc6"),
				["Name"] = "No Navbar,No Toolbar",
				["Description"] = "No Navbar,No Toolbar",
			},
		};

		/// <summary>
		/// Settings rows carry only Name and Label, with no Id.
		/// </summary>
		public static List<Dictionary<string, object>> DefaultSettings => new List<Dictionary<string, object>>
		{
			new Dictionary<string, object> { ["Name"] = "home", ["Label"] = "Home page" },
			new Dictionary<string, object> { ["Name"] = "blog", ["Label"] = "Blog page" },
			new Dictionary<string, object> { ["Name"] = "policy", ["Label"] = "Privacy policy page" },
			new Dictionary<string, object> { ["Name"] = "terms", ["Label"] = "Terms page" },
		};

		/// <summary>
		/// PageMode repeats the Id of the Default page mode by value, so changing that Id in
		/// DefaultPageModes means changing it here as well.
		/// </summary>
		public static Dictionary<string, object> DefaultHomePage => new Dictionary<string, object>
		{
			["Name"] = "Home",
			["Slug"] = "home",
			["ShowInSearchEngine"] = true,
			["PageMode"] = Guid.Parse("25015c8d-7bd8-4c26-a3d6-a9ba0f7d9058"),
			["Description"] = "Home page",
			["Content"] = "<PageBlock></PageBlock>",
			["IsDraft"] = false,
		};

	}
}
