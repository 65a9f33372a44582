/*
 * Stores and serves one site-wide tracking configuration: tags, consent banner settings, a
 * child-directed flag and a policy version. It also gates page and record calls made for the
 * signed-in user. SaveTracking cleans the submitted values, keeps the policy version and date from
 * the stored record, and writes one record named "site". It then clears `_trackingCache` so the
 * next PublicTracking call reads the new configuration. PublicTracking checks the stored tags
 * again, keeps its result for 30 seconds, and returns copies. Both reads and writes call
 * EnsureTrackingCollection first, so the first use creates the collection. The user record methods
 * refuse any collection except pages for writes, and pages plus a fixed read-only list for reads.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using System.Security.Claims;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.App.Website.Studio.Extensions;
using TalteRex.App.Website.Studio.Interfaces;
using TalteRex.App.Website.Studio.Models;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using static TalteRex.Abstractions.Core.ActionHelper;

namespace TalteRex.App.Website.Studio
{
    public partial class WebsiteStudioApp : TalteRexAppBase, IWebsiteStudioApp
    {
        /// <summary>
        /// Saves the site's tags and consent banner, and publishes a new policy version
        /// when asked to.
        /// </summary>
        public async Task<APIResult> SaveTracking(object obj)
        {
            // Every failure comes back as an APIResult. A workspace exception gives its own
            // result, and anything else gives the generic error with the exception message.
            try
            {
                var request = ReadRequest<SaveTrackingRequestModel>(obj);
                // If Values is missing or is not a JSON object, an empty object is used. That
                // saves no tags, an empty consent object and ChildDirected false.
                var values = request?.Values as JObject ?? new JObject();

                var childDirected = IsTrue(values.Value<object>("ChildDirected"));

                var tags = new JArray();
                // Entries that are not JSON objects are skipped. Entries after the first MaxTags
                // are dropped without an error.
                foreach (var tag in (values["Tags"] as JArray ?? new JArray()).OfType<JObject>().Take(MaxTags))
                {
                    // Provider and ExternalId are trimmed and upper-cased before the lookup. The
                    // TagProviders keys and patterns are therefore matched against upper-case
                    // text, and the stored values are saved upper-case.
                    var provider = tag.Value<string>("Provider")?.Trim().ToUpperInvariant() ?? "";
                    var externalId = tag.Value<string>("ExternalId")?.Trim().ToUpperInvariant() ?? "";
                    // One unknown provider or non-matching identifier rejects the whole save.
                    // Nothing is written, and the error names the offending provider and
                    // identifier.
                    if (!TagProviders.TryGetValue(provider, out var known) || !known.Item2.IsMatch(externalId))
                    {
                        return WebsiteStudioAppErrorCodeExtension.WebsiteStudioApp(ErrorCodes.Get())
                            .OBROVIK_APP_WEBSITE_STUDIO_TAG_IS_INVALID.GetAPIResult((provider + " " + externalId).Trim());
                    }

                    // A child is no one's marketing audience.
                    if (childDirected && known.Item1 == "MARKETING")
                    {
                        // This check runs per tag, after that tag is validated. A marketing tag
                        // anywhere in the list rejects the save, while the same list is accepted
                        // when ChildDirected is false.
                        return WebsiteStudioAppErrorCodeExtension.WebsiteStudioApp(ErrorCodes.Get())
                            .OBROVIK_APP_WEBSITE_STUDIO_TAG_NOT_ALLOWED_CHILD_DIRECTED.GetAPIResult(provider);
                    }

                    var name = tag.Value<string>("Name")?.Trim() ?? "";
                    // A submitted Id that parses as a Guid is kept, and anything else gets a new
                    // Guid. The name is cut to 120 characters. Enabled defaults to true when the
                    // key is absent, so {"Enabled": false} disables a tag and leaving it out
                    // enables it.
                    tags.Add(new JObject
                    {
                        ["Id"] = Guid.TryParse(tag.Value<string>("Id"), out var existing) ? existing.ToString() : Guid.NewGuid().ToString(),
                        ["Provider"] = provider,
                        ["ExternalId"] = externalId,
                        ["Name"] = name.Length > 120 ? name.Substring(0, 120) : name,
                        ["Enabled"] = !tag.ContainsKey("Enabled") || IsTrue(tag.Value<object>("Enabled")),
                    });
                }

                // Policy version and publish date are never taken from the request. They are
                // always read from the stored record, which starts at version 1 when none exists.
                var existingConfig = await Tracking();
                var policyVersion = existingConfig.Value<int?>("PolicyVersion") ?? 1;
                var publishedOn = existingConfig.Value<string>("PublishedOn");
                // The first save, with no stored PublishedOn, stamps a date but keeps the version.
                // Later saves keep both unless PublishNewPolicy is true. Example: stored version 3
                // with a date, PublishNewPolicy true gives version 4 and a new UTC date;
                // PublishNewPolicy false keeps 3 and the old date.
                if (request?.PublishNewPolicy == true || publishedOn == null)
                {
                    // Raising the version makes every visitor's consent read as "given
                    // under an older policy", which is what a changed policy means.
                    if (request?.PublishNewPolicy == true && publishedOn != null)
                    {
                        policyVersion++;
                    }
                    // The date uses the round-trip "o" format in UTC with the invariant culture,
                    // so it is stored the same way whatever the server culture.
                    publishedOn = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
                }

                var clean = new JObject
                {
                    ["ChildDirected"] = childDirected,
                    ["Tags"] = tags,
                    ["Consent"] = CleanConsent(values["Consent"] as JObject ?? new JObject()),
                    ["PolicyVersion"] = policyVersion,
                    ["PublishedOn"] = publishedOn,
                };

                // The collection must exist before the lookup and the write. Tracking() already
                // ensured it, and this call returns early once the ready flag is set.
                await EnsureTrackingCollection();

                var jsonString = clean.ToString(Formatting.None);
                // The site has at most one tracking record, found by Name "site". An existing
                // record is updated in place; otherwise a record is inserted with the current
                // user's id.
                var existingRecord = (await Query("OBROVIK_APP_WEBSITE_STUDIO_TRACKING", NameEquals("site"))).FirstOrDefault();
                APIResult saveResult;
                if (existingRecord != null)
                {
                    saveResult = await Update("OBROVIK_APP_WEBSITE_STUDIO_TRACKING", existingRecord["Id"], new Dictionary<string, object>
                    {
                        ["Values"] = jsonString,
                    }, true);
                }
                else
                {
                    saveResult = await Insert("OBROVIK_APP_WEBSITE_STUDIO_TRACKING", new Dictionary<string, object>
                    {
                        ["Name"] = "site",
                        ["Values"] = jsonString,
                    }, await GetUserId());
                }

                // On a failed write the cache is left alone, so visitors keep the previous
                // configuration.
                if (!saveResult.Success)
                {
                    return saveResult;
                }
                // Clearing the cache makes the next PublicTracking call reload from storage
                // instead of serving up to 30 seconds of old tags.
                Interlocked.Increment(ref _trackingGeneration);
                _trackingCache = null;

                // The reply carries the cleaned configuration as saved, not the submitted values.
                return WebsiteStudioAppSuccessCodeExtension.WebsiteStudioApp(SuccessCodes.Get()).DATA_LOADED.GetAPIResult(ToClr(clean));
            }
            catch (TalteRexException hex)
            {
                return hex.GetAPIResult();
            }
            catch (Exception ex)
            {
                return GenericErrorCodesExtension.Generic(ErrorCodes.Get()).GENERIC.GetAPIResult(ex.Message);
            }
        }

        /// <summary>
        /// Returns the stored configuration, or an empty object when no "site" record exists.
        /// Callers then fall back to their defaults, such as PolicyVersion 1 and no tags.
        /// </summary>
        private async Task<JObject> Tracking()
        {
            await EnsureTrackingCollection();
            var record = (await Query("OBROVIK_APP_WEBSITE_STUDIO_TRACKING", NameEquals("site"))).FirstOrDefault();
            return record == null ? new JObject() : ParseObject(record.GetValueOrDefault("Values"));
        }

        private static int _trackingGeneration;

        /// <summary>
        /// The enabled, valid tags and the consent banner every page is served, with the
        /// policy version. Cached for a short while, because every page view asks for it.
        /// </summary>
        internal async Task<JObject> PublicTracking()
        {
            // A cached null also counts as a hit, so a site with no usable tags, or a failed read,
            // is not queried again for 30 seconds.
            if (_trackingCache.HasValue && DateTime.UtcNow - _trackingCache.Value.Item1 < TimeSpan.FromSeconds(30))
            {
                // A deep clone is returned so callers cannot change the cached object that later
                // requests receive.
                return (JObject)_trackingCache.Value.Item2?.DeepClone();
            }

            var generation = Volatile.Read(ref _trackingGeneration);
            JObject result = null;
            try
            {
                // Any exception in this block is logged and leaves result null. Visitors then get
                // no tags instead of an error.
                var configuration = await Tracking();
                var childDirected = IsTrue(configuration.Value<object>("ChildDirected"));
                var tags = new JArray();
                foreach (var tag in (configuration["Tags"] as JArray ?? new JArray()).OfType<JObject>())
                {
                    if (!IsTrue(tag.Value<object>("Enabled")))
                    {
                        continue;
                    }
                    // Unlike SaveTracking, nothing is trimmed or upper-cased here. A stored value
                    // in another case fails the lookup and its tag is skipped.
                    var provider = tag.Value<string>("Provider") ?? "";
                    var externalId = tag.Value<string>("ExternalId") ?? "";

                    // Validate at use, not only at save: stored JSON can be edited or
                    // imported around the save-time checks, and a bad identifier or a
                    // marketing tag on a child-directed site should never reach a page.
                    if (!TagProviders.TryGetValue(provider, out var known) || !known.Item2.IsMatch(externalId))
                    {
                        continue;
                    }
                    if (childDirected && known.Item1 == "MARKETING")
                    {
                        continue;
                    }
                    // Only Id, Provider, ExternalId and the provider's category are sent to
                    // visitors. The tag's Name and Enabled flag stay out of the public payload.
                    tags.Add(new JObject { ["Id"] = tag["Id"], ["Provider"] = provider, ["ExternalId"] = externalId, ["Category"] = known.Item1 });
                }
                // An empty Tags array would make the public payload truthy and send an
                // idle consent banner to every visitor; with no tags there is nothing
                // to consent to, so send nothing at all.
                if (tags.Count > 0)
                {
                    result = new JObject
                    {
                        ["PolicyVersion"] = configuration.Value<int?>("PolicyVersion") ?? 1,
                        ["Tags"] = tags,
                        ["Consent"] = CleanConsent(configuration["Consent"] as JObject ?? new JObject()),
                    };
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning("Website Studio could not read the site's tags: {Error}", ex.Message);
            }

            // The result is cached even when it is null, and the cache time is taken after the
            // read.
            _trackingCache = (DateTime.UtcNow, result);
            if (generation != Volatile.Read(ref _trackingGeneration))
            {
                _trackingCache = null;
            }
            return (JObject)result?.DeepClone();
        }

        /// <summary>
        /// Keeps only the consent settings this app knows about, trimmed and cut to their
        /// maximum length.
        /// </summary>
        private static JObject CleanConsent(JObject values)
        {
            // Unknown keys, values that are not strings, and values that trim to empty are all
            // dropped, so the result holds only recognised, non-empty strings.
            var consent = new JObject();
            foreach (var property in values.Properties())
            {
                if (!ConsentFields.TryGetValue(property.Name, out var maxLength))
                {
                    continue;
                }
                // The name is taken from the ConsentFields key spelling, so the fixed checks below
                // and the saved property name use that spelling whatever case the request used.
                var name = ConsentFields.Keys.First(key => string.Equals(key, property.Name, StringComparison.OrdinalIgnoreCase));
                var value = property.Value.Type == JTokenType.String ? ((JValue)property.Value).ToString().Trim() : "";
                if (value.Length == 0)
                {
                    continue;
                }

                // A policy link must be a web address or a path on the site, never a script.
                if (name == "PolicyUrl" && !System.Text.RegularExpressions.Regex.IsMatch(value, "^(https?://|/)", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                {
                    continue;
                }
                // Position and Language accept only the listed values in the exact lower case
                // shown. Anything else drops the setting instead of replacing it with a default.
                if (name == "Position" && value != "bottom-left" && value != "bottom-right")
                {
                    continue;
                }
                if (name == "Language" && value != "auto" && value != "en" && value != "it")
                {
                    continue;
                }
                // Example: with a maxLength of 10, a trimmed value of 14 characters keeps its
                // first 10.
                consent[name] = value.Length > maxLength ? value.Substring(0, maxLength) : value;
            }
            return consent;
        }

        /// <summary>
        /// Runs at most once successfully per instance: it creates the tracking collection from its
        /// installation definition file and records that it is ready.
        /// </summary>
        private async Task EnsureTrackingCollection()
        {
            if (_trackingReady)
            {
                return;
            }

            var definition = _componentContext.Storage.ReadFileFromInstallation("OBROVIK_APP_WEBSITE_STUDIO_TRACKING.json");
            var create = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
            {
                Action = Abstractions.Core.Actions.Get().Provider().Database().CreateCollectionUsingDefinitionFileObject,
                Data = new CreateCollectionUsingDefinitionFileObjectModel { CollectionDefinition = definition },
            });
            // Collection information is inserted only when this call created the collection. A
            // collection that already exists counts as ready without being registered again.
            if (create.Success)
            {
                await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
                {
                    Action = Abstractions.Core.Actions.Get().Provider().Database().InsertCollectionInformation,
                    Data = new InsertCollectionInformationModel { CollectionDefinition = definition },
                });
            }
            else if (create.ErrorCode != DatabaseErrorCodesExtension.Database(ErrorCodes.Get()).COLLECTION_ALREADY_EXISTS.Code)
            {
                _logger.LogWarning("Website Studio could not create the Tracking collection: {Error}", create.ErrorCode);
                // Any other failure returns without setting the flag, so the next call tries to
                // create the collection again.
                return;
            }
            _trackingReady = true;
        }

        /// <summary>
        /// The pages collection is matched by exact, case-sensitive name. A null collection is
        /// neither pages nor user-readable, so every method below refuses it.
        /// </summary>
        private static bool IsPages(string collection) => string.Equals(collection, "OBROVIK_APP_WEBSITE_STUDIO_PAGES", StringComparison.Ordinal);
        private static bool IsUserReadable(string collection) => IsPages(collection) || (collection != null && UserReadOnlyCollections.Contains(collection));
        private static APIResult CollectionRefused()
            => WebsiteStudioAppErrorCodeExtension.WebsiteStudioApp(ErrorCodes.Get())
                .OBROVIK_APP_WEBSITE_STUDIO_COLLECTION_IS_REQUIRED.GetAPIResult();

        /// <summary>
        /// Null when there is no current HTTP context. That value is passed to the
        /// CurrentUserRecords calls.
        /// </summary>
        private ClaimsPrincipal CurrentUser => _httpContextAccessor?.HttpContext?.User;

        public Task<APIResult> GetUserRecords(object obj) => Guarded(async () =>
        {
            var request = DeserializeSingleValue<GetRecordsRequestModel>(obj);
            if (!IsUserReadable(request?.Collection))
            {
                return CollectionRefused();
            }
            // Page reads go through CurrentUserRecords for the current user, keeping only paging
            // and no conditions. Other readable collections pass the original request to the
            // general GetRecords.
            return IsPages(request.Collection)
                ? await CurrentUserRecords.GetRecords(_componentContext.Actions, CurrentUser, "OBROVIK_APP_WEBSITE_STUDIO_PAGES", new SelectSettings { Page = request.Page, PageSize = request.PageSize }, null)
                : await GetRecords(obj);
        });

        public Task<APIResult> GetUserRecordsByConditions(object obj) => Guarded(async () =>
        {
            var request = DeserializeSingleValue<GetRecordsByConditionsRequestModel>(obj);
            if (!IsUserReadable(request?.Collection))
            {
                return CollectionRefused();
            }
            // Only ordering and the request's conditions are passed for pages, and a null OrderBy
            // becomes an empty string.
            return IsPages(request.Collection)
                ? await CurrentUserRecords.GetRecords(_componentContext.Actions, CurrentUser, "OBROVIK_APP_WEBSITE_STUDIO_PAGES", new SelectSettings { OrderBy = request.OrderBy ?? "", OrderDescendingBy = request.OrderDescendingBy }, request.Parameters)
                : await GetRecordsByConditions(obj);
        });

        public Task<APIResult> GetUserRecordById(object obj) => Guarded(async () =>
        {
            var request = DeserializeSingleValue<RecordByIdRequestModel>(obj);
            if (!IsUserReadable(request?.Collection))
            {
                return CollectionRefused();
            }
            return IsPages(request.Collection)
                ? await CurrentUserRecords.GetRecordById(_componentContext.Actions, CurrentUser, "OBROVIK_APP_WEBSITE_STUDIO_PAGES", request.Id)
                : await GetRecordById(obj);
        });

        public Task<APIResult> GetUserCollectionAttributes(object obj) => Guarded(async () =>
        {
            var request = DeserializeSingleValue<CollectionRequestModel>(obj);
            // Collection attributes are available for any user-readable collection, not only
            // pages.
            return IsUserReadable(request?.Collection) ? await GetCollectionAttributes(obj) : CollectionRefused();
        });

        public Task<APIResult> InsertUserRecord(object obj) => Guarded(async () =>
        {
            var request = DeserializeSingleValue<InsertRecordRequestModel>(obj);
            // Writes are allowed only on the pages collection. The read-only collections are
            // refused here even though users can read them.
            if (!IsPages(request?.Collection))
            {
                return CollectionRefused();
            }
            // CurrentUser, so the record belongs to this user and the by-user reads find it.
            var result = await CurrentUserRecords.InsertRecord(_componentContext.Actions, CurrentUser, "OBROVIK_APP_WEBSITE_STUDIO_PAGES", request.Data, UserPageColumns);
            // The id of the new record is read from the insert result and passed to AfterPageWrite
            // with the submitted data.
            await AfterPageWrite(InsertedId(result), request.Data, result);
            return result;
        });

        public Task<APIResult> UpdateUserRecord(object obj) => Guarded(async () =>
        {
            var request = DeserializeSingleValue<UpdateRecordRequestModel>(obj);
            if (!IsPages(request?.Collection))
            {
                return CollectionRefused();
            }
            // Refuse a condemned asset BEFORE the write, so an autosave or a tile sort can never
            // put a dead reference into a page.
            await BeforePageUpdate(request.Id, request.Data);
            var result = await CurrentUserRecords.UpdateRecordById(_componentContext.Actions, CurrentUser, "OBROVIK_APP_WEBSITE_STUDIO_PAGES", request.Id, request.Data, UserPageColumns);
            // AfterPageWrite receives the write result as well as the id and data.
            await AfterPageWrite(request.Id, request.Data, result);
            return result;
        });

        public Task<APIResult> DeleteUserRecord(object obj) => Guarded(async () =>
        {
            var request = DeserializeSingleValue<RecordByIdRequestModel>(obj);
            if (!IsPages(request?.Collection))
            {
                return CollectionRefused();
            }
            // Deletes go straight to CurrentUserRecords. Neither BeforePageUpdate nor
            // AfterPageWrite is called.
            return await CurrentUserRecords.DeleteRecordById(_componentContext.Actions, CurrentUser, "OBROVIK_APP_WEBSITE_STUDIO_PAGES", request.Id);
        });

        /// <summary>
        /// Finds a published page by slug.
        /// </summary>
        public Task<APIResult> GetUserPageBySlug(object obj) => Guarded(async () =>
        {
            var request = DeserializeSingleValue<GetPageBySlugRequestModel>(obj);
            // A slug that is null, empty or only whitespace is refused before any query runs.
            if (string.IsNullOrWhiteSpace(request?.Slug))
            {
                return WebsiteStudioAppErrorCodeExtension.WebsiteStudioApp(ErrorCodes.Get())
                    .OBROVIK_APP_WEBSITE_STUDIO_SLUG_IS_REQUIRED.GetAPIResult();
            }
            // The slug is matched without regard to case, and only records whose IsDraft equals
            // false are returned. The search goes through CurrentUserRecords with the current
            // user.
            var result = await CurrentUserRecords.GetRecords(_componentContext.Actions, CurrentUser, "OBROVIK_APP_WEBSITE_STUDIO_PAGES", new SelectSettings(),
                new() {
                    new() { Name = "Slug", Value = request.Slug, Condition = AttributeCondition.Equal, CaseSensitive = false },
                    new() { Name = "IsDraft", Value = false, Condition = AttributeCondition.Equal },
                });
            // A failed query, data that is not a list of records, or an empty list all give the
            // same page-not-found result.
            if (!result.Success
                || result.Data is not List<Dictionary<string, object>> records || records.Count == 0)
            {
                return WebsiteStudioAppErrorCodeExtension.WebsiteStudioApp(ErrorCodes.Get())
                    .OBROVIK_APP_WEBSITE_STUDIO_PAGE_NOT_FOUND.GetAPIResult();
            }
            // WithLiveVersions can return fewer records than it was given. When it returns none
            // the page is reported as not found; otherwise the first record is returned.
            var resolved = await WithLiveVersions(records);
            return resolved.Count == 0
                ? WebsiteStudioAppErrorCodeExtension.WebsiteStudioApp(ErrorCodes.Get())
                    .OBROVIK_APP_WEBSITE_STUDIO_PAGE_NOT_FOUND.GetAPIResult()
                : WebsiteStudioAppSuccessCodeExtension.WebsiteStudioApp(SuccessCodes.Get()).DATA_LOADED.GetAPIResult(resolved[0]);
        });

        /// <summary>
        /// Wraps the user methods with the same error mapping as SaveTracking, so they always
        /// return an APIResult instead of throwing.
        /// </summary>
        private static async Task<APIResult> Guarded(Func<Task<APIResult>> action)
        {
            try
            {
                return await action();
            }
            catch (TalteRexException hwex)
            {
                return hwex.GetAPIResult();
            }
            catch (Exception ex)
            {
                return GenericErrorCodesExtension.Generic(ErrorCodes.Get()).GENERIC.GetAPIResult(ex.Message);
            }
        }
    }
}
