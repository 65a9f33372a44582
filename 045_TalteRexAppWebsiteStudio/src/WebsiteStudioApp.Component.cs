/*
 * Builds a storefront brand from the shop's storefront record, cleans brand settings field by
 * field, and turns a brand into theme variables, site values and head tags. ShopBrand maps the
 * shop record's fields to brand names and passes them through CleanBrand, so shop data and saved
 * settings obey the same rules. BrandSite produces the site object that BrandHead reads, while
 * BrandVars turns the same brand into CSS custom properties on its own. EnsureBrandingCollection
 * remembers success in _brandingReady. Install and UnInstall act per phase: schema creation must
 * come before the data phase, which registers the collections and seeds records into them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Database;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TalteRex.App.Website.Studio.Constants;
using TalteRex.App.Website.Studio.Interfaces;

namespace TalteRex.App.Website.Studio
{
    public partial class WebsiteStudioApp : TalteRexAppBase, IWebsiteStudioApp
    {
        /// <summary>
        /// componentContext is required and a null one throws at once; the accessor and logger are
        /// stored as given, with no null check.
        /// </summary>
        public WebsiteStudioApp(IComponentContext componentContext, IHttpContextAccessor httpContextAccessor, ILogger<WebsiteStudioApp> logger)
        {
            _componentContext = componentContext ?? throw new InvalidOperationException("ComponentContext must be provided via factory in WebsiteStudioApp");
            _httpContextAccessor = httpContextAccessor;
            _logger = logger;
        }

        // The brand a storefront is shown with, read off the shop's own store/storefront record
        // rather than anything Website Studio keeps. It is never written back to that record.
        private async Task<JObject> ShopBrand()
        {
            try
            {
                // The ecommerce storefront action is called with empty data. A failed call or one
                // with no data yields an empty brand, the same as a thrown exception below.
                var response = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
                {
                    Action = "OBROVIK_APP_ECOMMERCE_GET_STOREFRONT",
                    Data = new JObject(),
                });

                if (!response.Success || response.Data == null)
                {
                    return new JObject();
                }

                var shop = JObject.FromObject(response.Data);
                // Only non-blank parts are joined, in a fixed order. Example: Address " 1 Main St
                // ", City "" and Country "UK" give "1 Main St, UK". If all three are blank the
                // result is "", which CleanBrand then drops.
                var address = string.Join(", ", new[] { "Address", "City", "Country" }
                    .Select(k => shop.Value<string>(k)?.Trim())
                    .Where(v => !string.IsNullOrEmpty(v)));

                // The shop's field names (StoreName, Logo) are renamed to brand names first,
                // because CleanBrand discards any key that BrandFields does not list.
                return CleanBrand(new JObject
                {
                    ["Name"]    = shop.Value<string>("StoreName"),
                    ["Tagline"] = shop.Value<string>("Tagline"),
                    ["LogoUrl"] = shop.Value<string>("Logo"),
                    ["Email"]   = shop.Value<string>("Email"),
                    ["Phone"]   = shop.Value<string>("Phone"),
                    ["Address"] = address,
                });
            }
            catch (Exception ex)
            {
                // An unreadable shop record leaves the storefront on its own internal defaults.
                _logger.LogDebug("Website Studio could not read the shop's details for branding: {Error}", ex.Message);
                return new JObject();
            }
        }

        /// <summary>
        /// Keeps only keys listed in BrandFields and applies one rule per field kind. A value that
        /// fails its rule is left out rather than rejected, so one bad field never stops the rest
        /// from saving. Every kept value is a string.
        /// </summary>
        internal static JObject CleanBrand(JObject values)
        {
            var brand = new JObject();
            foreach (var property in values.Properties())
            {
                if (!BrandFields.TryGetValue(property.Name, out var max))
                {
                    continue;
                }

                // The key is stored in the spelling BrandFields uses, and the exact-name checks
                // below compare against that spelling.
                var name = BrandFields.Keys.First(k => string.Equals(k, property.Name, StringComparison.OrdinalIgnoreCase));
                // Only scalar tokens count; objects, arrays and nulls become "" and are skipped. A
                // JSON boolean true reads as "True" and a number 48 as "48", which the flag and
                // height rules below accept.
                var value = (property.Value.Type == JTokenType.String || property.Value.Type == JTokenType.Integer || property.Value.Type == JTokenType.Float || property.Value.Type == JTokenType.Boolean)
                    ? property.Value.ToString().Trim()
                    : "";
                if (value.Length == 0)
                {
                    continue;
                }

                // A null result from CleanDesignField drops the field. Any other result replaces
                // the value and is still subject to the length cap further down.
                if (DesignFields.Contains(name))
                {
                    var cleaned = CleanDesignField(name, value);
                    if (cleaned == null)
                    {
                        continue;
                    }

                    value = cleaned;
                }
                else if (name == "AuthenticationEnabled" || name == "SignupEnabled" || name == "GuestHomeEnabled" || name == "SiteEnabled")
                {
                    // A checkbox posts "on" and would otherwise be stored as given.
                    if (!bool.TryParse(value, out var flag))
                    {
                        continue;
                    }

                    // The stored text is always lowercase. A JSON true ("True") becomes "true",
                    // while "on" or "1" fails the parse and the field is omitted.
                    value = flag ? "true" : "false";
                }
                else if (name == "LoginPageId" || name == "SplashPageId")
                {
                    // A page's id, or nothing at all. Anything else is not a page id and is dropped.
                    if (!Guid.TryParse(value, out _))
                    {
                        continue;
                    }
                }
                else if (name is "Primary" or "OnPrimary" or "Accent" or "Background" or "Surface" or "Text" or "Muted" or "Dark")
                {
                    // Lowercasing stores "#FF8800" as "#ff8800", so one colour has one spelling.
                    if (!HexColour.IsMatch(value))
                    {
                        continue;
                    }

                    value = value.ToLowerInvariant();
                }
                else if (name == "Mark")
                {
                    // How the brand is drawn where a logo is expected - logo, name, or both. Anything
                    // else is not a mark and is dropped.
                    if (value != "logo" && value != "name" && value != "both")
                    {
                        continue;
                    }
                }
                else if (name == "LogoHeight")
                {
                    // Height of the logo in the header. Clamped rather than refused, because a brand
                    // re-saved with an out-of-range number should still save.
                    if (!int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var height))
                    {
                        continue;
                    }

                    // Example: "500" is stored as "160" and "4" as "16". Text that is not a whole
                    // number, such as "48px", is dropped.
                    value = Math.Clamp(height, 16, 160).ToString(CultureInfo.InvariantCulture);
                }
                else if (name.EndsWith("Url"))
                {
                    if (!Regex.IsMatch(value, @"^(https?://|/)", RegexOptions.IgnoreCase) && !value.StartsWith("data:image/", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                }
                else if (SocialBase.TryGetValue(name, out var network))
                {
                    // A social link accepts a bare handle or a full address, and is kept as one of the two.
                    value = SocialLink(value, network);
                    if (value.Length == 0)
                    {
                        continue;
                    }
                }
                else if (name == "Email" && !Regex.IsMatch(value, @"^[^\s@<>""]+@[^\s@<>""]+$"))
                {
                    continue;
                }

                // A value longer than the field's maximum from BrandFields is cut to that length.
                // data:image/ values are exempt, so an embedded image is never cut short.
                if (value.Length > max && !value.StartsWith("data:image/", StringComparison.OrdinalIgnoreCase))
                {
                    value = value[..max];
                }

                // If two incoming keys differ only in case, both resolve to the same name here,
                // and the later one overwrites the earlier.
                brand[name] = value;
            }

            return brand;
        }

        // A bare handle - "@alex", "facebook.com/alex" - becomes the network's own address. Something
        // that is already a web address is kept as it is.
        private static string SocialLink(string text, string network)
        {
            if (Regex.IsMatch(text, @"^https?://", RegexOptions.IgnoreCase))
            {
                return text;
            }

            if (Regex.IsMatch(text, @"^(www\.)?[a-z0-9-]+(\.[a-z0-9-]+)+/", RegexOptions.IgnoreCase))
            {
                return "https://" + text;
            }

            // "@alex" becomes "alex" and is appended to the network's base. A handle containing
            // spaces, or longer than 100 characters, gives "", and CleanBrand drops the field.
            var handle = text.TrimStart('@');
            return Regex.IsMatch(handle, @"^[A-Za-z0-9._-]{1,100}$")
                ? network + handle
                : "";
        }

        // What a public page is drawn with: the Brand and Site tabs, read as the variables the
        // storefront and the Designer both use to theme themselves.
        internal static JObject BrandSite(JObject brand, string css)
        {
            // Missing keys and whitespace both read as "", so every length check below treats them
            // alike.
            string S(string key) => brand.Value<string>(key)?.Trim() ?? "";

            // A site with a dark background is given the dark-background logo when there is one;
            // otherwise the ordinary logo, falling back to the dark one.
            var logo = S("LogoUrl");
            var logoDark = S("LogoDarkUrl");
            // The background is the last --shop-bg value in css. Example: "#111111" has luminance
            // of about 0.0056, which is below 0.2, so a set LogoDarkUrl is used. A light, missing
            // or unparsable background uses LogoUrl, falling back to LogoDarkUrl.
            var logoFor = IsDark(LastCssValue(css, "--shop-bg")) && logoDark.Length > 0 ? logoDark : logo.Length > 0 ? logo : logoDark;

            // What to draw where a logo is expected: the mark alone while there is one, otherwise the
            // brand written out, so a store with no mark at all still shows something.
            var mark = logoFor.Length == 0 ? "name" : S("Mark") is { Length: > 0 } chosen ? chosen : "logo";

            var site = new JObject
            {
                ["name"] = S("Name") is { Length: > 0 } ? S("Name") : "My Store",
                ["tagline"] = S("Tagline"),
                ["description"] = S("Description"),
                ["logo"] = logoFor,
                ["logoDark"] = logoDark.Length > 0 ? logoDark : logo,
                ["mark"] = mark,
                ["favicon"] = S("FaviconUrl"),
                ["shareImage"] = S("ShareImageUrl"),
                ["email"] = S("Email"),
                ["phone"] = S("Phone"),
                ["address"] = S("Address"),
                ["year"] = DateTime.UtcNow.Year.ToString(CultureInfo.InvariantCulture),
                ["primary"] = S("Primary"),
                ["accent"] = S("Accent"),
            };

            foreach (var network in SocialBase.Keys)
            {
                // Each SocialBase key is written in lowercase, and an unset network is "" rather
                // than absent.
                site[network.ToLowerInvariant()] = S(network);
            }

            return site;
        }

        /// <summary>
        /// Returns "property:value" strings without trailing semicolons, leaving the joining to the
        /// caller. A null brand gives an empty list. Only colours that match HexColour are emitted,
        /// so an unset or invalid colour leaves the stylesheet's default in force.
        /// </summary>
        internal static List<string> BrandVars(JObject brand)
        {
            var vars = new List<string>();
            if (brand == null)
            {
                return vars;
            }

            // Primary and Accent are carried only where they were chosen. A contrast colour left unset
            // is picked to read against the colour it sits on.
            var primary = brand.Value<string>("Primary");
            if (primary != null && HexColour.IsMatch(primary))
            {
                vars.Add($"--shop-primary:{primary}");
                var onPrimary = brand.Value<string>("OnPrimary");
                // A valid OnPrimary wins; otherwise TextOn picks the text colour. For example, a
                // primary of "#000000" gets "#ffffff".
                vars.Add($"--shop-primary-text:{(onPrimary != null && HexColour.IsMatch(onPrimary) ? onPrimary : TextOn(primary))}");
                // The same colour drives an ordinary site's own palette.
                vars.Add($"--site-primary:{primary}");
            }

            var accent = brand.Value<string>("Accent");
            if (accent != null && HexColour.IsMatch(accent))
            {
                vars.Add($"--shop-accent:{accent}");
                // Accent has no stored contrast colour, so its text colour is always computed.
                vars.Add($"--shop-accent-text:{TextOn(accent)}");
                vars.Add($"--site-accent:{accent}");
            }

            // Everything beyond those two runs only through the site variables an ordinary website uses.
            foreach (var (field, name) in new[]
            {
                ("Background", "bg"),
                ("Surface", "surface"),
                ("Text", "text"),
                ("Muted", "muted"),
                ("Dark", "dark"),
            })
            {
                var colour = brand.Value<string>(field);
                if (colour != null && HexColour.IsMatch(colour))
                {
                    vars.Add($"--site-{name}:{colour}");
                }
            }

            // The range is enforced again here because any JObject can be passed in, not only a
            // cleaned one. A stored "200" gives "--site-logo-height:160px".
            if (int.TryParse(brand.Value<string>("LogoHeight"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var height))
            {
                vars.Add($"--site-logo-height:{Math.Clamp(height, 16, 160)}px");
            }

            return vars;
        }

        // The head tags a public page carries that depend on the brand rather than on the page.
        private static string BrandHead(JObject site, bool hasShareTags)
        {
            // Reads the object that BrandSite builds. A missing key reads as "", so a missing
            // favicon or primary colour simply omits its tag.
            string S(string key) => site.Value<string>(key) ?? "";

            var head = "";
            if (S("favicon").Length > 0)
            {
                head += "<link rel=\"icon\" href=\"" + E(S("favicon")) + "\"/>";
            }
            if (S("primary").Length > 0)
            {
                head += "<meta name=\"theme-color\" content=\"" + E(S("primary")) + "\"/>";
            }

            // og:site_name is always written. A site from BrandSite never has an empty name,
            // because it defaults to "My Store".
            head += "<meta property=\"og:site_name\" content=\"" + E(S("name")) + "\"/>";
            // When this page's own share tags did not draw a share image, the brand's one is used.
            if (!hasShareTags && S("shareImage").Length > 0)
            {
                // The large-image card tag is added only together with the brand's image, so a
                // page without an image never asks for a large card.
                head += "<meta property=\"og:image\" content=\"" + E(S("shareImage")) + "\"/><meta name=\"twitter:card\" content=\"summary_large_image\"/>";
            }

            return head;
        }

        // The last value a declaration gives one property. CSS lets a rule simply be written again
        // further down, and that later one is the one that applies - so reading only the first value
        // would report the site as it was, not as it is.
        private static string LastCssValue(string css, string name)
        {
            if (string.IsNullOrEmpty(css))
            {
                return "";
            }

            // The captured value stops at ";", "}" or "!", so "!important" is excluded. Example:
            // "--shop-bg:#fff;…--shop-bg: #111 !important" yields "#111". The name is escaped, so
            // its dashes match literally.
            var values = Regex.Matches(css, Regex.Escape(name) + @"\s*:\s*([^;}!]+)");
            return values.Count == 0 ? "" : values[^1].Groups[1].Value.Trim();
        }

        /// <summary>
        /// Computes relative luminance in the WCAG form, from linearised sRGB channels with weights
        /// 0.2126, 0.7152 and 0.0722. Only six-digit "#rrggbb" is read; "#fff" and colour names
        /// give null. Channel runs only after the match succeeds. Example: "#808080" gives about
        /// 0.216 per channel and so about 0.216 overall.
        /// </summary>
        private static double? Luminance(string colour)
        {
            var match = Regex.Match(colour.Trim(), @"^#([0-9a-fA-F]{6})$");
            double Channel(int at)
            {
                var value = int.Parse(match.Groups[1].Value.Substring(at, 2), NumberStyles.HexNumber) / 255.0;
                return value <= 0.03928 ? value / 12.92 : Math.Pow((value + 0.055) / 1.055, 2.4);
            }
            return match.Success ? 0.2126 * Channel(0) + 0.7152 * Channel(2) + 0.0722 * Channel(4) : null;
        }

        /// <summary>
        /// An unparsable colour counts as light, so on an unknown background the ordinary logo is
        /// chosen.
        /// </summary>
        private static bool IsDark(string colour) => Luminance(colour) is { } luminance && luminance < 0.2;

        // Dark text on a light colour, light text on a dark one.
        private static string TextOn(string colour)
        {
            // An unparsable colour is treated as luminance 1 and gets "#111111". Example:
            // "#ffffff" gives 1.05/1.05 = 1, which is below 1.05/0.0556 ≈ 18.9, so the text is
            // "#111111". On an exact tie, white is chosen.
            var luminance = Luminance(colour) ?? 1;
            return 1.05 / (luminance + 0.05) >= (luminance + 0.05) / 0.0556 ? "#ffffff" : "#111111";
        }

        // Creates and registers the Branding collection once; one that already exists counts as ready.
        private async Task EnsureBrandingCollection()
        {
            // The flag lives on this instance. It is set only after creation succeeds or the
            // collection is found to exist, so a failed attempt is retried on the next call.
            if (_brandingReady)
            {
                return;
            }

            // Creating the collection and registering it are separate steps.
            var definition = _componentContext.Storage.ReadFileFromInstallation("OBROVIK_APP_WEBSITE_STUDIO_BRANDING.json");
            var created = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
            {
                Action = Actions.Get().Provider().Database().CreateCollectionUsingDefinitionFileObject,
                Data = new CreateCollectionUsingDefinitionFileObjectModel { CollectionDefinition = definition },
            });

            // Only a newly created collection is registered; an existing one goes straight to
            // ready without registering again. Any other error code logs a warning and leaves the
            // flag unset.
            if (created.Success || (_brandingUnregistered && created.ErrorCode == ErrorCodes.Get().Database().COLLECTION_ALREADY_EXISTS.Code))
            {
                var registered = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
                {
                    Action = Actions.Get().Provider().Database().InsertCollectionInformation,
                    Data = new InsertCollectionInformationModel { CollectionDefinition = definition },
                });
                if (!registered.Success)
                {
                    _brandingUnregistered = true;
                    _logger.LogWarning("Website Studio could not register the Branding collection: {Error}", registered.ErrorCode);
                    return;
                }

                _brandingUnregistered = false;
            }
            else if (created.ErrorCode != ErrorCodes.Get().Database().COLLECTION_ALREADY_EXISTS.Code)
            {
                _logger.LogWarning("Website Studio could not create the Branding collection: {Error}", created.ErrorCode);
                return;
            }

            _brandingReady = true;
        }

        // Set while the Branding collection exists but its registration has not yet succeeded.
        private bool _brandingUnregistered;

        public override string GetCode()
        {
            // This code is also passed as Code when collection information is deleted during
            // uninstall.
            return "OBROVIK_APP_WEBSITE_STUDIO";
        }

        public override void Load()
        {
            Status = SuccessCodes.Get().TalteRex().COMPONENT_LOADED.GetAPIResult();
        }

        /// <summary>
        /// Definition files are read through the context stored by the constructor, while actions
        /// run on the context passed in here. The schema phase creates every collection in
        /// DefinitionFileNames, and the data phase registers them and then seeds records. A phase
        /// not handled below reports COMPONENT_INSTALLED without doing any work.
        /// </summary>
        public override async Task<APIResult> Install(OBROVIKInstallationPhase phase, IComponentContext componentContext, Dictionary<string, object> user)
        {
            try
            {
                if (phase == OBROVIKInstallationPhase.PreInstall)
                {
                    return SuccessCodes.Get().TalteRex().PRE_INSTALLED.GetAPIResult();
                }

                if (phase == OBROVIKInstallationPhase.Schema)
                {
                    foreach (var definitionFile in DefinitionFileNames)
                    {
                        var schemaRequest = new TalteRexComponentActionRequest
                        {
                            Action = Actions.Get().Provider().Database().CreateCollectionUsingDefinitionFileObject,
                            Data = new CreateCollectionUsingDefinitionFileObjectModel
                            {
                                CollectionDefinition = _componentContext.Storage.ReadFileFromInstallation(definitionFile),
                            },
                        };

                        // The first failing result is returned as it is, and any collections
                        // created before it remain.
                        var schemaResult = await componentContext.Actions.RunAction(schemaRequest);
                        if (!schemaResult.Success)
                        {
                            return schemaResult;
                        }
                    }

                    return SuccessCodes.Get().TalteRex().SCHEMA_INSTALLED.GetAPIResult();
                }

                if (phase == OBROVIKInstallationPhase.Data)
                {
                    foreach (var definitionFile in DefinitionFileNames)
                    {
                        var registerRequest = new TalteRexComponentActionRequest
                        {
                            Action = Actions.Get().Provider().Database().InsertCollectionInformation,
                            Data = new InsertCollectionInformationModel
                            {
                                CollectionDefinition = _componentContext.Storage.ReadFileFromInstallation(definitionFile),
                            },
                        };

                        var registerResult = await componentContext.Actions.RunAction(registerRequest);
                        if (!registerResult.Success)
                        {
                            return registerResult;
                        }
                    }

                    // A fresh install starts with the default page modes, a home page and the default settings.
                    var userId = GetInstallUserId(user);

                    foreach (var mode in WebsiteStudioSchema.DefaultPageModes)
                    {
                        var modeResult = await componentContext.Actions.RunAction(new TalteRexComponentActionRequest
                        {
                            Action = Actions.Get().Provider().Database().InsertRecord,
                            Data = new InsertRecordModel
                            {
                                Collection = "OBROVIK_APP_WEBSITE_STUDIO_PAGE_MODES",
                                Data = mode,
                                UserId = userId,
                            },
                        });
                        if (!modeResult.Success)
                        {
                            return modeResult;
                        }
                    }

                    var pageResult = await componentContext.Actions.RunAction(new TalteRexComponentActionRequest
                    {
                        Action = Actions.Get().Provider().Database().InsertRecord,
                        Data = new InsertRecordModel
                        {
                            Collection = "OBROVIK_APP_WEBSITE_STUDIO_PAGES",
                            Data = WebsiteStudioSchema.DefaultHomePage,
                            UserId = userId,
                        },
                    });
                    if (!pageResult.Success)
                    {
                        return pageResult;
                    }

                    foreach (var setting in WebsiteStudioSchema.DefaultSettings)
                    {
                        var settingResult = await componentContext.Actions.RunAction(new TalteRexComponentActionRequest
                        {
                            Action = Actions.Get().Provider().Database().InsertRecord,
                            Data = new InsertRecordModel
                            {
                                Collection = "OBROVIK_APP_WEBSITE_STUDIO_SETTINGS",
                                Data = setting,
                                UserId = userId,
                            },
                        });
                        if (!settingResult.Success)
                        {
                            return settingResult;
                        }
                    }

                    return SuccessCodes.Get().TalteRex().DATA_PHASE_COMPLETED.GetAPIResult();
                }

                return SuccessCodes.Get().TalteRex().COMPONENT_INSTALLED.GetAPIResult();
            }
            catch (Exception ex)
            {
                // Any exception becomes a generic error carrying its message, so the installer
                // receives a result instead of the exception.
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(ex.Message);
            }
        }

        /// <summary>
        /// "Id" may hold a Guid or its string form. If it is missing, null or unparsable, the id is
        /// Guid.Empty, and the seed records are inserted with that id.
        /// </summary>
        private static Guid GetInstallUserId(Dictionary<string, object> user)
        {
            if (user != null && user.TryGetValue("Id", out var value) && Guid.TryParse(value?.ToString(), out var id))
            {
                return id;
            }

            return Guid.Empty;
        }

        /// <summary>
        /// The data phase removes each collection's registration under this app's code, and the
        /// schema phase then deletes the collections themselves. Both go through
        /// WebsiteStudioAppCollections.All and stop at the first failure, returning that result.
        /// Any other phase reports COMPONENT_UNINSTALLED without doing any work.
        /// </summary>
        public override async Task<APIResult> UnInstall(OBROVIKUnInstallationPhase phase, IComponentContext componentContext)
        {
            try
            {
                if (phase == OBROVIKUnInstallationPhase.PreUninstall)
                {
                    return SuccessCodes.Get().TalteRex().PRE_UN_INSTALLED.GetAPIResult();
                }

                if (phase == OBROVIKUnInstallationPhase.Data)
                {
                    foreach (var collection in WebsiteStudioAppCollections.All)
                    {
                        var deleteRequest = new TalteRexComponentActionRequest
                        {
                            Action = Actions.Get().Provider().Database().DeleteCollectionInformation,
                            Data = new DeleteCollectionInformationModel
                            {
                                Code = GetCode(),
                                CollectionName = collection,
                            },
                        };

                        var deleteResult = await componentContext.Actions.RunAction(deleteRequest);
                        if (!deleteResult.Success)
                        {
                            return deleteResult;
                        }
                    }

                    return SuccessCodes.Get().TalteRex().DATA_UN_INSTALLED.GetAPIResult();
                }

                if (phase == OBROVIKUnInstallationPhase.Schema)
                {
                    foreach (var collection in WebsiteStudioAppCollections.All)
                    {
                        var deleteRequest = new TalteRexComponentActionRequest
                        {
                            Action = Actions.Get().Provider().Database().DeleteCollection,
                            Data = new DeleteCollectionModel
                            {
                                Collection = collection,
                            },
                        };

                        var deleteResult = await componentContext.Actions.RunAction(deleteRequest);
                        if (!deleteResult.Success)
                        {
                            return deleteResult;
                        }
                    }

                    return SuccessCodes.Get().TalteRex().SCHEMA_UN_INSTALLED.GetAPIResult();
                }

                return SuccessCodes.Get().TalteRex().COMPONENT_UNINSTALLED.GetAPIResult();
            }
            catch (Exception ex)
            {
                // Exceptions are reported with an "App uninstall failed: " prefix rather than
                // rethrown.
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult("App uninstall failed: " + ex.Message);
            }
        }
    }
}
