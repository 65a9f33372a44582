/*
 * Builds the schema definitions that SyncSchemas stores. There is one store-wide Specifications
 * schema over every attribute, and one schema per category narrowed to the attributes that apply
 * along that category's ancestry. A VariantOptions schema is added when the Variants feature is on
 * and options exist, followed by the schemas of the enabled features. Attributes and categories
 * are read once and sorted by SortOrder and then by case-insensitive Name, and that order decides
 * property order and which entry wins when codes or names collide. Every JSON schema passes
 * through CommerceSchemaText.NumberProperties before the list is returned.
 */
using System.Text.Json.Nodes;
using TalteRex.Abstractions.Core;
using TalteRex.App.Ecommerce.Constants;
using TalteRex.App.Ecommerce.Extensions;
using TalteRex.App.Ecommerce.Helpers;
using TalteRex.App.Ecommerce.Interfaces;
using TalteRex.App.Ecommerce.Models;

namespace TalteRex.App.Ecommerce;

public partial class CommerceApp : TalteRexAppBase, ICommerceApp
{
	private async Task<List<SchemaDefinition>> BuildSchemaDefinitions()
	{
		// The settings are only consulted later, through Has, to switch the variant and feature
		// schemas on.
		StoreSettings settings = await ReadSettings();

		List<Dictionary<string, object?>> records = await Query(CommerceSchema.Attributes);
		// A missing or unreadable SortOrder counts as 0, so such attributes sort among the zeros
		// by name. Because SpecificationsJsonSchema keeps the first attribute for each code, this
		// order decides which of two attributes sharing a code is kept.
		List<Dictionary<string, object?>> attributes = records
			.OrderBy(a => CommerceJson.ToInt(a.Get("SortOrder"), 0))
			.ThenBy(a => CommerceJson.ToText(a.Get("Name")), StringComparer.OrdinalIgnoreCase)
			.ToList();

		// Category order decides which of two categories whose names give the same key keeps the
		// plain key, and which gets a numeric suffix.
		List<Dictionary<string, object?>> categories = (await Query(CommerceSchema.Categories))
			.OrderBy(c => CommerceJson.ToInt(c.Get("SortOrder"), 0))
			.ThenBy(c => CommerceJson.ToText(c.Get("Name")), StringComparer.OrdinalIgnoreCase)
			.ToList();

		// The store-wide schema passes true for requiredOnlyGlobal, so an attribute scoped to
		// categories is never required here, even when IsRequired is set.
		List<SchemaDefinition> definitions = new()
		{
			new SchemaDefinition(
				SpecificationsSchema,
				CommerceSchema.Products.Key,
				"Specifications",
				null,
				"Specifications of a product, keyed by attribute code. Covers every attribute in the store; the per-category interfaces narrow this to what applies in one category.",
				SpecificationsJsonSchema(SpecificationsSchema, null, attributes, true))
		};

		// Categories without an id are left out of the lookup, so a parent walk stops at them.
		// ToDictionary throws if two categories share an id.
		Dictionary<Guid, Dictionary<string, object?>> categoriesById = categories
			.Where(c => CommerceRecords.Id(c).HasValue)
			.ToDictionary(c => CommerceRecords.Id(c)!.Value);

		// Seeding the set with SpecificationsSchema keeps every category key distinct from the
		// store-wide name, compared ignoring case.
		HashSet<string> usedNames = new(StringComparer.OrdinalIgnoreCase) { SpecificationsSchema };

		foreach (Dictionary<string, object?> category in categories)
		{
			// A category without an id gets Guid.Empty, which is not in categoriesById, so its
			// lineage is empty and only unscoped attributes reach its schema.
			Guid categoryId = CommerceRecords.Id(category) ?? Guid.Empty;

			List<Guid> lineage = CategoryLineage(categoryId, categoriesById);

			// A leaf is described by itself and its ancestors: which ones
			// differs per branch, so the attribute list cannot sit at the
			// root schema even though it belongs to the type as a whole.
			List<Dictionary<string, object?>> inherited = attributes
				.Where(a =>
				{
					// An attribute with no category scope applies everywhere. A scoped one applies
					// when any of its categories is this category or one of its ancestors.
					List<Guid> scoped = AttributeCategories(a);
					return scoped.Count == 0 || scoped.Any(lineage.Contains);
				})
				.ToList();

			// The slug is preferred, and Name is used only when the slug text is null.
			string name = CommerceSchemaText.Pascal(CommerceJson.ToText(category.Get("Slug"))
				?? CommerceJson.ToText(category.Get("Name")));
			string key = $"{SpecificationsSchema}_{(name.Length > 0 ? name : "Category")}";
			int suffix = 2;
			// Duplicate keys get a counter starting at 2. For example, three categories that all
			// give Shoes produce SpecificationsSchema followed by _Shoes, then _Shoes2, then
			// _Shoes3.
			while (!usedNames.Add(key))
			{
				key = $"{SpecificationsSchema}_{name}{suffix}";
				suffix++;
			}

			// The lineage is leaf-first, so it is reversed. For example, [Sneakers, Shoes,
			// Apparel] becomes "Apparel › Shoes › Sneakers". Every id in the lineage came from
			// categoriesById, so the indexer finds it.
			string path = string.Join(" › ", lineage.AsEnumerable().Reverse()
				.Select(id => CommerceJson.ToText(categoriesById[id].Get("Name")) ?? ""));

			// Storing the category id on the definition is what lets GetSchema filter schemas by
			// category.
			definitions.Add(new SchemaDefinition(
				key,
				CommerceSchema.Products.Key,
				"Specifications",
				categoryId,
				$"Specifications of a product in {path}, keyed by attribute code: store-wide attributes plus those of this category and its parents.",
				SpecificationsJsonSchema(key, $"Specifications — {path}", inherited, false)));
		}

		if (settings.Has("Variants"))
		{
			// Options are only queried when Variants is enabled. When there are no options, no
			// VariantOptions schema is produced.
			records = await Query(CommerceSchema.Options);
			List<Dictionary<string, object?>> options = records
				.OrderBy(o => CommerceJson.ToInt(o.Get("SortOrder"), 0))
				.ToList();

			if (options.Count > 0)
			{
				// All option values are loaded in one query, and VariantOptionsJsonSchema matches
				// them to their option by id.
				List<Dictionary<string, object?>> values = await Query(CommerceSchema.OptionValues);
				definitions.Add(new SchemaDefinition(
					"VariantOptions",
					CommerceSchema.Variants.Key,
					"OptionValues",
					null,
					"The option values that identify a variant, keyed by option name (e.g. { Size: 'M', Color: 'Black' }).",
					VariantOptionsJsonSchema(options, values)));
			}
		}

		foreach (SchemaDefinition definition in FeatureSchemas(settings))
		{
			definitions.Add(definition);
		}

		// This runs last, so the feature schemas are numbered too.
		foreach (SchemaDefinition definition in definitions)
		{
			CommerceSchemaText.NumberProperties(definition.JsonSchema);
		}

		return definitions;
	}

	/// <summary>
	/// Follows Parent links upward and collects ids leaf-first. The walk stops at a null or unknown
	/// parent, or at an id already collected, so a cycle such as A to B to A ends with [A, B].
	/// </summary>
	private static List<Guid> CategoryLineage(Guid categoryId, Dictionary<Guid, Dictionary<string, object?>> categoriesById)
	{
		List<Guid> lineage = new();
		Guid? current = categoryId;
		while (current is Guid id && categoriesById.TryGetValue(id, out Dictionary<string, object?>? category) && lineage.Contains(id) == false)
		{
			lineage.Add(id);
			current = CommerceJson.ToGuid(category.Get("Parent"));
		}
		return lineage;
	}

	/// <summary>
	/// A missing or non-list Categories value gives an empty list, and entries that do not convert
	/// to a Guid are dropped.
	/// </summary>
	private static List<Guid> AttributeCategories(Dictionary<string, object?> attribute)
	{
		return (attribute.Get("Categories") as List<object?> ?? new List<object?>())
			.Select(CommerceJson.ToGuid)
			.Where(id => id is not null)
			.Select(id => id!.Value)
			.ToList();
	}

	private static JsonObject SpecificationsJsonSchema(string name, string? title,
		List<Dictionary<string, object?>> attributes, bool requiredOnlyGlobal)
	{
		JsonObject properties = new();
		List<string> required = new();

		foreach (Dictionary<string, object?> attribute in attributes)
		{
			string? code = CommerceJson.ToText(attribute.Get("Code"));
			// Attributes without a code are skipped, and a repeated code keeps the first
			// attribute's property.
			if (code is null || properties.ContainsKey(code))
			{
				continue;
			}

			properties[code] = AttributeJsonSchema(attribute);

			// In a category schema (requiredOnlyGlobal false), every required inherited attribute
			// becomes required. In the store-wide schema, only required attributes with no
			// category scope do.
			if (CommerceJson.ToBool(attribute.Get("IsRequired"), false)
				&& (!requiredOnlyGlobal || AttributeCategories(attribute).Count == 0))
			{
				required.Add(code);
			}
		}

		JsonObject schema = CommerceSchemaText.Root(name, null, properties, required, true);
		if (title is not null)
		{
			// Only category schemas pass a title. It becomes x-label, so the store-wide schema has
			// no x-label.
			schema["x-label"] = title;
		}
		return schema;
	}

	private static JsonObject AttributeJsonSchema(Dictionary<string, object?> attribute)
	{
		string label = CommerceJson.ToText(attribute.Get("Name")) ?? "";
		string inputType = CommerceJson.ToText(attribute.Get("InputType")) ?? "Text";
		// Choices are trimmed, blanks are dropped, and exact duplicates are removed. For example,
		// [" M", "M", ""] gives ["M"].
		List<string> choices = (attribute.Get("Choices") as List<object?> ?? new List<object?>())
			.Select(c => c?.ToString()?.Trim() ?? "")
			.Where(c => c.Length > 0)
			.Distinct()
			.ToList();

		JsonObject schema;
		switch (inputType)
		{
			case "Number":
				schema = CommerceSchemaText.Type("number", label);
				break;
			case "Boolean":
				schema = CommerceSchemaText.Type("boolean", label);
				break;
			// A Select with no usable choices falls through to the default and becomes a plain
			// string. A MultiSelect without choices becomes an array of free strings.
			case "Select" when choices.Count > 0:
				schema = CommerceSchemaText.Enum(choices, label);
				break;
			case "MultiSelect":
				JsonObject items = choices.Count > 0 ? CommerceSchemaText.Enum(choices, null) : CommerceSchemaText.Type("string", null);
				schema = CommerceSchemaText.Array(items, label);
				break;
			default:
				schema = CommerceSchemaText.Type("string", label);
				break;
		}

		// Date lands in the default branch as a string, and this adds the date format to it.
		if (inputType == "Date")
		{
			schema["format"] = "date";
		}
		if (inputType == "MultiSelect")
		{
			schema["uniqueItems"] = true;
		}

		// The raw InputType is always recorded, so an unknown type still shows its name even
		// though its schema is a string.
		schema["x-input-type"] = inputType;
		string? unit = CommerceJson.ToText(attribute.Get("Unit"));
		if (unit is not null)
		{
			schema["x-unit"] = unit;
		}
		string? group = CommerceJson.ToText(attribute.Get("GroupName"));
		if (group is not null)
		{
			schema["x-group"] = group;
		}
		if (CommerceJson.ToBool(attribute.Get("IsFilterable"), false))
		{
			schema["x-filterable"] = true;
		}
		// IsVisible defaults to true, so x-visible appears only when it is explicitly false.
		if (!CommerceJson.ToBool(attribute.Get("IsVisible"), true))
		{
			schema["x-visible"] = false;
		}
		return schema;
	}

	private static JsonObject VariantOptionsJsonSchema(
		List<Dictionary<string, object?>> options,
		List<Dictionary<string, object?>> optionValues)
	{
		JsonObject properties = new();

		foreach (Dictionary<string, object?> option in options)
		{
			string? name = CommerceJson.ToText(option.Get("Name"));
			Guid optionId = CommerceRecords.Id(option) ?? Guid.Empty;
			// An option without a name, or with a name already used, is skipped, so the first
			// option with each name wins.
			if (name is null || properties.ContainsKey(name))
			{
				continue;
			}

			// Option values are matched to their option through the Option reference and ordered
			// by SortOrder, which fixes the enum order.
			List<Dictionary<string, object?>> values = optionValues
				.Where(v => CommerceJson.ToGuid(v.Get("Option")) == optionId)
				.OrderBy(v => CommerceJson.ToInt(v.Get("SortOrder"), 0))
				.ToList();

			List<string> labels = values
				.Select(v => CommerceJson.ToText(v.Get("Label")) ?? "")
				.Where(l => l.Length > 0)
				.ToList();

			// With at least one labelled value, the property is an enum of the labels. Otherwise
			// it accepts any string.
			JsonObject property = labels.Count > 0 ? CommerceSchemaText.Enum(labels, name) : CommerceSchemaText.Type("string", name);
			string? display = CommerceJson.ToText(option.Get("DisplayType"));
			if (display is not null)
			{
				property["x-display-type"] = display;
			}

			// Colour swatches: value label → hex, only for values that have one.
			JsonObject swatches = new();
			foreach (Dictionary<string, object?> value in values)
			{
				string? label = CommerceJson.ToText(value.Get("Label"));
				string? hex = CommerceJson.ToText(value.Get("ColorHex"));
				// Only values that have both a label and a hex are included, and the first hex for
				// a repeated label is kept.
				if (label is not null && hex is not null && swatches.ContainsKey(label) == false)
				{
					swatches[label] = hex;
				}
			}
			if (swatches.Count > 0)
			{
				property["x-swatches"] = swatches;
			}

			property["x-filterable"] = true;

			properties[name] = property;
		}

		// No option is required, so a variant may list only some of its options.
		return CommerceSchemaText.Root("VariantOptions", null, properties, Array.Empty<string>(), true);
	}

	/// <summary>
	/// Yields one definition per enabled feature, in the fixed order Fitment, Nutrition, Addons,
	/// SizeChart. All of them target the Products entity.
	/// </summary>
	private static IEnumerable<SchemaDefinition> FeatureSchemas(StoreSettings settings)
	{
		string products = CommerceSchema.Products.Key;

		if (settings.Has("Fitment"))
		{
			yield return new SchemaDefinition(
				"ProductFitment", products, "Fitment", null,
				"One vehicle a part fits. Products.Fitment is an array of these.",
				CommerceSchemaText.Root("ProductFitment", null, new JsonObject
				{
					["Make"] = CommerceSchemaText.Type("string", "Make"),
					["Model"] = CommerceSchemaText.Type("string", "Model"),
					["YearFrom"] = CommerceSchemaText.Type("integer", "First model year"),
					["YearTo"] = CommerceSchemaText.Type("integer", "Last model year"),
					["Engine"] = CommerceSchemaText.Type("string", "Engine"),
					["Trim"] = CommerceSchemaText.Type("string", "Trim"),
				}, new[] { "Make", "Model" }, false));
		}

		if (settings.Has("Nutrition"))
		{
			JsonObject nutrition = new() { ["ServingSize"] = CommerceSchemaText.Type("string", "Serving size") };
			// Each nutrient becomes a number property with an x-unit. None of them is required.
			foreach ((string key, string label, string unit) in new[]
			{
				("Calories", "Calories", "kcal"), ("Protein", "Protein", "g"),
				("Carbohydrates", "Carbohydrates", "g"), ("Sugar", "Sugar", "g"),
				("Fat", "Fat", "g"), ("SaturatedFat", "Saturated fat", "g"),
				("Fiber", "Fiber", "g"), ("Sodium", "Sodium", "mg"),
			})
			{
				JsonObject number = CommerceSchemaText.Type("number", label);
				number["x-unit"] = unit;
				nutrition[key] = number;
			}
			yield return new SchemaDefinition("ProductNutrition", products, "Nutrition", null,
				"Nutrition facts per serving.", CommerceSchemaText.Root("ProductNutrition", null, nutrition, Array.Empty<string>(), false));
		}

		if (settings.Has("Addons"))
		{
			yield return new SchemaDefinition("ProductAddonGroup", products, "Addons", null,
				"A group of paid add-ons (e.g. Extra toppings). Products.Addons is an array of these.",
				CommerceSchemaText.Root("ProductAddonGroup", null, new JsonObject
				{
					["Name"] = CommerceSchemaText.Type("string", "Group name"),
					["Required"] = CommerceSchemaText.Type("boolean", "Shopper must choose"),
					["Multiple"] = CommerceSchemaText.Type("boolean", "Shopper may choose several"),
					["Choices"] = CommerceSchemaText.Array(CommerceSchemaText.Object(new JsonObject
					{
						["Name"] = CommerceSchemaText.Type("string", "Choice"),
						["Price"] = CommerceSchemaText.Type("number", "Extra price"),
					}, new[] { "Name", "Price" }, null), "Choices"),
				}, new[] { "Name", "Choices" }, false));
		}

		if (settings.Has("SizeChart"))
		{
			yield return new SchemaDefinition("ProductSizeChart", products, "SizeChart", null,
				"Size chart: column headings and one row of cells per size.",
				CommerceSchemaText.Root("ProductSizeChart", null, new JsonObject
				{
					["Unit"] = CommerceSchemaText.Type("string", "Measurement unit"),
					["Columns"] = CommerceSchemaText.Array(CommerceSchemaText.Type("string", null), "Column headings"),
					["Rows"] = CommerceSchemaText.Array(CommerceSchemaText.Array(CommerceSchemaText.Type("string", null), null), "Rows of cells"),
				}, new[] { "Columns", "Rows" }, false));
		}
	}
}
