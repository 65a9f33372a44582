/*
 * Installs a theme and keeps its pages in step with it. The work runs under a shared gate.
 * ApplyTheme saves or updates the theme row, upserts a navbar and footer, then matches each
 * supplied page to a stored page by the theme code and page key in its Variables JSON, updating or
 * creating it. It activates the theme last and returns the active theme plus a per-page report.
 * SaveThemeValues replaces only the stored Values of a theme found by id or code.
 */
using System.Collections.Concurrent;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.App.Website.Studio.Extensions;
using TalteRex.App.Website.Studio.Interfaces;
using TalteRex.App.Website.Studio.Models;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Primitives;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TalteRex.App.Website.Studio
{
    public partial class WebsiteStudioApp : TalteRexAppBase, IWebsiteStudioApp
    {
        public async Task<APIResult> ApplyTheme(object obj)
        {
            // Every ApplyTheme call is serialised here, because theme codes, theme names and page
            // slugs are made unique against a snapshot read later in the call. The finally block
            // releases the gate on every path, early returns included.
            await ThemesGate.WaitAsync();
            try
            {
                ApplyThemeRequestModel? request = ReadRequest<ApplyThemeRequestModel>(obj);
                if (string.IsNullOrWhiteSpace(request?.Code) || string.IsNullOrWhiteSpace(request.Name))
                {
                    return ErrorCodes.Get().WebsiteStudioApp().OBROVIK_APP_WEBSITE_STUDIO_THEME_IS_REQUIRED.GetAPIResult();
                }

                await EnsureThemesCollection();
                Guid userId = await GetUserId();
                List<Dictionary<string, object?>> themes = await Query("OBROVIK_APP_WEBSITE_STUDIO_THEMES", new List<DatabaseQuerySearchItem>());

                Dictionary<string, object?>? existing = null;
                if (request.ThemeId != null)
                {
                    Guid themeId = request.ThemeId.Value;
                    // A given ThemeId must match a stored row, compared through SameId against the
                    // Guid's string form. An unknown id is an error rather than a new theme.
                    existing = themes.FirstOrDefault(t => SameId(t.GetValueOrDefault("Id"), themeId.ToString()));
                    if (existing == null)
                    {
                        return ErrorCodes.Get().WebsiteStudioApp().OBROVIK_APP_WEBSITE_STUDIO_THEME_NOT_FOUND.GetAPIResult();
                    }
                }

                // An omitted Publish means the theme is published.
                bool publish = request.Publish ?? true;
                // A theme being re-applied keeps its stored Code and Name, and the request's Code
                // and Name are ignored. A new theme gets a code from NextThemeCode and a name made
                // distinct from every stored theme name.
                string code = existing?.GetValueOrDefault("Code")?.ToString() ?? NextThemeCode(request.Code, themes);
                string name = existing?.GetValueOrDefault("Name")?.ToString() ?? Unique(request.Name, themes.Select(t => t.GetValueOrDefault("Name")?.ToString()), " ");

                // Values supplied as a JSON object replace the stored values. Any other shape
                // falls back to the stored Values.
                JObject values = request.Values as JObject ?? ParseObject(existing?.GetValueOrDefault("Values"));
                // When the incoming values have no custom CSS entry, the one already stored is
                // copied in, so re-applying a theme does not drop CSS that editors added.
                if (values[CustomCssKey] == null && ParseObject(existing?.GetValueOrDefault("Values"))[CustomCssKey] is JToken keptCss)
                {
                    values[CustomCssKey] = keptCss;
                }

                // Styles and Fonts are stored as JSON array strings and Settings as compact JSON
                // ("{}" when absent). Version, Target and BaseUrl become empty strings when
                // missing.
                Dictionary<string, object?> themeData = new()
                {
                    ["Code"] = code,
                    ["Name"] = name,
                    ["Version"] = request.Version ?? "",
                    ["Target"] = request.Target ?? "",
                    ["BaseUrl"] = request.BaseUrl ?? "",
                    ["Styles"] = JsonConvert.SerializeObject(request.Styles ?? new List<string>()),
                    ["Fonts"] = JsonConvert.SerializeObject(request.Fonts ?? new List<string>()),
                    ["Settings"] = request.Settings?.ToString(Formatting.None) ?? "{}",
                    ["Values"] = values.ToString(Formatting.None)
                };

                object? rowId;
                if (existing != null)
                {
                    rowId = existing["Id"];
                    // IsActive is not part of themeData, so an update leaves the theme's active
                    // state as it was.
                    await Update("OBROVIK_APP_WEBSITE_STUDIO_THEMES", rowId, themeData, true);
                }
                else
                {
                    // New themes start inactive, and only PublishRow below activates them.
                    themeData["IsActive"] = false;
                    APIResult inserted = await Insert("OBROVIK_APP_WEBSITE_STUDIO_THEMES", themeData, userId);
                    if (!inserted.Success)
                    {
                        return inserted;
                    }
                    object? id = InsertedId(inserted);
                    if (id == null)
                    {
                        // When the insert result carries no id, the row is found again by its
                        // code. If that also fails, rowId stays null and publishing is skipped.
                        List<Dictionary<string, object?>> fresh = await Query("OBROVIK_APP_WEBSITE_STUDIO_THEMES", CodeEquals(code));
                        id = fresh.FirstOrDefault()?.GetValueOrDefault("Id");
                    }
                    rowId = id;
                }

                // A navbar or footer is written only when the request carries content for it. It
                // is named after the final theme name, and its returned id is later linked into
                // every page of this call.
                string? navbarId = request.Navbar?.Content == null ? null : await UpsertChrome("OBROVIK_APP_WEBSITE_STUDIO_NAVBARS", name + " navbar", request.Navbar.Content, request.Overwrite, userId);
                string? footerId = request.Footer?.Content == null ? null : await UpsertChrome("OBROVIK_APP_WEBSITE_STUDIO_FOOTERS", name + " footer", request.Footer.Content, request.Overwrite, userId);

                // Pages are created, or reset on overwrite, as drafts unless the theme is being
                // published now or was already active.
                bool themeIsLive = publish || IsTrue(existing?.GetValueOrDefault("IsActive"));
                // The page snapshot is read once. Created pages are appended to it so later
                // iterations count their names and slugs when making new ones unique.
                List<Dictionary<string, object?>> pages = await Query("OBROVIK_APP_WEBSITE_STUDIO_PAGES", new List<DatabaseQuerySearchItem>());
                List<Dictionary<string, object?>> report = new();

                foreach (ThemePageModel themePage in request.Pages ?? new List<ThemePageModel>())
                {
                    // Pages without a key are skipped and do not appear in the report.
                    if (string.IsNullOrWhiteSpace(themePage.Key))
                    {
                        continue;
                    }

                    // A null Content becomes "[]". A string token is stored as its raw text and
                    // any other token as compact JSON. For example, the string "[{\"a\":1}]" and
                    // the array [{"a":1}] both end up as [{"a":1}].
                    string content = themePage.Content == null
                        ? "[]"
                        : (themePage.Content.Type == JTokenType.String ? themePage.Content.Value<string>() ?? "[]" : themePage.Content.ToString(Formatting.None));

                    // A stored page belongs to this theme page when its Variables hold theme equal
                    // to the theme code and themePage equal to the page key. Because of this,
                    // re-applying a theme finds the same pages again.
                    Dictionary<string, object?>? existingPage = pages.FirstOrDefault(p =>
                    {
                        JObject explicitVariables = ParseObject(p.GetValueOrDefault("Variables"));
                        return SameText(explicitVariables.Value<string>("theme"), code) && SameText(explicitVariables.Value<string>("themePage"), themePage.Key);
                    });

                    JObject variables = existingPage != null ? ParseObject(existingPage.GetValueOrDefault("Variables")) : new JObject();
                    if (themePage.Variables is JObject supplied)
                    {
                        // Supplied variables are merged over the stored ones, and arrays are
                        // replaced rather than combined. For example, stored {"tags":["a","b"]}
                        // merged with {"tags":["c"]} gives {"tags":["c"]}.
                        variables.Merge(supplied, new JsonMergeSettings { MergeArrayHandling = MergeArrayHandling.Replace });
                    }
                    // These identity keys are written after the merge, so supplied variables
                    // cannot detach the page from its theme.
                    variables["theme"] = code;
                    variables["themePage"] = themePage.Key;
                    // Role, route and layout are overwritten only by non-blank values. Otherwise
                    // the stored ones stay.
                    if (!string.IsNullOrWhiteSpace(themePage.Role))
                    {
                        variables["role"] = themePage.Role;
                    }
                    if (!string.IsNullOrWhiteSpace(themePage.Route))
                    {
                        variables["route"] = NormalizePath(themePage.Route);
                    }
                    if (!string.IsNullOrWhiteSpace(themePage.Layout))
                    {
                        variables["layout"] = themePage.Layout;
                    }
                    // When no navbar or footer was written in this call, the page keeps any link
                    // it already had.
                    if (navbarId != null)
                    {
                        variables["navbar"] = navbarId;
                    }
                    if (footerId != null)
                    {
                        variables["footer"] = footerId;
                    }

                    // An existing page always gets the merged variables. Its content and draft
                    // flag change only when Overwrite is set, and the page stays a draft whenever
                    // IsLeftOut returns true for its variables.
                    if (existingPage != null)
                    {
                        object? pageId = existingPage["Id"];
                        Dictionary<string, object?> pageUpdate = new()
                        {
                            ["Variables"] = variables.ToString(Formatting.None)
                        };
                        if (request.Overwrite)
                        {
                            pageUpdate["Content"] = content;
                            pageUpdate["IsDraft"] = !themeIsLive || IsLeftOut(variables);
                        }
                        await Update("OBROVIK_APP_WEBSITE_STUDIO_PAGES", pageId, pageUpdate, true);
                        report.Add(new Dictionary<string, object?> { ["Key"] = themePage.Key, ["Id"] = pageId, ["Route"] = variables.Value<string>("route"), ["Outcome"] = request.Overwrite ? "Replaced" : "Kept" });
                        continue;
                    }

                    // New names and slugs are made distinct from all pages seen so far, joined
                    // with a space for names and a hyphen for slugs. The slug comes from Slug or,
                    // failing that, the key, passed through Slugify.
                    string pageName = Unique(themePage.Name ?? themePage.Key, pages.Select(p => p.GetValueOrDefault("Name")?.ToString()), " ");
                    string slug = Unique(Slugify(themePage.Slug ?? themePage.Key), pages.Select(p => p.GetValueOrDefault("Slug")?.ToString()), "-");
                    Dictionary<string, object?> pageData = new()
                    {
                        ["Name"] = pageName,
                        ["Slug"] = slug,
                        ["Description"] = themePage.Description ?? "",
                        ["Content"] = content,
                        ["IsDraft"] = !themeIsLive || IsLeftOut(variables),
                        ["ShowInSearchEngine"] = themePage.ShowInSearchEngine ?? true,
                        ["PageMode"] = Guid.Parse("25015c8d-7bd8-4c26-a3d6-a9ba0f7d9058"),
                        ["Variables"] = variables.ToString(Formatting.None)
                    };
                    APIResult inserted = await Insert("OBROVIK_APP_WEBSITE_STUDIO_PAGES", pageData, userId);
                    if (!inserted.Success)
                    {
                        // A failed insert is returned at once and the loop ends. Rows written
                        // earlier in this call stay written.
                        return inserted;
                    }
                    object? id = InsertedId(inserted);
                    if (id == null)
                    {
                        List<Dictionary<string, object?>> fresh = await Query("OBROVIK_APP_WEBSITE_STUDIO_PAGES", SlugEquals(slug));
                        id = fresh.FirstOrDefault()?.GetValueOrDefault("Id");
                    }
                    // An empty string stands in for an id that could not be recovered, so the
                    // entry still counts for name and slug checks.
                    pages.Add(new Dictionary<string, object?>(pageData) { ["Id"] = id ?? "" });
                    report.Add(new Dictionary<string, object?> { ["Key"] = themePage.Key, ["Id"] = id, ["Route"] = variables.Value<string>("route"), ["Outcome"] = "Created" });
                }

                if (publish && rowId != null)
                {
                    // Activation runs after the pages are written and only when a theme row id is
                    // known.
                    await PublishRow(rowId, code, userId);
                }

                Dictionary<string, object?> data = new()
                {
                    ["ThemeId"] = rowId,
                    ["Code"] = code,
                    ["Name"] = name,
                    ["IsLive"] = publish || IsTrue(existing?.GetValueOrDefault("IsActive"))
                };
                // The active theme info is read after publishing, so it reflects the theme just
                // activated.
                data["Theme"] = await ActiveThemeInfo();
                data["Pages"] = report;
                return SuccessCodes.Get().WebsiteStudioApp().THEME_APPLIED.GetAPIResult(data);
            }
            catch (TalteRexException ex)
            {
                return ex.GetAPIResult();
            }
            catch (Exception ex)
            {
                // Unexpected exceptions become the generic error carrying the exception message,
                // and the gate is still released.
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(ex.Message);
            }
            finally
            {
                ThemesGate.Release();
            }
        }

        public async Task<APIResult> SaveThemeValues(object obj)
        {
            try
            {
                SaveThemeValuesRequestModel? request = ReadRequest<SaveThemeValuesRequestModel>(obj);
                // Either a ThemeId or a non-blank Code is required.
                if (request == null || (request.ThemeId == null && string.IsNullOrWhiteSpace(request.Code)))
                {
                    return ErrorCodes.Get().WebsiteStudioApp().OBROVIK_APP_WEBSITE_STUDIO_THEME_IS_REQUIRED.GetAPIResult();
                }

                await EnsureThemesCollection();
                Dictionary<string, object?>? theme;
                // ThemeId takes precedence over Code when both are given.
                if (request.ThemeId != null)
                {
                    Guid themeId = request.ThemeId.Value;
                    List<Dictionary<string, object?>> themes = await Query("OBROVIK_APP_WEBSITE_STUDIO_THEMES", new List<DatabaseQuerySearchItem>());
                    theme = themes.FirstOrDefault(t => SameId(t.GetValueOrDefault("Id"), themeId.ToString()));
                }
                else
                {
                    // A lookup by code takes the first matching row.
                    theme = (await Query("OBROVIK_APP_WEBSITE_STUDIO_THEMES", CodeEquals(request.Code!))).FirstOrDefault();
                }
                if (theme == null)
                {
                    return ErrorCodes.Get().WebsiteStudioApp().OBROVIK_APP_WEBSITE_STUDIO_THEME_NOT_FOUND.GetAPIResult();
                }

                // The whole Values column is replaced, without keeping custom CSS. A missing or
                // non-object Values stores {}.
                JObject values = request.Values as JObject ?? new JObject();
                await Update("OBROVIK_APP_WEBSITE_STUDIO_THEMES", theme["Id"], new Dictionary<string, object?>
                {
                    ["Values"] = values.ToString(Formatting.None)
                }, true);
                // The response describes the active theme, which is not necessarily the theme just
                // edited.
                Dictionary<string, object?> data = await ActiveThemeInfo();
                return SuccessCodes.Get().WebsiteStudioApp().THEME_APPLIED.GetAPIResult(data);
            }
            catch (TalteRexException ex)
            {
                return ex.GetAPIResult();
            }
            catch (Exception ex)
            {
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(ex.Message);
            }
        }
    }
}
