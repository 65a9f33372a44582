/*
 * The release checks that need no network: the shape of store identifiers, keys and ids on the
 * project card, and what a fetched privacy policy or app-ads.txt page must contain. Each check
 * answers a ReleaseVerdict whose detail says what was found.
 */
using System.Text.RegularExpressions;
using TalteRex.App.GameStudio.Helpers;

namespace TalteRex.App.GameStudio.Rules;

public static class ReleaseRules
{
	static readonly Regex PackageId = new(@"^[A-Za-z][A-Za-z0-9_]*(\.[A-Za-z][A-Za-z0-9_]*)+$", RegexOptions.Compiled);
	static readonly Regex BundleId = new(@"^[A-Za-z0-9-]+(\.[A-Za-z0-9-]+)+$", RegexOptions.Compiled);
	static readonly Regex ProductId = new(@"^[a-z0-9][a-z0-9_.]{0,99}$", RegexOptions.Compiled);
	static readonly Regex AdMobAppId = new(@"^ca-app-pub-(\d{16})~\d{10}$", RegexOptions.Compiled);

	/// <summary>The "Entitlements" value as a list: a JSON list or comma-separated text, trimmed,
	/// blanks and repeats dropped.</summary>
	public static List<string> Entitlements(Dictionary<string, object?> card)
	{
		var value = GsJson.Get(card, "Entitlements");
		var items = value is IEnumerable<object?> list && value is not string
			? list.Select(GsJson.ToText)
			: (GsJson.ToText(value) ?? "").Split(',');
		return items.Select(item => item?.Trim()).Where(item => !string.IsNullOrEmpty(item))
			.Select(item => item!).Distinct(StringComparer.Ordinal).ToList();
	}

	/// <summary>The part after the last dot: "com.studio.tiles" gives "tiles".</summary>
	public static string? LastSegment(string? id) =>
		string.IsNullOrWhiteSpace(id) ? null : id.Trim().Split('.').Last() is { Length: > 0 } last ? last : null;

	public static ReleaseVerdict CheckPackageId(string? id) =>
		id is null ? ReleaseVerdict.Fail("No package id on the project card.")
		: PackageId.IsMatch(id) ? ReleaseVerdict.Pass($"{id} is a valid Android package name.")
		: ReleaseVerdict.Fail($"'{id}' is not an Android package name: dot-separated parts, each starting with a letter.");

	public static ReleaseVerdict CheckBundleId(string? id) =>
		id is null ? ReleaseVerdict.Fail("No bundle id on the project card.")
		: BundleId.IsMatch(id) ? ReleaseVerdict.Pass($"{id} is a valid bundle id.")
		: ReleaseVerdict.Fail($"'{id}' is not a bundle id: dot-separated parts of letters, digits and hyphens.");

	/// <summary>Every product needs a store-valid id starting with the app's name, no id twice,
	/// and any entitlement it grants must be one of the card's entitlements.</summary>
	public static ReleaseVerdict CheckCatalogue(List<Dictionary<string, object?>> products, string? app, List<string> entitlements)
	{
		if (products.Count == 0) return ReleaseVerdict.Fail("No products on the project card.");
		var seen = new HashSet<string>(StringComparer.Ordinal);
		foreach (var product in products)
		{
			var id = GsJson.ToText(GsJson.Get(product, "Id"));
			if (id is null || !ProductId.IsMatch(id))
				return ReleaseVerdict.Fail($"'{id}' is not a store product id: lower-case letters, digits, '_' and '.'.");
			if (app is not null && !id.StartsWith(app.ToLowerInvariant(), StringComparison.Ordinal))
				return ReleaseVerdict.Fail($"{id} does not start with the app's name '{app.ToLowerInvariant()}'.");
			if (!seen.Add(id)) return ReleaseVerdict.Fail($"{id} is listed twice.");
			if (GsJson.ToText(GsJson.Get(product, "Entitlement")) is { } entitlement && !entitlements.Contains(entitlement))
				return ReleaseVerdict.Fail($"{id} grants '{entitlement}', which is not among the card's entitlements.");
		}
		return ReleaseVerdict.Pass($"{products.Count} product{(products.Count > 1 ? "s" : "")} ready for the stores.");
	}

	/// <summary>A public SDK key is its store's prefix followed by the key itself.</summary>
	public static ReleaseVerdict CheckPublicKey(string? key, string prefix) =>
		key is null ? ReleaseVerdict.Fail("No public SDK key on the project card.")
		: key.StartsWith(prefix, StringComparison.Ordinal) && key.Length > prefix.Length + 8 && key.All(c => char.IsAsciiLetterOrDigit(c) || c == '_')
			? ReleaseVerdict.Pass($"The key has the {prefix} form.")
			: ReleaseVerdict.Fail($"A public SDK key for this store starts with {prefix}.");

	/// <summary>A service account of the card's cloud project.</summary>
	public static ReleaseVerdict CheckServiceAccount(string? email, string? project)
	{
		if (email is null || project is null)
			return ReleaseVerdict.Fail("Put the service account e-mail and its cloud project id on the project card.");
		return email.EndsWith($"@{project}.iam.gserviceaccount.com", StringComparison.OrdinalIgnoreCase) && email.IndexOf('@') > 0
			? ReleaseVerdict.Pass($"{email} is a service account of {project}.")
			: ReleaseVerdict.Fail($"{email} is not a service account of the cloud project {project}.");
	}

	public static ReleaseVerdict CheckAdMobAppId(string? id) =>
		id is null ? ReleaseVerdict.Fail("No AdMob app id on the project card.")
		: AdMobAppId.IsMatch(id) ? ReleaseVerdict.Pass($"{id} is an AdMob app id.")
		: ReleaseVerdict.Fail($"'{id}' is not an AdMob app id (ca-app-pub-<16 digits>~<10 digits>).");

	/// <summary>The publisher id an AdMob app id belongs to, or null.</summary>
	public static string? PublisherOf(string? adId) =>
		adId is not null && AdMobAppId.Match(adId) is { Success: true } match ? "pub-" + match.Groups[1].Value : null;

	/// <summary>The policy page must speak of advertising when the game shows ads, of children
	/// when it is made for them, and hold every anchor the card lists.</summary>
	public static ReleaseVerdict CheckPolicyPage(string? page, bool ads, bool kids, List<string> anchors)
	{
		var text = page ?? "";
		var missing = new List<string>();
		if (ads && !text.Contains("advertis", StringComparison.OrdinalIgnoreCase)) missing.Add("advertising");
		if (kids && !text.Contains("children", StringComparison.OrdinalIgnoreCase)) missing.Add("children");
		missing.AddRange(anchors.Where(anchor => !text.Contains(anchor, StringComparison.OrdinalIgnoreCase)));
		return missing.Count == 0
			? ReleaseVerdict.Pass("The privacy policy answers and covers what the card calls for.")
			: ReleaseVerdict.Fail("The privacy policy does not mention: " + string.Join(", ", missing) + ".");
	}

	/// <summary>app-ads.txt must hold a line "google.com, pub-..., DIRECT" for the publisher.</summary>
	public static ReleaseVerdict CheckAppAdsTxt(string? content, string publisher)
	{
		var listed = (content ?? "").Split('\n')
			.Select(line => line.Split('#')[0].Split(',').Select(field => field.Trim()).ToArray())
			.Any(fields => fields.Length >= 3
				&& fields[0].Equals("google.com", StringComparison.OrdinalIgnoreCase)
				&& fields[1].Equals(publisher, StringComparison.OrdinalIgnoreCase)
				&& fields[2].Equals("DIRECT", StringComparison.OrdinalIgnoreCase));
		return listed
			? ReleaseVerdict.Pass($"app-ads.txt lists {publisher} as DIRECT.")
			: ReleaseVerdict.Fail($"app-ads.txt has no line 'google.com, {publisher}, DIRECT'.");
	}
}
