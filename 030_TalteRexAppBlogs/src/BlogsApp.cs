/*
 * Exposes the blog app's actions through one shared action dispatcher: every read or write becomes
 * a TalteRexComponentActionRequest run by _componentContext.Actions against the posts,
 * categories, tags and settings collections. Post reads pass through ProcessBlogPosts, which turns
 * stored metadata JSON into objects and adds tag and category names from two lookup maps. The
 * public variants then keep only published rows and strip the audit columns. Writes validate their
 * input, check for slug and title clashes with extra reads, resolve media ids to urls, and
 * serialize content and metadata to JSON strings before the insert or update. Scheduled publishing
 * relies on process-wide static state: a once-only job registration loop, a cached task that adds
 * the schedule columns, and a semaphore that stops publish runs from overlapping.
 */
using TalteRex.Abstractions.Core;
using TalteRex.App.Blogs.Models;
using TalteRex.App.Blogs.Enums;
using TalteRex.App.Blogs.Interfaces;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.Abstractions.Providers.Authentication;
using TalteRex.Abstractions.Providers.Media;
using TalteRex.Abstractions.Providers.BackgroundJobs;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace TalteRex.App.Blogs
{
    /// <summary>
    /// Instances share the static scheduling state (PublishGate, the schema task and the
    /// registration flag), so anything tied to those fields happens once per process rather than
    /// once per instance.
    /// </summary>
    public class BlogsApp : TalteRexAppBase, IBlogsApp
    {
        /// <summary>
        /// Returns the app code. UnInstall passes this same value as the owning code when it
        /// deletes collection information, so changing it would orphan the information recorded at
        /// install.
        /// </summary>
        public override string GetCode()
        {
            return "OBROVIK_APP_BLOGS";
        }

        /// <summary>
        /// Marks the component as loaded, then starts the publish-job registration. The constructor
        /// already calls StartPublishJobRegistration, so this second call normally returns at once
        /// because of the static flag.
        /// </summary>
        public override void Load()
        {
            this.Status = TalteRexComponentSuccessCodesExtension.TalteRex(SuccessCodes.Get()).COMPONENT_LOADED.GetAPIResult();
            StartPublishJobRegistration();
        }

        /// <summary>
        /// Ignores the passed configuration entirely and always reports success, so nothing sent
        /// here is stored or validated.
        /// </summary>
        public override APIResult SaveConfiguration(Dictionary<string, object> configs)
        {
            return CoreSuccessCodeExtension.Core(SuccessCodes.Get()).CONFIGURATION_SET_SUCCESSFULLY.GetAPIResult();
        }

        /// <summary>
        /// Runs one installation phase per call. Pre only reports success, Schema creates each
        /// collection from its definition file, Data records each collection's information from the
        /// same files, and any other phase reports the component installed. Within a phase the
        /// files are handled in list order, and the first failing action's result is returned as
        /// is. Any thrown exception becomes a GENERIC error that carries its message.
        /// </summary>
        public override async Task<APIResult> Install(OBROVIKInstallationPhase phase, IComponentContext componentContext, Dictionary<string, object>? user = null)
        {
            try
            {
                // Definition file names read from installation storage. The list order is the
                // processing order, so categories and tags are created before posts.
                List<string> collectionNames = new List<string>
                {
                    "OBROVIK_APP_BLOGS_CATEGORIES.json",
                    "OBROVIK_APP_BLOGS_TAGS.json",
                    "OBROVIK_APP_BLOGS_POSTS.json",
                    "OBROVIK_APP_BLOGS_SETTINGS.json"
                };
                string code = GetCode();
                if (phase == OBROVIKInstallationPhase.PreInstall)
                {
                    return TalteRexComponentSuccessCodesExtension.TalteRex(SuccessCodes.Get()).PRE_INSTALLED.GetAPIResult();
                }
                else if (phase == OBROVIKInstallationPhase.Schema)
                {
                    foreach (var collectionName in collectionNames)
                    {
                        // Create collection using the provided definition
                        var createRequest = new TalteRexComponentActionRequest()
                        {
                            Action = Actions.Get().Provider().Database().CreateCollectionUsingDefinitionFileObject,
                            Data = new CreateCollectionUsingDefinitionFileObjectModel
                            {
                                CollectionDefinition = _componentContext.Storage.ReadFileFromInstallation(collectionName)
                            }
                        };

                        var createResult = await componentContext.Actions.RunAction(createRequest, null);

                        // Stops at the first failure and returns that result. Collections created
                        // earlier in this loop stay in place; nothing is rolled back.
                        if (!createResult.Success)
                        {
                            return createResult;
                        }
                    }
                    return TalteRexComponentSuccessCodesExtension.TalteRex(SuccessCodes.Get()).SCHEMA_INSTALLED.GetAPIResult();
                }
                else if (phase == OBROVIKInstallationPhase.Data)
                {
                    foreach (var collectionName in collectionNames)
                    {
                        var insertCollectionInformationRequest = new TalteRexComponentActionRequest()
                        {
                            Action = Actions.Get().Provider().Database().InsertCollectionInformation,
                            Data = new InsertCollectionInformationModel
                            {
                                CollectionDefinition = _componentContext.Storage.ReadFileFromInstallation(collectionName)
                            }
                        };

                        var insertCollectionInformationResult = await componentContext.Actions.RunAction(insertCollectionInformationRequest, null);

                        // Follows the same stop-at-first-failure rule as the Schema phase.
                        // Information already inserted for earlier collections is kept.
                        if (!insertCollectionInformationResult.Success)
                        {
                            return insertCollectionInformationResult;
                        }
                    }

                    return TalteRexComponentSuccessCodesExtension.TalteRex(SuccessCodes.Get()).DATA_PHASE_COMPLETED.GetAPIResult();
                }
                else
                {
                    return TalteRexComponentSuccessCodesExtension.TalteRex(SuccessCodes.Get()).COMPONENT_INSTALLED.GetAPIResult();
                }
            }
            catch (Exception ex)
            {
                return ErrorCodesExtensions.GetAPIResult(GenericErrorCodesExtension.Generic(ErrorCodes.Get()).GENERIC, "Plugin call failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Mirrors Install: Pre only reports success, Data deletes the stored collection
        /// information under this app's code, Schema drops the collections, and any other phase
        /// reports the component uninstalled. Each loop returns the first failing result unchanged,
        /// so a failure partway through leaves the remaining collections untouched. Exceptions
        /// become a GENERIC error with their message.
        /// </summary>
        public override async Task<APIResult> UnInstall(OBROVIKUnInstallationPhase phase, IComponentContext componentContext)
        {
            try
            {
                // These are plain collection names, not file names. They are listed posts first,
                // and that list order is the deletion order in both phases.
                List<string> collectionNames = new List<string>
                {
                    "OBROVIK_APP_BLOGS_POSTS",
                    "OBROVIK_APP_BLOGS_TAGS",
                    "OBROVIK_APP_BLOGS_CATEGORIES",
                    "OBROVIK_APP_BLOGS_SETTINGS"
                };
                string code = GetCode();

                if (phase == OBROVIKUnInstallationPhase.PreUninstall)
                {
                    return TalteRexComponentSuccessCodesExtension.TalteRex(SuccessCodes.Get()).PRE_UN_INSTALLED.GetAPIResult();
                }
                else if (phase == OBROVIKUnInstallationPhase.Data)
                {
                    foreach (string collectionName in collectionNames)
                    {
                        var deleteCollectionInformationRequest = new TalteRexComponentActionRequest()
                        {
                            Action = Actions.Get().Provider().Database().DeleteCollectionInformation,
                            Data = new DeleteCollectionInformationModel
                            {
                                Code = code,
                                CollectionName = collectionName,
                            }
                        };

                        var deleteCollectionInformationResult = await componentContext.Actions.RunAction(deleteCollectionInformationRequest, null);

                        if (!deleteCollectionInformationResult.Success)
                        {
                            return deleteCollectionInformationResult;
                        }
                    }

                    return TalteRexComponentSuccessCodesExtension.TalteRex(SuccessCodes.Get()).DATA_UN_INSTALLED.GetAPIResult();
                }
                else if (phase == OBROVIKUnInstallationPhase.Schema)
                {
                    foreach (string collectionName in collectionNames)
                    {
                        var deleteRequest = new TalteRexComponentActionRequest()
                        {
                            Action = Actions.Get().Provider().Database().DeleteCollection,
                            Data = new DeleteCollectionModel
                            {
                                Collection = collectionName,
                            }
                        };

                        var deleteCollectionResult = await componentContext.Actions.RunAction(deleteRequest, null);

                        if (!deleteCollectionResult.Success)
                        {
                            return deleteCollectionResult;
                        }
                    }

                    return TalteRexComponentSuccessCodesExtension.TalteRex(SuccessCodes.Get()).SCHEMA_UN_INSTALLED.GetAPIResult();
                }
                else
                {
                    return TalteRexComponentSuccessCodesExtension.TalteRex(SuccessCodes.Get()).COMPONENT_UNINSTALLED.GetAPIResult();
                }
            }
            catch (Exception ex)
            {
                return ErrorCodesExtensions.GetAPIResult(GenericErrorCodesExtension.Generic(ErrorCodes.Get()).GENERIC, "Plugin call failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Used only to reach the current request's user. It may be null: GetCurrentUserId then
        /// falls back to an empty principal, and the current-user reads pass null on.
        /// </summary>
        private readonly IHttpContextAccessor _contextAccessor;
        /// <summary>
        /// The dispatcher behind every database, media, authentication and background-job call in
        /// this class. The constructor refuses a null value, so the methods never check it again.
        /// </summary>
        private readonly IComponentContext _componentContext;
        private readonly Microsoft.Extensions.Logging.ILogger<BlogsApp> _logger;

        /// <summary>
        /// Job name sent with the recurring registration. Registering under the same name again
        /// presumably refers to the same job.
        /// </summary>
        private const string PublishJobName = "OBROVIK_APP_BLOGS_PUBLISH_SCHEDULED_POSTS";
        /// <summary>
        /// Standard five-field cron that fires every fifth minute; the registration log labels it
        /// UTC. With this expression, a post that falls due waits up to five minutes for the next
        /// run.
        /// </summary>
        private const string PublishJobCron = "*/5 * * * *";
        /// <summary>
        /// Passed verbatim as the Action of the registration request instead of through the Actions
        /// helper. Changing this string changes which action the dispatcher is asked to run.
        /// </summary>
        private const string RegisterRecurringJobAction = "OBROVIK_PROVIDER_BACKGROUND_JOBS_RUN_RECCURING_BACKGOUND_JOB";

        /// <summary>
        /// Throws InvalidOperationException when no component context is supplied, then starts job
        /// registration. Because the registration flag is static, only the first instance created
        /// in the process starts the retry loop.
        /// </summary>
        public BlogsApp(IComponentContext componentContext, IHttpContextAccessor contextAccessor, Microsoft.Extensions.Logging.ILogger<BlogsApp> logger)
        {
            _componentContext = componentContext ?? throw new InvalidOperationException("ComponentContext must be provided via factory in BlogsApp");
            _contextAccessor = contextAccessor;
            _logger = logger;

            StartPublishJobRegistration();
        }

        /// <summary>
        /// Fetches blog posts from the database with optional filters and pagination
        /// </summary>
        public async Task<APIResult> GetBlogPosts(object obj)
        {
            try
            {
                // DeserializeSingleValue may yield null. Every later read of requestData is
                // null-conditional, so a null request means no status filter, no title filter and
                // no paging.
                GetBlogsPostsModel? requestData = obj.DeserializeSingleValue<GetBlogsPostsModel>();

                // Only Status is pushed down to the database. The title filter, ordering and
                // paging run after all matching rows are loaded, so each call reads every post of
                // that status, or every post when no status is given.
                List<DatabaseQuerySearchItem> conditions = BlogPostsConditions(requestData);

                var request = new TalteRexComponentActionRequest()
                {
                    Action = Actions.Get().Provider().Database().GetRecords,
                    Data = new GetRecordsModel
                    {
                        Collection = "OBROVIK_APP_BLOGS_POSTS",
                        Parameters = conditions,
                    }
                };

                APIResult result = await _componentContext.Actions.RunAction(request);
                return await ToBlogPostsPage(result, requestData);
            }
            catch (TalteRexException ex)
            {
                // Platform exceptions keep their own error code. Any other exception becomes
                // GENERIC with its message appended.
                return ex.GetAPIResult();
            }
            catch (Exception ex)
            {
                return ErrorCodesExtensions.GetAPIResult(GenericErrorCodesExtension.Generic(ErrorCodes.Get()).GENERIC, "Failed to fetch blog posts: " + ex.Message);
            }
        }

        /// <summary>
        /// Builds the optional narrowing conditions of GetBlogPosts. The paging,
        /// title filter and ordering are applied afterwards, in ToBlogPostsPage.
        /// </summary>
        private static List<DatabaseQuerySearchItem> BlogPostsConditions(GetBlogsPostsModel? requestData)
        {
            List<DatabaseQuerySearchItem> conditions = new List<DatabaseQuerySearchItem>();
            // A blank or whitespace Status adds no condition. A null request or a missing status
            // therefore yields an empty list, and the read returns every post.
            if (!String.IsNullOrWhiteSpace(requestData?.Status))
            {
                conditions.Add(new DatabaseQuerySearchItem
                {
                    Name = "Status",
                    Condition = AttributeCondition.Equal,
                    Value = requestData.Status
                });
            }

            return conditions;
        }

        /// <summary>
        /// Narrows the unpaged rows in memory: filters by title, orders them,
        /// then slices the requested page. Only the returned page is processed
        /// into names, and Total and PageCount count the whole narrowed list.
        /// </summary>
        private async Task<APIResult> ToBlogPostsPage(APIResult originalResult, GetBlogsPostsModel? requestData)
        {
            // A failed read, or data that is not a sequence, is returned untouched. Callers then
            // see the provider's own error or payload, with no pagination meta.
            if (!originalResult.Success || originalResult.Data is not IEnumerable<object> records)
            {
                return originalResult;
            }

            // OfType drops rows that are not string-keyed dictionaries, so such rows are not
            // counted in Total either.
            IEnumerable<Dictionary<string, object>> filtered = records.OfType<Dictionary<string, object>>();
            string? filterText = requestData?.FilterText;
            // Case-insensitive substring match on Title, and rows with no Title never match.
            // Example: the filter "net" keeps "Intro to .NET" and "Networking" but drops "Basics".
            if (!String.IsNullOrWhiteSpace(filterText))
            {
                filtered = filtered.Where(x =>
                    x.GetValueOrDefault("Title")?.ToString()?.Contains(filterText, StringComparison.OrdinalIgnoreCase) == true);
            }

            // Oldest first, with the Id as the tie-breaker so records that share
            // a timestamp keep a stable order across pages.
            List<Dictionary<string, object>> ordered = filtered
                .OrderBy(x => RecordDateTime(x, "CreatedOn") ?? DateTime.MinValue)
                .ThenBy(x => x.GetValueOrDefault("Id")?.ToString() ?? string.Empty, StringComparer.Ordinal)
                .ToList();

            // Rows without a readable CreatedOn were ordered as DateTime.MinValue above, so they
            // come first on page one. Page and PageSize are read as nullable so that a missing
            // value turns paging off instead of falling back to a default.
            int? page = requestData?.Page;
            int? pageSize = requestData?.PageSize;

            // Both present and coherent → a page. Anything else returns the
            // whole narrowed list.
            bool paged = page is >= 1 && pageSize is >= 1;
            // Without paging, the page size equals the full count. Example: 23 rows with Page 0
            // give size 23, Page 1 and PageCount 1. Zero rows give size 0, and PageCount then
            // falls back to 1 below.
            int size = paged ? pageSize!.Value : ordered.Count;

            // Skip uses (page − 1) × size. Example: Page 3 and PageSize 10 over 23 rows skip 20
            // and return 3 rows. Page 4 skips past the end and returns an empty page, which is
            // still reported as success.
            List<Dictionary<string, object>> current = paged
                ? ordered.Skip((page!.Value - 1) * size).Take(size).ToList()
                : ordered;

            // An empty page skips ProcessBlogPosts entirely, which also avoids its full tag and
            // category reads. ExcludeContent counts only when it is exactly true; null means
            // content is kept.
            List<Dictionary<string, object>> processed = current.Count > 0
                ? await ProcessBlogPosts(current, requestData?.ExcludeContent == true)
                : new List<Dictionary<string, object>>();

            // Total and PageCount describe the whole filtered list, not the page. Example: 23 rows
            // at PageSize 10 give Total 23 and PageCount ceil(2.3) = 3. Page is reported as 1 when
            // paging is off.
            return BlogsAppSuccessCodeExtension.BlogsApp(SuccessCodes.Get()).BLOGS_POSTS_LOADED.GetAPIResult(
                processed,
                new
                {
                    Pagination = new Pagination
                    {
                        Page = paged ? page!.Value : 1,
                        PageSize = size,
                        Total = ordered.Count,
                        PageCount = size > 0
                            ? (int)Math.Ceiling((double)ordered.Count / size)
                            : 1
                    }
                });
        }

        /// <summary>
        /// Reads a date-time value that may be stored either as a DateTime or as a string.
        /// </summary>
        private static DateTime? RecordDateTime(Dictionary<string, object> record, string key)
        {
            object? value = record.GetValueOrDefault(key);
            if (value is DateTime dateTime)
            {
                return dateTime;
            }

            // A stored DateTime is returned as is. Otherwise its text goes through
            // DateTime.TryParse under the current culture, and a missing key, null or unparsable
            // text gives null. The Kind is kept as parsed, so callers that compare instants pass
            // the result through ToUtc.
            return DateTime.TryParse(value?.ToString(), out DateTime parsed) ? parsed : null;
        }

        /// <summary>
        /// Fetches a single blog post by its ID
        /// </summary>
        public async Task<APIResult> GetBlogPostById(object obj)
        {
            try
            {
                GetBlogPostByIdModel? requestData = obj.DeserializeSingleValue<GetBlogPostByIdModel>();
                // A missing Id becomes Guid.Empty and is still sent to the database; no request is
                // rejected here before the read.
                Guid blogPostId = requestData?.Id ?? Guid.Empty;
                
                var request = new TalteRexComponentActionRequest()
                {
                    Action = Actions.Get().Provider().Database().GetRecordById,
                    Data = new GetRecordByIdModel
                    {
                        Collection = "OBROVIK_APP_BLOGS_POSTS",
                        Id = blogPostId,
                    }
                };

                APIResult originalResult = await _componentContext.Actions.RunAction(request);

                if (!originalResult.Success)
                {
                    return originalResult;
                }

                // A successful read that carries no dictionary is reported as "Blog post not
                // found." with the GENERIC code, not a blog-specific one.
                if (originalResult.Data is not Dictionary<string, object> record)
                {
                    return ErrorCodesExtensions.GetAPIResult(GenericErrorCodesExtension.Generic(ErrorCodes.Get()).GENERIC, "Blog post not found.");
                }

                List<Dictionary<string, object>> singleResults = new List<Dictionary<string, object>> { record };
                
                // The record is wrapped in a one-item list to reuse ProcessBlogPosts. Content is
                // always kept here, and tag and category names are added.
                List<Dictionary<string, object>> processedRecords = await ProcessBlogPosts(
                    singleResults,
                    excludeContent: false,
                    includeTagNames: true,
                    includeCategoryNames: true
                );
                
                // The result is built by hand so the provider's Meta and extra information survive
                // while Data becomes the processed record. An empty dictionary stands in if
                // processing returned nothing.
                var result = new APIResult
                {
                    Success = true,
                    Message = "Blog post fetched successfully",
                    Data = processedRecords?.FirstOrDefault() ?? new Dictionary<string, object>(),
                    Meta = originalResult.Meta,
                    AdditionalErrorInformation = originalResult.AdditionalErrorInformation,
                    AdditionalSuccessInformation = originalResult.AdditionalSuccessInformation,
                };
                
                return result;
            }
            catch (TalteRexException ex)
            {
                return ex.GetAPIResult();
            }
            catch (Exception ex)
            {
                return ErrorCodesExtensions.GetAPIResult(GenericErrorCodesExtension.Generic(ErrorCodes.Get()).GENERIC, "Failed to fetch blog posts: " + ex.Message);
            }
        }

        /// <summary>
        /// Fetches a single blog post by its slug
        /// </summary>
        public async Task<APIResult> GetBlogPostBySlug(object obj)
        {
            try
            {
                GetBlogPostBySlugModel? requestData = obj.DeserializeSingleValue<GetBlogPostBySlugModel>();
                List<DatabaseQuerySearchItem> searchConditions = new List<DatabaseQuerySearchItem>();
                // The slug is lower-cased and trimmed for the lookup, matching the lower-case form
                // that normalization produces on write. A blank slug adds no condition, so the
                // query returns every post and all of them are processed.
                string rowSlug = requestData?.Slug?.ToLower()?.Trim() ?? string.Empty;
                if (!string.IsNullOrWhiteSpace(requestData?.Slug))
                {
                    searchConditions.Add(new DatabaseQuerySearchItem
                    {
                        Name = "Slug",
                        Condition = AttributeCondition.Equal,
                        Value = rowSlug
                    });
                }

                var request = new TalteRexComponentActionRequest()
                {
                    Action = Actions.Get().Provider().Database().GetRecords,
                    Data = new GetRecordsModel
                    {
                        Collection = "OBROVIK_APP_BLOGS_POSTS",
                        Parameters = searchConditions,
                    }
                };

                APIResult originalResult = await _componentContext.Actions.RunAction(request);

                // Data stays a list even when only one post matches, so callers read the first
                // element themselves.
                if (!originalResult.Success || originalResult.Data is not IEnumerable<object> originalRecords)
                {
                    return originalResult;
                }

                List<Dictionary<string, object>> processedRecords = await ProcessBlogPosts(
                    originalRecords,
                    excludeContent: requestData?.ExcludeContent ?? false,
                    includeTagNames: true,
                    includeCategoryNames: true
                );
                
                // Success and Message come from the provider result rather than a blog success
                // code, while Data is replaced by the processed list.
                return new APIResult
                {
                    Success = originalResult.Success,
                    Message = originalResult.Message,
                    Meta = originalResult.Meta,
                    AdditionalErrorInformation = originalResult.AdditionalErrorInformation,
                    AdditionalSuccessInformation = originalResult.AdditionalSuccessInformation,
                    Data = processedRecords
                };
            }
            catch (TalteRexException ex)
            {
                return ex.GetAPIResult();
            }
            catch (Exception ex)
            {
                return ErrorCodesExtensions.GetAPIResult(GenericErrorCodesExtension.Generic(ErrorCodes.Get()).GENERIC, "Failed to fetch blog posts: " + ex.Message);
            }
        }

        public async Task<APIResult> CreateBlogPost(object obj)
        {
            try
            {
                CreateBlogPostModel? requestData = obj.DeserializeSingleValue<CreateBlogPostModel>();

                // The checks run in order and return at the first failure: null body, blank Title,
                // blank Slug, then an empty Category. The failing field's name is passed as the
                // error argument.
                if (requestData == null)
                {
                    return BlogsAppErrorCodeExtension.BlogsApp(ErrorCodes.Get()).DATA_NOT_VALID.GetAPIResult("Invalid request data");
                }

                if (string.IsNullOrWhiteSpace(requestData.Title))
                {
                    return BlogsAppErrorCodeExtension.BlogsApp(ErrorCodes.Get()).DATA_NOT_VALID.GetAPIResult("Title");
                }

                if (string.IsNullOrWhiteSpace(requestData.Slug))
                {
                    return BlogsAppErrorCodeExtension.BlogsApp(ErrorCodes.Get()).DATA_NOT_VALID.GetAPIResult("Slug");
                }

                if (requestData.Category == Guid.Empty)
                {
                    return BlogsAppErrorCodeExtension.BlogsApp(ErrorCodes.Get()).DATA_NOT_VALID.GetAPIResult("Category");
                }

                // Check if slug already exists
                var checkSlugRequest = new TalteRexComponentActionRequest()
                {
                    Action = Actions.Get().Provider().Database().GetRecords,
                    Data = new GetRecordsModel
                    {
                        Collection = "OBROVIK_APP_BLOGS_POSTS",
                        Parameters = new List<DatabaseQuerySearchItem>
                        {
                            new DatabaseQuerySearchItem
                            {
                                Name = "Slug",
                                Condition = AttributeCondition.Equal,
                                Value = Regex.Replace(requestData.Slug.ToLower().Trim(), @"[^a-z0-9]+", "-").Trim('-')
                            }
                        }
                    }
                };

                APIResult slugCheckResult = await _componentContext.Actions.RunAction(checkSlugRequest);
                // A failed check read is not treated as an error. Only a successful read that
                // returns at least one row blocks creation.
                if (slugCheckResult.Success && slugCheckResult.Data is IEnumerable<object> existingSlugs && existingSlugs.Any())
                {
                    return BlogsAppErrorCodeExtension.BlogsApp(ErrorCodes.Get()).BLOG_SLUG_ALREADY_EXISTS.GetAPIResult("A blog post with this slug already exists. Please use a different slug.");
                }

                // Check if title already exists
                var checkTitleRequest = new TalteRexComponentActionRequest()
                {
                    Action = Actions.Get().Provider().Database().GetRecords,
                    Data = new GetRecordsModel
                    {
                        Collection = "OBROVIK_APP_BLOGS_POSTS",
                        Parameters = new List<DatabaseQuerySearchItem>
                        {
                            new DatabaseQuerySearchItem
                            {
                                Name = "Title",
                                Condition = AttributeCondition.Equal,
                                Value = requestData.Title
                            }
                        }
                    }
                };

                APIResult titleCheckResult = await _componentContext.Actions.RunAction(checkTitleRequest);
                // Title follows the same rule as the slug check: only a successful read that
                // returns rows stops the insert.
                if (titleCheckResult.Success && titleCheckResult.Data is IEnumerable<object> existingTitles && existingTitles.Any())
                {
                    return BlogsAppErrorCodeExtension.BlogsApp(ErrorCodes.Get()).BLOG_TITLE_ALREADY_EXISTS.GetAPIResult("A blog post with this title already exists. Please use a different title.");
                }

                // The user is resolved only after both uniqueness checks, so an anonymous caller
                // still triggers those two reads before being turned away with USER_NOT_FOUND.
                Guid userId = await GetCurrentUserId();
                if (userId == Guid.Empty)
                {
                    return AuthenticationErrorCodesExtension.Authentication(ErrorCodes.Get()).USER_NOT_FOUND.GetAPIResult();
                }

                // Serialize complex objects to JSON strings for storage
                var jsonOptions = new JsonSerializerOptions
                {
                    DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
                };

                // Metadata is created when absent, so the stored Metadata column always holds a
                // JSON object and the media lookups below have an object to write into.
                requestData.Metadata ??= new BlogMetadata();

                // Image holds a media id, and only a value that parses as a Guid is looked up. A
                // failed lookup or a non-string result leaves any ImageUrl sent by the client
                // unchanged.
                if (!string.IsNullOrWhiteSpace(requestData.Metadata.Image) && 
                    Guid.TryParse(requestData.Metadata.Image, out Guid imageIdCreate))
                {
                    var getImageUrlRequest = new TalteRexComponentActionRequest()
                    {
                        Action = Actions.Get().Provider().Media().GetMediaUrlById,
                        Data = new GetMediaUrlByIdModel { Id = imageIdCreate }
                    };
                    var imageUrlResult = await _componentContext.Actions.RunAction(getImageUrlRequest);
                    if (imageUrlResult.Success && imageUrlResult.Data is string imageUrl)
                    {
                        requestData.Metadata.ImageUrl = imageUrl;
                    }
                }

                // Thumb follows the same rule as Image and fills ThumbUrl. A Thumb value that is
                // not a Guid is stored without any url lookup.
                if (!string.IsNullOrWhiteSpace(requestData.Metadata.Thumb) && 
                    Guid.TryParse(requestData.Metadata.Thumb, out Guid thumbId))
                {
                    var getThumbUrlRequest = new TalteRexComponentActionRequest()
                    {
                        Action = Actions.Get().Provider().Media().GetMediaUrlById,
                        Data = new GetMediaUrlByIdModel { Id = thumbId }
                    };
                    var thumbUrlResult = await _componentContext.Actions.RunAction(getThumbUrlRequest);
                    if (thumbUrlResult.Success && thumbUrlResult.Data is string thumbUrl)
                    {
                        requestData.Metadata.ThumbUrl = thumbUrl;
                    }
                }

                // Unlike ImageUrl, OgImageUrl is always overwritten. An unset or unresolvable
                // OgImage gives an empty string, so a client-sent OgImageUrl never survives.
                requestData.Metadata.Seo ??= new BlogSeo();
                requestData.Metadata.Seo.OgImageUrl =
                    await ResolveMediaUrl(requestData.Metadata.Seo.OgImage) ?? string.Empty;

                // Mutates the content sections in place before serialization, so each Image
                // section is stored with its resolved MediaUrl.
                await ResolveContentMediaUrls(requestData.Content);

                // Normalization example: "  Hello, World! " is lowered and trimmed to "hello,
                // world!", each run of other characters becomes one hyphen to give "hello-world-",
                // and the trailing hyphen is trimmed to "hello-world". A slug made only of symbols
                // normalizes to an empty string.
                string normalizedSlug = Regex.Replace((requestData.Slug ?? "").ToLower().Trim(), @"[^a-z0-9]+", "-").Trim('-');
                // Content and Metadata are stored as JSON strings, and WhenWritingNull leaves null
                // properties out of that JSON. Status defaults to Draft when none is sent. Tags is
                // stored as an empty string rather than null.
                Dictionary<string, object?> blogData = new Dictionary<string, object?>
                {
                    { "Title", requestData.Title },
                    { "Tags", requestData.Tags ?? string.Empty },
                    { "Slug", normalizedSlug },
                    { "Description", requestData.Description },
                    { "Content", JsonSerializer.Serialize(requestData.Content, jsonOptions) },
                    { "Metadata", JsonSerializer.Serialize(requestData.Metadata, jsonOptions) },
                    { "Status", (requestData?.Status ?? BlogsStatus.Draft).ToString() },
                    { "Category", requestData.Category }
                };

                // Add scheduling fields if provided
                APIResult? scheduleError = await AddScheduleFields(blogData, requestData.Status.ToString(), requestData.ScheduledFor, requestData.ScheduleSeries);
                // AddScheduleFields acts only when the status text is Scheduled. It then
                // overwrites Status and adds ScheduledFor and ScheduleSeries, or returns an error
                // that ends creation before anything is inserted.
                if (scheduleError != null)
                {
                    return scheduleError;
                }

                // An explicit PublishedOn always wins. Otherwise a Published post is stamped with
                // the current UTC time, and posts in other statuses get no PublishedOn.
                if (requestData?.PublishedOn != null)
                {
                    blogData.Add("PublishedOn", requestData.PublishedOn.Value);
                }
                else if (requestData?.Status == BlogsStatus.Published)
                {
                    blogData.Add("PublishedOn", DateTime.UtcNow);
                }

                // UserId on the insert request records who created the post, using the id resolved
                // above.
                var request = new TalteRexComponentActionRequest()
                {
                    Action = Actions.Get().Provider().Database().InsertRecord,
                    Data = new InsertRecordModel
                    {
                        Collection = "OBROVIK_APP_BLOGS_POSTS",
                        Data = blogData,
                        UserId = userId
                    }
                };

                APIResult result = await _componentContext.Actions.RunAction(request);
                
                // A failed insert is reported with a fixed creation-failed code; the provider's
                // message and details are not passed on.
                if (result.Success)
                {
                    return BlogsAppSuccessCodeExtension.BlogsApp(SuccessCodes.Get()).BLOG_POST_CREATED.GetAPIResult(result.Data);
                }
                else
                {
                    return BlogsAppErrorCodeExtension.BlogsApp(ErrorCodes.Get()).BLOG_POST_CREATION_FAILED.GetAPIResult();
                }
            }
            catch (TalteRexException ex)
            {
                return ex.GetAPIResult();
            }
            catch (Exception ex)
            {
                return ErrorCodesExtensions.GetAPIResult(GenericErrorCodesExtension.Generic(ErrorCodes.Get()).GENERIC, "Failed to create blog post: " + ex.Message);
            }
        }

        public async Task<APIResult> UpdateBlogPost(object obj)
        {
            try
            {
                UpdateBlogPostModel? requestData = obj.DeserializeSingleValue<UpdateBlogPostModel>();

                // A null body or an empty Id is rejected before any read or media lookup.
                if (requestData == null || requestData.Id == Guid.Empty)
                {
                    return BlogsAppErrorCodeExtension.BlogsApp(ErrorCodes.Get()).DATA_NOT_VALID.GetAPIResult("Invalid request data");
                }

                // Build update data dictionary
                Dictionary<string, object?> blogData = new Dictionary<string, object?>();

                // Only fields with a value are added, so the update is partial. Blank strings and
                // nulls leave the stored column as it is, which means a field cannot be cleared
                // through this call.
                if (!string.IsNullOrWhiteSpace(requestData.Title))
                    blogData["Title"] = requestData.Title;

                if (!string.IsNullOrWhiteSpace(requestData.Slug))
                {
                    // Uses the same normalization as on create, so a changed slug is stored
                    // lower-case with hyphens between words.
                    string normalizedSlug = Regex.Replace(requestData.Slug.ToLower().Trim(), @"[^a-z0-9]+", "-").Trim('-');
                    blogData["Slug"] = normalizedSlug;
                }

                if (!string.IsNullOrWhiteSpace(requestData.Description))
                    blogData["Description"] = requestData.Description;

                // Category is nullable here; null or an empty Guid leaves the stored category
                // unchanged.
                if (requestData.Category.HasValue && requestData.Category != Guid.Empty)
                    blogData["Category"] = requestData.Category;

                // Serialize complex objects to JSON strings
                var jsonOptions = new JsonSerializerOptions
                {
                    DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
                };

                // When sent, Content replaces the stored JSON wholesale after its image sections
                // have been resolved. Sections are not merged with the stored ones.
                if (requestData.Content != null)
                {
                    await ResolveContentMediaUrls(requestData.Content);
                    blogData["Content"] = JsonSerializer.Serialize(requestData.Content, jsonOptions);
                }

                // Status arrives as text and is stored as sent. AddScheduleFields below may
                // replace it with the canonical Scheduled name.
                if (requestData.Status != null)
                    blogData["Status"] = requestData?.Status?.ToString() ?? BlogsStatus.Draft.ToString();

                // Called even when Status is absent. A null status is not Scheduled, so nothing is
                // added and null comes back.
                APIResult? scheduleError = await AddScheduleFields(blogData, requestData?.Status, requestData?.ScheduledFor, requestData?.ScheduleSeries);
                if (scheduleError != null)
                {
                    return scheduleError;
                }

                // An explicit PublishedOn wins. Otherwise only a status equal to the exact text
                // "Published" stamps the current UTC time, because this comparison is
                // case-sensitive, unlike IsPublishedPost.
                if (requestData?.PublishedOn != null)
                    blogData["PublishedOn"] = requestData.PublishedOn.Value;
                else if (requestData?.Status == BlogsStatus.Published.ToString())
                    blogData["PublishedOn"] = DateTime.UtcNow;

                // Tags is a comma-separated string of ids and is replaced as a whole when it is
                // not blank.
                if (!string.IsNullOrWhiteSpace(requestData?.Tags))
                    blogData["Tags"] = requestData.Tags;

                // When sent, Metadata replaces the stored metadata entirely, after Image, Thumb
                // and OgImage are resolved by the same rules as on create. Fields missing from the
                // sent object are not merged in from the stored one.
                if (requestData.Metadata != null)
                {
                    if (!string.IsNullOrWhiteSpace(requestData.Metadata.Image) && 
                        Guid.TryParse(requestData.Metadata.Image, out Guid imageIdUpdate))
                    {
                        var getImageUrlRequest = new TalteRexComponentActionRequest()
                        {
                            Action = Actions.Get().Provider().Media().GetMediaUrlById,
                            Data = new GetMediaUrlByIdModel { Id = imageIdUpdate }
                        };
                        var imageUrlResult = await _componentContext.Actions.RunAction(getImageUrlRequest);
                        if (imageUrlResult.Success && imageUrlResult.Data is string imageUrl)
                        {
                            requestData.Metadata.ImageUrl = imageUrl;
                        }
                    }

                    if (!string.IsNullOrWhiteSpace(requestData.Metadata.Thumb) && 
                        Guid.TryParse(requestData.Metadata.Thumb, out Guid thumbId))
                    {
                        var getThumbUrlRequest = new TalteRexComponentActionRequest()
                        {
                            Action = Actions.Get().Provider().Media().GetMediaUrlById,
                            Data = new GetMediaUrlByIdModel { Id = thumbId }
                        };
                        var thumbUrlResult = await _componentContext.Actions.RunAction(getThumbUrlRequest);
                        if (thumbUrlResult.Success && thumbUrlResult.Data is string thumbUrl)
                        {
                            requestData.Metadata.ThumbUrl = thumbUrl;
                        }
                    }

                    requestData.Metadata.Seo ??= new BlogSeo();
                    requestData.Metadata.Seo.OgImageUrl =
                        await ResolveMediaUrl(requestData.Metadata.Seo.OgImage) ?? string.Empty;

                    blogData["Metadata"] = JsonSerializer.Serialize(requestData.Metadata, jsonOptions);
                }

                // The update request is built here but sent only after the slug and title checks
                // below pass; nothing is written before then.
                var request = new TalteRexComponentActionRequest()
                {
                    Action = Actions.Get().Provider().Database().UpdateRecordById,
                    Data = new UpdateRecordByIdModel
                    {
                        Collection = "OBROVIK_APP_BLOGS_POSTS",
                        Id = requestData?.Id ?? Guid.Empty,
                        Data = blogData
                    }
                };

                // Check if updating to a new slug that conflicts
                var checkSlugRequest = new TalteRexComponentActionRequest()
                {
                    Action = Actions.Get().Provider().Database().GetRecords,
                    Data = new GetRecordsModel
                    {
                        Collection = "OBROVIK_APP_BLOGS_POSTS",
                        Parameters = new List<DatabaseQuerySearchItem>
                        {
                            new DatabaseQuerySearchItem
                            {
                                Name = "Slug",
                                Condition = AttributeCondition.Equal,
                                Value = blogData.GetValueOrDefault("Slug") ?? ""
                            }
                        }
                    }
                };

                APIResult slugCheckResult = await _componentContext.Actions.RunAction(checkSlugRequest);
                if (slugCheckResult.Success && slugCheckResult.Data is IEnumerable<object> resultSlugUniqueness)
                {
                    // Check if the slug belongs to a different blog post (not the one being updated)
                    bool slugBelongsToThisRecord = resultSlugUniqueness.All(r =>
                    {
                        // Each row is serialized and read back as JsonElements so its Id can be
                        // compared as text. System.Text.Json writes a Guid in the same lowercase
                        // hyphenated form that requestData.Id.ToString() produces.
                        var fields = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(JsonSerializer.Serialize(r));
                        return fields != null && fields.ContainsKey("Id") && fields["Id"].GetString() == requestData!.Id.ToString();
                    });

                    // All returns true for an empty sequence, so Any is needed to tell "no match"
                    // apart from "only this post matches". The update is refused only when a
                    // matching row belongs to another post.
                    if (resultSlugUniqueness.Any() && !slugBelongsToThisRecord)
                    {
                        return BlogsAppErrorCodeExtension.BlogsApp(ErrorCodes.Get()).BLOG_SLUG_ALREADY_EXISTS.GetAPIResult("A blog post with this slug already exists. Please use a different slug.");
                    }
                }

                var checkTitleRequest = new TalteRexComponentActionRequest()
                {
                    Action = Actions.Get().Provider().Database().GetRecords,
                    Data = new GetRecordsModel
                    {
                        Collection = "OBROVIK_APP_BLOGS_POSTS",
                        Parameters = new List<DatabaseQuerySearchItem>
                        {
                            new DatabaseQuerySearchItem
                            {
                                Name = "Title",
                                Condition = AttributeCondition.Equal,
                                Value = requestData?.Title ?? ""
                            }
                        }
                    }
                };

                APIResult titleCheckResult = await _componentContext.Actions.RunAction(checkTitleRequest);
                // Same ownership test as the slug check: rows whose Id equals the post being
                // updated do not count as clashes.
                if (titleCheckResult.Success && titleCheckResult.Data is IEnumerable<object> resultTitleUniqueness)
                {
                    // Check if the title belongs to a different blog post (not the one being updated)
                    bool titleBelongsToThisRecord = resultTitleUniqueness.All(r =>
                    {
                        var fields = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(JsonSerializer.Serialize(r));
                        return fields != null && fields.ContainsKey("Id") && fields["Id"].GetString() == requestData!.Id.ToString();
                    });

                    if (resultTitleUniqueness.Any() && !titleBelongsToThisRecord)
                    {
                        return BlogsAppErrorCodeExtension.BlogsApp(ErrorCodes.Get()).BLOG_TITLE_ALREADY_EXISTS.GetAPIResult("A blog post with this title already exists. Please use a different title.");
                    }
                }

                // The partial update is sent only at this point. A failure is reported with a
                // fixed update-failed code.
                APIResult result = await _componentContext.Actions.RunAction(request);
                
                return result.Success
                    ? BlogsAppSuccessCodeExtension.BlogsApp(SuccessCodes.Get()).BLOG_POST_UPDATED.GetAPIResult(result.Data)
                    : BlogsAppErrorCodeExtension.BlogsApp(ErrorCodes.Get()).BLOG_POST_UPDATE_FAILED.GetAPIResult();
            }
            catch (TalteRexException ex)
            {
                return ex.GetAPIResult();
            }
            catch (Exception ex)
            {
                return ErrorCodesExtensions.GetAPIResult(GenericErrorCodesExtension.Generic(ErrorCodes.Get()).GENERIC, "Failed to update blog post: " + ex.Message);
            }
        }

        public async Task<APIResult> DeleteBlogPosts(object obj)
        {
            try
            {
                DeleteBlogPostsModel? requestData = obj.DeserializeSingleValue<DeleteBlogPostsModel>();

                // A missing Ids list becomes an empty list and is still sent to
                // DeleteRecordsByIds.
                List<Guid> recordsToDelete = requestData?.Ids ?? new List<Guid>();

                var deleteRequest = new TalteRexComponentActionRequest()
                {
                    Action = Actions.Get().Provider().Database().DeleteRecordsByIds,
                    Data = new DeleteRecordsByIdsModel
                    {
                        Collection = "OBROVIK_APP_BLOGS_POSTS",
                        Ids = recordsToDelete,
                    }
                };

                APIResult result = await _componentContext.Actions.RunAction(deleteRequest);
                
                return result.Success
                    ? BlogsAppSuccessCodeExtension.BlogsApp(SuccessCodes.Get()).BLOG_POST_DELETED.GetAPIResult()
                    : BlogsAppErrorCodeExtension.BlogsApp(ErrorCodes.Get()).BLOG_POST_DELETION_FAILED.GetAPIResult();
            }
            catch (TalteRexException ex)
            {
                return ex.GetAPIResult();
            }
            catch (Exception ex)
            {
                return ErrorCodesExtensions.GetAPIResult(GenericErrorCodesExtension.Generic(ErrorCodes.Get()).GENERIC, "Failed to delete blog post: " + ex.Message);
            }
        }

        public async Task<APIResult> GetLatestBlogPosts(object obj)
        {
            try
            {
                GetLatestBlogPostsModel? requestData = obj.DeserializeSingleValue<GetLatestBlogPostsModel>();
                
                // Defaults to five posts when Count is absent. Here the database does the
                // Published filter, the newest-first ordering by CreatedOn and the paging, unlike
                // GetBlogPosts, which pages in memory.
                int count = requestData?.Count ?? 5;
                bool excludeContent = requestData?.ExcludeContent ?? false;
                List<DatabaseQuerySearchItem> conditions = new List<DatabaseQuerySearchItem>
                {
                    new DatabaseQuerySearchItem
                    {
                        Name = "Status",
                        Condition = AttributeCondition.Equal,
                        Value = BlogsStatus.Published.ToString()
                    }
                };

                var request = new TalteRexComponentActionRequest()
                {
                    Action = Actions.Get().Provider().Database().GetRecords,
                    Data = new GetRecordsModel
                    {
                        Collection = "OBROVIK_APP_BLOGS_POSTS",
                        SelectSettings = new SelectSettings
                        {
                            Page = 1,
                            PageSize = count,
                            OrderDescendingBy = "CreatedOn"
                        },
                        Parameters = conditions
                    }
                };

                APIResult result = await _componentContext.Actions.RunAction(request);
                if (!result.Success || result.Data is not IEnumerable<object> latestRecords)
                {
                    return result;
                }

                List<Dictionary<string, object>> processedRecords = await ProcessBlogPosts(
                    latestRecords,
                    excludeContent: excludeContent,
                    includeTagNames: true,
                    includeCategoryNames: true
                );

                // No pagination meta is attached, unlike GetBlogPosts, so callers only get the
                // list.
                return BlogsAppSuccessCodeExtension.BlogsApp(SuccessCodes.Get()).BLOGS_POSTS_LOADED.GetAPIResult(processedRecords);
            }
            catch (Exception ex)
            {
                // Only a general catch is present, so platform exceptions lose their own code here
                // and are reported as GENERIC.
                return ErrorCodesExtensions.GetAPIResult(GenericErrorCodesExtension.Generic(ErrorCodes.Get()).GENERIC, "Failed to fetch latest posts: " + ex.Message);
            }
        }

        /// <summary>
        /// Fetches all blogs in a specified category with pagination
        /// </summary>
        public async Task<APIResult> GetBlogPostsByCategorySlug(object obj)
        {
            try
            {
                GetBlogsPostsByCategorySlugModel? requestData = obj.DeserializeSingleValue<GetBlogsPostsByCategorySlugModel>();

                if (requestData == null || String.IsNullOrWhiteSpace(requestData.Slug))
                {
                    return BlogsAppErrorCodeExtension.BlogsApp(ErrorCodes.Get()).DATA_NOT_VALID.GetAPIResult("Slug");
                }

                // The category slug is lower-cased and trimmed but not hyphen-normalized before
                // the exact lookup.
                string slug = requestData.Slug.ToLower().Trim();

                // First, get the category ID from the slug
                var getTagRequest = new TalteRexComponentActionRequest()
                {
                    Action = Actions.Get().Provider().Database().GetRecords,
                    Data = new GetRecordsModel
                    {
                        Collection = "OBROVIK_APP_BLOGS_CATEGORIES",
                        Parameters = new List<DatabaseQuerySearchItem>
                        {
                            new DatabaseQuerySearchItem
                            {
                                Name = "Slug",
                                Condition = AttributeCondition.Equal,
                                Value = slug
                            }
                        }
                    }
                };

                APIResult tagResult = await _componentContext.Actions.RunAction(getTagRequest);
                if (!tagResult.Success || tagResult.Data is not IEnumerable<object> tagRecords)
                {
                    return tagResult;
                }

                Guid categoryId;
                Dictionary<string, object>? firstCategory = tagRecords.OfType<Dictionary<string, object>>().FirstOrDefault();
                // Only the first matching category is used, and its Id must already be a boxed
                // Guid. A missing category or an Id of another type yields a successful empty
                // list, not an error.
                if (firstCategory != null && firstCategory.TryGetValue("Id", out object? tagId) && tagId is Guid guidValue)
                {
                    categoryId = guidValue;
                }
                else
                {
                    return BlogsAppSuccessCodeExtension.BlogsApp(SuccessCodes.Get()).BLOGS_POSTS_LOADED.GetAPIResult(new List<object>());
                }

                // Now fetch all posts with this category ID
                var selectSettings = new SelectSettings
                {
                    Page = requestData?.Page ?? -1,
                    PageSize = requestData?.PageSize ?? -1
                };

                // Page and PageSize were set to -1 when absent and are handed to the provider
                // unchanged. Posts are read by exact Category id with those settings, so any
                // paging here happens in the database.
                var postsRequest = new TalteRexComponentActionRequest()
                {
                    Action = Actions.Get().Provider().Database().GetRecords,
                    Data = new GetRecordsModel
                    {
                        Collection = "OBROVIK_APP_BLOGS_POSTS",
                        Parameters = new List<DatabaseQuerySearchItem>
                        {
                            new DatabaseQuerySearchItem
                            {
                                Name = "Category",
                                Condition = AttributeCondition.Equal,
                                Value = categoryId,
                            }
                        },
                        SelectSettings = selectSettings
                    }
                };

                APIResult postsResult = await _componentContext.Actions.RunAction(postsRequest);
                if (!postsResult.Success || postsResult.Data is not IEnumerable<object> postsRecords)
                {
                    return postsResult;
                }

                List<Dictionary<string, object>> processedRecords = await ProcessBlogPosts(
                    postsRecords,
                    excludeContent: requestData?.ExcludeContent ?? false,
                    includeTagNames: true,
                    includeCategoryNames: true
                );

                return BlogsAppSuccessCodeExtension.BlogsApp(SuccessCodes.Get()).BLOGS_POSTS_LOADED.GetAPIResult(processedRecords);
            }
            catch (Exception ex)
            {
                return ErrorCodesExtensions.GetAPIResult(GenericErrorCodesExtension.Generic(ErrorCodes.Get()).GENERIC, "Failed to fetch blogs by category slug: " + ex.Message);
            }
        }

        public async Task<APIResult> GetBlogCategories(object obj)
        {
            try
            {
                GetBlogCategoriesModel? requestData = obj.DeserializeSingleValue<GetBlogCategoriesModel>();

                // Page and PageSize become -1 when missing and go to the provider unchanged. The
                // raw provider result is returned with no name lookup or reshaping.
                SelectSettings selectSettings = new SelectSettings
                {
                    Page = requestData?.Page ?? -1,
                    PageSize = requestData?.PageSize ?? -1
                };

                var request = new TalteRexComponentActionRequest()
                {
                    Action = Actions.Get().Provider().Database().GetRecords,
                    Data = new GetRecordsModel
                    {
                        Collection = "OBROVIK_APP_BLOGS_CATEGORIES",
                        SelectSettings = selectSettings
                    }
                };

                return await _componentContext.Actions.RunAction(request);
            }
            catch (Exception ex)
            {
                return ErrorCodesExtensions.GetAPIResult(GenericErrorCodesExtension.Generic(ErrorCodes.Get()).GENERIC, "Failed to fetch categories: " + ex.Message);
            }
        }

        public async Task<APIResult> GetBlogCategoryById(object obj)
        {
            try
            {
                GetBlogCategoryByIdModel? requestData = obj.DeserializeSingleValue<GetBlogCategoryByIdModel>();

                // Rejects a null body or an empty Id before the read. The provider's result,
                // including its own not-found, is returned unchanged.
                if (requestData == null || requestData.Id == Guid.Empty)
                {
                    return BlogsAppErrorCodeExtension.BlogsApp(ErrorCodes.Get()).DATA_NOT_VALID.GetAPIResult("Id");
                }

                var request = new TalteRexComponentActionRequest()
                {
                    Action = Actions.Get().Provider().Database().GetRecordById,
                    Data = new GetRecordByIdModel
                    {
                        Collection = "OBROVIK_APP_BLOGS_CATEGORIES",
                        Id = requestData.Id
                    }
                };

                return await _componentContext.Actions.RunAction(request);
            }
            catch (Exception ex)
            {
                return ErrorCodesExtensions.GetAPIResult(GenericErrorCodesExtension.Generic(ErrorCodes.Get()).GENERIC, "Failed to fetch category: " + ex.Message);
            }
        }

        public async Task<APIResult> CreateBlogCategory(object obj)
        {
            try
            {
                CreateBlogCategoryModel? requestData = obj.DeserializeSingleValue<CreateBlogCategoryModel>();

                Console.WriteLine("Received request to create category: " + JsonSerializer.Serialize(requestData));

                // Name and Slug are both required, and the user must resolve before any uniqueness
                // read is made.
                if (requestData == null || String.IsNullOrWhiteSpace(requestData.Name))
                {
                    return BlogsAppErrorCodeExtension.BlogsApp(ErrorCodes.Get()).DATA_NOT_VALID.GetAPIResult("Name");
                }

                if (String.IsNullOrWhiteSpace(requestData.Slug))
                {
                    return BlogsAppErrorCodeExtension.BlogsApp(ErrorCodes.Get()).DATA_NOT_VALID.GetAPIResult("Slug");
                }

                Guid userId = await GetCurrentUserId();
                if (userId == Guid.Empty)
                {
                    return AuthenticationErrorCodesExtension.Authentication(ErrorCodes.Get()).USER_NOT_FOUND.GetAPIResult();
                }

                // Normalize slug
                string slug = Regex.Replace(requestData.Slug.ToLower().Trim(), @"[^a-z0-9]+", "-").Trim('-');

                // Reads the categories whose Slug equals the normalized slug. The two flags below
                // are computed over just those rows.
                var checkUniquenessInDatabaseRequest = new TalteRexComponentActionRequest
                    {
                        Action = Actions.Get().Provider().Database().GetRecords,
                        Data = new GetRecordsModel
                        {
                            Collection = "OBROVIK_APP_BLOGS_CATEGORIES",
                            Parameters = new List<DatabaseQuerySearchItem>
                            {
                                new DatabaseQuerySearchItem
                                {
                                    Name = "Slug",
                                    Condition = AttributeCondition.Equal,
                                    Value = slug
                                }
                            }
                        }
                    };

                APIResult resultSlugUniqueness = await _componentContext.Actions.RunAction(checkUniquenessInDatabaseRequest);

                if(resultSlugUniqueness.Success && resultSlugUniqueness.Data is IEnumerable<object> recordsSlug)
                {
                    var recordSlugUniqueness = recordsSlug.OfType<Dictionary<string, object>>();
                   // Both comparisons ignore case. The error argument names the clashing fields:
                   // "Name,Slug", "Name" or "Slug".
                   bool nameDuplicate = recordSlugUniqueness.Any(x =>
                        x.ContainsKey("Name") &&
                        (x?["Name"]?.ToString()?.Equals(requestData.Name, StringComparison.OrdinalIgnoreCase) ?? false)
                    );

                            bool slugDuplicate = recordSlugUniqueness.Any(x =>
                        x.ContainsKey("Slug") &&
                        (x?["Slug"]?.ToString()?.Equals(slug, StringComparison.OrdinalIgnoreCase) ?? false)
                    );

                    if (nameDuplicate || slugDuplicate)
                    {
                        return BlogsAppErrorCodeExtension.BlogsApp(ErrorCodes.Get()).BLOG_CATEGORY_ALREADY_EXISTS.GetAPIResult(nameDuplicate && slugDuplicate ? "Name,Slug" : nameDuplicate ? "Name" : slugDuplicate ? "Slug" : string.Empty);
                    }
                }

                // Description may be null and is stored as such. The slug stored is the normalized
                // one.
                var blogData = new Dictionary<string, object?>
                {
                    { "Name", requestData.Name },
                    { "Slug", slug },
                    { "Description", requestData.Description }
                };

                var request = new TalteRexComponentActionRequest()
                {
                    Action = Actions.Get().Provider().Database().InsertRecord,
                    Data = new InsertRecordModel
                    {
                        Collection = "OBROVIK_APP_BLOGS_CATEGORIES",
                        Data = blogData,
                        UserId = userId
                    }
                };

                APIResult result = await _componentContext.Actions.RunAction(request);
                
                Console.WriteLine($"Create category result: Success={result.Success}, Message={result.Message}, Data={result.Data}");
                
                // On success the provider's insert data is returned inside the category-created
                // code; a failure uses a fixed creation-failed code.
                return result.Success
                    ? BlogsAppSuccessCodeExtension.BlogsApp(SuccessCodes.Get()).BLOG_CATEGORY_CREATED.GetAPIResult(result.Data)
                    : BlogsAppErrorCodeExtension.BlogsApp(ErrorCodes.Get()).BLOG_CATEGORY_CREATION_FAILED.GetAPIResult(); 
            }
            catch (Exception ex)
            {
                return ErrorCodesExtensions.GetAPIResult(GenericErrorCodesExtension.Generic(ErrorCodes.Get()).GENERIC, "Failed to create category: " + ex.Message);
            }
        }

        public async Task<APIResult> UpdateBlogCategory(object obj)
        {
            try
            {
                UpdateBlogCategoryModel? requestData = obj.DeserializeSingleValue<UpdateBlogCategoryModel>();

                if (requestData == null || requestData.Id == Guid.Empty)
                {
                    return BlogsAppErrorCodeExtension.BlogsApp(ErrorCodes.Get()).DATA_NOT_VALID.GetAPIResult("Id");
                }

                // Build update data dictionary
                var categoryData = new Dictionary<string, object?>();

                // As with posts, only non-blank fields are written, so the update is partial and
                // cannot clear a field.
                if (!string.IsNullOrWhiteSpace(requestData.Name))
                    categoryData["Name"] = requestData.Name;

                if (!string.IsNullOrWhiteSpace(requestData.Description))
                    categoryData["Description"] = requestData.Description;

                // Uniqueness is checked only when a new slug is sent. In that case every category
                // is loaded, not just slug matches, and filtered in memory.
                if (!string.IsNullOrWhiteSpace(requestData.Slug))
                {
                    string slug = Regex.Replace(requestData.Slug.ToLower().Trim(), @"[^a-z0-9]+", "-").Trim('-');
                    categoryData["Slug"] = slug;
                    var checkUniquenessInDatabaseRequest = new TalteRexComponentActionRequest
                    {
                        Action = Actions.Get().Provider().Database().GetRecords,
                        Data = new GetRecordsModel
                        {
                            Collection = "OBROVIK_APP_BLOGS_CATEGORIES"
                        }
                    };

                    APIResult resultSlugUniqueness = await _componentContext.Actions.RunAction(checkUniquenessInDatabaseRequest);
                    if (resultSlugUniqueness.Success)
                    {
                       if(resultSlugUniqueness.Data is IEnumerable<object> recordsSlug)
                        {
                            // The category being updated is excluded by comparing its Id as a
                            // Guid, so it never clashes with its own current name or slug.
                            var recordSlugUniqueness = recordsSlug.OfType<Dictionary<string, object>>().Where(x => (Guid)x["Id"] != requestData.Id);
                            // The name test runs only when a new name is also sent. Both tests
                            // ignore case, and the error argument lists the clashing fields as on
                            // create.
                            bool nameDuplicate = !string.IsNullOrWhiteSpace(requestData.Name) && recordSlugUniqueness.Any(x =>
                                    x.ContainsKey("Name") &&
                                    (x?["Name"]?.ToString()?.Equals(requestData.Name, StringComparison.OrdinalIgnoreCase) ?? false)
                                );

                            bool slugDuplicate = !string.IsNullOrWhiteSpace(slug) && recordSlugUniqueness.Any(x =>
                                    x.ContainsKey("Slug") &&
                                    (x?["Slug"]?.ToString()?.Equals(slug, StringComparison.OrdinalIgnoreCase) ?? false)
                                );

                            if (nameDuplicate || slugDuplicate)
                            {
                                return BlogsAppErrorCodeExtension.BlogsApp(ErrorCodes.Get()).BLOG_CATEGORY_ALREADY_EXISTS.GetAPIResult(nameDuplicate && slugDuplicate ? "Name,Slug" : nameDuplicate ? "Name" : slugDuplicate ? "Slug" : string.Empty);
                            }
                        }
                    }
                }

                var request = new TalteRexComponentActionRequest()
                {
                    Action = Actions.Get().Provider().Database().UpdateRecordById,
                    Data = new UpdateRecordByIdModel
                    {
                        Collection = "OBROVIK_APP_BLOGS_CATEGORIES",
                        Id = requestData.Id,
                        Data = categoryData
                    }
                };

                APIResult result = await _componentContext.Actions.RunAction(request);
                
                return result.Success
                    ? BlogsAppSuccessCodeExtension.BlogsApp(SuccessCodes.Get()).BLOG_CATEGORY_UPDATED.GetAPIResult(result.Data)
                    : BlogsAppErrorCodeExtension.BlogsApp(ErrorCodes.Get()).BLOG_CATEGORY_UPDATE_FAILED.GetAPIResult();
            }
            catch (Exception ex)
            {
                return ErrorCodesExtensions.GetAPIResult(GenericErrorCodesExtension.Generic(ErrorCodes.Get()).GENERIC, "Failed to update category: " + ex.Message);
            }
        }

        public async Task<APIResult> DeleteBlogCategories(object obj)
        {
            try
            {
                DeleteBlogCategoriesModel? requestData = obj.DeserializeSingleValue<DeleteBlogCategoriesModel>();

                // A missing Ids list becomes empty and is still sent to DeleteRecordsByIds.
                List<Guid> recordsToDelete = requestData?.Ids ?? new List<Guid>();

                var deleteRequest = new TalteRexComponentActionRequest()
                {
                    Action = Actions.Get().Provider().Database().DeleteRecordsByIds,
                    Data = new DeleteRecordsByIdsModel
                    {
                        Collection = "OBROVIK_APP_BLOGS_CATEGORIES",
                        Ids = recordsToDelete,
                    }
                };

                APIResult deleteResult = await _componentContext.Actions.RunAction(deleteRequest);

                return deleteResult.Success
                ? BlogsAppSuccessCodeExtension.BlogsApp(SuccessCodes.Get()).BLOG_CATEGORIES_DELETED.GetAPIResult()
                : BlogsAppErrorCodeExtension.BlogsApp(ErrorCodes.Get()).BLOG_CATEGORY_DELETION_FAILED.GetAPIResult();
            }
            catch (Exception ex)
            {
                return ErrorCodesExtensions.GetAPIResult(GenericErrorCodesExtension.Generic(ErrorCodes.Get()).GENERIC, "Failed to delete categories: " + ex.Message);
            }
        }

        /// <summary>
        /// Fetches blog posts by tags
        /// </summary>
        public async Task<APIResult> GetBlogPostsByTags(object obj)
        {
            try
            {
                GetBlogPostsByTagsModel? requestData = obj.DeserializeSingleValue<GetBlogPostsByTagsModel>();

                // A null body or an empty TagNames list is rejected. Tags are requested by name,
                // not by id.
                if (requestData == null || requestData.TagNames == null || !requestData.TagNames.Any())
                {
                    return BlogsAppErrorCodeExtension.BlogsApp(ErrorCodes.Get()).DATA_NOT_VALID.GetAPIResult("TagNames");
                }

                var tagRequest = new TalteRexComponentActionRequest()
                {
                    Action = Actions.Get().Provider().Database().GetRecords,
                    Data = new GetRecordsModel
                    {
                        Collection = "OBROVIK_APP_BLOGS_TAGS"
                    }
                };

                APIResult tagResult = await _componentContext.Actions.RunAction(tagRequest);

                if (!tagResult.Success || tagResult.Data is not IEnumerable<object> allTagsRecords)
                {
                    return tagResult;
                }

                // All tags are loaded and matched in memory. Rows lacking Id or Name are ignored.
                List<Dictionary<string, object>> allTags = allTagsRecords
                    .OfType<Dictionary<string, object>>()
                    .Where(x => x.ContainsKey("Id") && x.ContainsKey("Name"))
                    .ToList();

                // Names match ignoring case, and each matching Id is cast straight to Guid.
                // Example: TagNames ["dotnet"] matches a tag named "DotNet".
                List<Guid> tagIds = allTags
                    .Where(x => requestData.TagNames.Contains(x["Name"].ToString()!, StringComparer.OrdinalIgnoreCase))
                    .Select(x => (Guid)x["Id"])
                    .ToList();

                // When no tag matches, the method ends with a successful empty list without
                // reading any posts.
                if (!tagIds.Any())
                {
                    return BlogsAppSuccessCodeExtension.BlogsApp(SuccessCodes.Get()).BLOGS_POSTS_LOADED.GetAPIResult(new List<object>());
                }

                var postRequest = new TalteRexComponentActionRequest()
                {
                    Action = Actions.Get().Provider().Database().GetRecords,
                    Data = new GetRecordsModel
                    {
                        Collection = "OBROVIK_APP_BLOGS_POSTS"
                    }
                };

                // Every post is read, whatever its status, and filtered in memory below; there is
                // no paging.
                APIResult postResult = await _componentContext.Actions.RunAction(postRequest);

                if (!postResult.Success || postResult.Data is not IEnumerable<object> records)
                {
                    return postResult;
                }

                List<object> matchingRecords = new List<object>();

                foreach (var record in records)
                {
                    if (record is Dictionary<string, object> dict && dict.TryGetValue("Tags", out var tagsValue))
                    {
                        string tagsStr = tagsValue as string ?? "";
                        if (string.IsNullOrWhiteSpace(tagsStr)) continue;

                        // Tags is parsed as comma-separated Guids, and unparsable parts are
                        // dropped. Example: "id1, junk,id2" gives [id1, id2], and the post matches
                        // if either id is among the requested tag ids.
                        List<Guid> postTags = tagsStr
                            .Split(',', StringSplitOptions.RemoveEmptyEntries)
                            .Select(s => Guid.TryParse(s.Trim(), out var g) ? g : Guid.Empty)
                            .Where(g => g != Guid.Empty)
                            .ToList();

                        if (postTags.Any(t => tagIds.Contains(t)))
                        {
                            matchingRecords.Add(dict);
                        }
                    }
                }

                // Posts of every status reach this point; only the published wrapper removes
                // non-published ones.
                List<Dictionary<string, object>> processedRecords = await ProcessBlogPosts(
                    matchingRecords,
                    excludeContent: requestData.ExcludeContent ?? false,
                    includeTagNames: true,
                    includeCategoryNames: true
                );

                return BlogsAppSuccessCodeExtension.BlogsApp(SuccessCodes.Get()).BLOGS_POSTS_LOADED.GetAPIResult(processedRecords);
            }
            catch (Exception ex)
            {
                return ErrorCodesExtensions.GetAPIResult(GenericErrorCodesExtension.Generic(ErrorCodes.Get()).GENERIC, "Failed to fetch blogs by tags: " + ex.Message);
            }
        }

        public async Task<APIResult> GetBlogTags(object obj)
        {
            try
            {
                GetBlogTagsModel? requestData = obj.DeserializeSingleValue<GetBlogTagsModel>();

                // Uses the same -1 fallback as categories and returns the raw provider result.
                var selectSettings = new SelectSettings
                {
                    Page = requestData?.Page ?? -1,
                    PageSize = requestData?.PageSize ?? -1
                };

                var request = new TalteRexComponentActionRequest()
                {
                    Action = Actions.Get().Provider().Database().GetRecords,
                    Data = new GetRecordsModel
                    {
                        Collection = "OBROVIK_APP_BLOGS_TAGS",
                        SelectSettings = selectSettings
                    }
                };

                return await _componentContext.Actions.RunAction(request);
            }
            catch (Exception ex)
            {
                return ErrorCodesExtensions.GetAPIResult(GenericErrorCodesExtension.Generic(ErrorCodes.Get()).GENERIC, "Failed to fetch tags: " + ex.Message);
            }
        }

        public async Task<APIResult> GetBlogTagById(object obj)
        {
            try
            {
                GetBlogTagByIdModel? requestData = obj.DeserializeSingleValue<GetBlogTagByIdModel>();

                // Rejects a null body or an empty Id before the read and returns the provider's
                // result unchanged.
                if (requestData == null || requestData.Id == Guid.Empty)
                {
                    return BlogsAppErrorCodeExtension.BlogsApp(ErrorCodes.Get()).DATA_NOT_VALID.GetAPIResult("Id");
                }

                var request = new TalteRexComponentActionRequest()
                {
                    Action = Actions.Get().Provider().Database().GetRecordById,
                    Data = new GetRecordByIdModel
                    {
                        Collection = "OBROVIK_APP_BLOGS_TAGS",
                        Id = requestData.Id
                    }
                };

                return await _componentContext.Actions.RunAction(request);
            }
            catch (Exception ex)
            {
                return ErrorCodesExtensions.GetAPIResult(GenericErrorCodesExtension.Generic(ErrorCodes.Get()).GENERIC, "Failed to fetch tag: " + ex.Message);
            }
        }

        public async Task<APIResult> CreateBlogTag(object obj)
        {
            try
            {
                CreateBlogTagModel? requestData = obj.DeserializeSingleValue<CreateBlogTagModel>();

                if (requestData == null || String.IsNullOrWhiteSpace(requestData.Name))
                {
                    return BlogsAppErrorCodeExtension.BlogsApp(ErrorCodes.Get()).DATA_NOT_VALID.GetAPIResult("Name");
                }

                var checkRequest = new TalteRexComponentActionRequest()
                {
                    Action = Actions.Get().Provider().Database().GetRecords,
                    Data = new GetRecordsModel
                    {
                        Collection = "OBROVIK_APP_BLOGS_TAGS",
                        Parameters = new List<DatabaseQuerySearchItem>
                        {
                            new DatabaseQuerySearchItem
                            {
                                Name = "Name",
                                Condition = AttributeCondition.Equal,
                                Value = requestData.Name
                            }
                        }
                    }
                };

                APIResult checkResult = await _componentContext.Actions.RunAction(checkRequest);
                // A successful read with any row of this Name blocks creation; a failed read does
                // not.
                if (checkResult.Success && checkResult.Data is IEnumerable<object> r)
                {
                    if (r.Any())
                    {
                        return BlogsAppErrorCodeExtension.BlogsApp(ErrorCodes.Get()).BLOG_TAG_ALREADY_EXISTS.GetAPIResult();
                    }
                }

                // The user check comes after the uniqueness read, so an anonymous caller still
                // causes that read.
                Guid userId = await GetCurrentUserId();
                if (userId == Guid.Empty)
                {
                    return AuthenticationErrorCodesExtension.Authentication(ErrorCodes.Get()).USER_NOT_FOUND.GetAPIResult();
                }

                var tagData = new Dictionary<string, object?>
                {
                    { "Name", requestData.Name },
                    { "Description", requestData.Description }
                };

                var request = new TalteRexComponentActionRequest()
                {
                    Action = Actions.Get().Provider().Database().InsertRecord,
                    Data = new InsertRecordModel
                    {
                        Collection = "OBROVIK_APP_BLOGS_TAGS",
                        Data = tagData,
                        UserId = userId
                    }
                };

                APIResult result = await _componentContext.Actions.RunAction(request);
                
                return result.Success
                    ? BlogsAppSuccessCodeExtension.BlogsApp(SuccessCodes.Get()).BLOG_TAG_CREATED.GetAPIResult(result.Data)
                    : BlogsAppErrorCodeExtension.BlogsApp(ErrorCodes.Get()).BLOG_TAG_CREATION_FAILED.GetAPIResult(); 
            }
            catch (Exception ex)
            {
                return ErrorCodesExtensions.GetAPIResult(GenericErrorCodesExtension.Generic(ErrorCodes.Get()).GENERIC, "Failed to create tag: " + ex.Message);
            }
        }

        public async Task<APIResult> UpdateBlogTag(object obj)
        {
            try
            {
                UpdateBlogTagModel? requestData = obj.DeserializeSingleValue<UpdateBlogTagModel>();

                if (requestData == null || requestData.Id == Guid.Empty)
                {
                    return BlogsAppErrorCodeExtension.BlogsApp(ErrorCodes.Get()).DATA_NOT_VALID.GetAPIResult("Id");
                }

                // Build update data dictionary
                var tagData = new Dictionary<string, object?>();

                // Uniqueness is checked only when a new name is sent. All tags are read, the tag
                // being updated is excluded by its Guid Id, and the rest are compared with ==,
                // which is case-sensitive, unlike the category checks.
                if (!string.IsNullOrWhiteSpace(requestData.Name))
                {
                    tagData["Name"] = requestData.Name;

                    var checkRequest = new TalteRexComponentActionRequest()
                        {
                            Action = Actions.Get().Provider().Database().GetRecords,
                            Data = new GetRecordsModel
                            {
                                Collection = "OBROVIK_APP_BLOGS_TAGS"
                            }
                        };

                        APIResult checkResult = await _componentContext.Actions.RunAction(checkRequest);
                        if (checkResult.Success && checkResult.Data is IEnumerable<object> resultNameUniquess)
                        {
                            if (resultNameUniquess
                                .OfType<Dictionary<string, object>>()
                                .Where(x => (Guid)x["Id"] != requestData.Id)
                                .Any(x =>
                                    x["Name"]?.ToString() == requestData.Name
                                ))
                            {
                                return BlogsAppErrorCodeExtension.BlogsApp(ErrorCodes.Get()).BLOG_TAG_ALREADY_EXISTS.GetAPIResult();
                            }
                        }
                }

                // Description is written only when not blank, so the tag update is partial like
                // the others.
                if (!string.IsNullOrWhiteSpace(requestData.Description))
                    tagData["Description"] = requestData.Description;

                var request = new TalteRexComponentActionRequest()
                {
                    Action = Actions.Get().Provider().Database().UpdateRecordById,
                    Data = new UpdateRecordByIdModel
                    {
                        Collection = "OBROVIK_APP_BLOGS_TAGS",
                        Id = requestData.Id,
                        Data = tagData
                    }
                };

                APIResult result = await _componentContext.Actions.RunAction(request);
                
                return result.Success
                    ? BlogsAppSuccessCodeExtension.BlogsApp(SuccessCodes.Get()).BLOG_TAG_UPDATED.GetAPIResult(result.Data)
                    : BlogsAppErrorCodeExtension.BlogsApp(ErrorCodes.Get()).BLOG_TAG_UPDATE_FAILED.GetAPIResult();
            }
            catch (Exception ex)
            {
                return ErrorCodesExtensions.GetAPIResult(GenericErrorCodesExtension.Generic(ErrorCodes.Get()).GENERIC, "Failed to update tag: " + ex.Message);
            }
        }

        public async Task<APIResult> DeleteBlogTags(object obj)
        {
            try
            {
                DeleteBlogTagsModel? requestData = obj.DeserializeSingleValue<DeleteBlogTagsModel>();

                // Every post is read, and its comma-separated Tags are matched against the tag ids
                // in memory, as GetBlogPostsByTags does.
                List<Guid> recordsToDelete = requestData?.Ids ?? new List<Guid>();

                // Check if tags are used in any blog posts
                var postsRequest = new TalteRexComponentActionRequest()
                {
                    Action = Actions.Get().Provider().Database().GetRecords,
                    Data = new GetRecordsModel
                    {
                        Collection = "OBROVIK_APP_BLOGS_POSTS"
                    }
                };

                APIResult postsCheck = await _componentContext.Actions.RunAction(postsRequest);
                List<Dictionary<string, object>>? posts = (postsCheck.Data as IEnumerable<object>)?.OfType<Dictionary<string, object>>()
                    .Where(post => (post.GetValueOrDefault("Tags") as string ?? "").Split(',').Any(tag => Guid.TryParse(tag.Trim(), out Guid id) && recordsToDelete.Contains(id)))
                    .ToList() ?? new List<Dictionary<string, object>>();
                
                // Any post returned refuses the whole delete, so no tag in the batch is removed
                // while one of them is in use.
                if (posts?.Count > 0)
                {
                    return BlogsAppErrorCodeExtension.BlogsApp(ErrorCodes.Get()).BLOG_TAGS_IN_USE_BY_BLOG_POSTS.GetAPIResult();
                }

                var deleteRequest = new TalteRexComponentActionRequest()
                {
                    Action = Actions.Get().Provider().Database().DeleteRecordsByIds,
                    Data = new DeleteRecordsByIdsModel
                    {
                        Collection = "OBROVIK_APP_BLOGS_TAGS",
                        Ids = recordsToDelete,
                    }
                };

                APIResult deleteResult = await _componentContext.Actions.RunAction(deleteRequest);

                return deleteResult.Success
                    ? BlogsAppSuccessCodeExtension.BlogsApp(SuccessCodes.Get()).BLOG_TAGS_DELETED.GetAPIResult()
                    : BlogsAppErrorCodeExtension.BlogsApp(ErrorCodes.Get()).BLOG_TAG_DELETION_FAILED.GetAPIResult();
            }
            catch (Exception ex)
            {
                return ErrorCodesExtensions.GetAPIResult(GenericErrorCodesExtension.Generic(ErrorCodes.Get()).GENERIC, "Failed to delete tags: " + ex.Message);
            }
        }

        /// <summary>
        /// Gets the current user ID 
        /// </summary>
        private async Task<Guid> GetCurrentUserId()
        {
            try
            {
                // Sends the request's ClaimsPrincipal, or an empty one when there is no
                // HttpContext, to the authentication provider's GetUserId action.
                var request = new TalteRexComponentActionRequest()
                {
                    Action = Actions.Get().Provider().Authentication().GetUserId,
                    Data = new GetUserIdModel
                    {
                        User = _contextAccessor?.HttpContext?.User ?? new System.Security.Claims.ClaimsPrincipal()
                    }
                };

                APIResult result = await _componentContext.Actions.RunAction(request);

                // A failure, missing data, non-Guid data (the unboxing cast throws) or any
                // exception all yield Guid.Empty, which every caller treats as USER_NOT_FOUND.
                if (result.Success && result.Data != null)
                {
                    return (Guid)result.Data;
                }

                return Guid.Empty;
            }
            catch
            {
                return Guid.Empty;
            }
        }

        #region Blogs Settings

        /// <summary>
        /// Retrieves the global blogs settings. Returns an empty settings object if none saved yet.
        /// </summary>
        public async Task<APIResult> GetBlogsSettings(object obj)
        {
            try
            {
                BlogsSettings? settings = await ReadBlogsSettings();
                // Reads need no user. A missing or empty settings row yields a default
                // BlogsSettings instead of an error.
                settings ??= new BlogsSettings();

                return BlogsAppSuccessCodeExtension.BlogsApp(SuccessCodes.Get()).BLOGS_SETTINGS_LOADED.GetAPIResult(settings);
            }
            catch (Exception ex)
            {
                return ErrorCodesExtensions.GetAPIResult(GenericErrorCodesExtension.Generic(ErrorCodes.Get()).GENERIC, "Failed to fetch blogs settings: " + ex.Message);
            }
        }

        /// <summary>
        /// Updates the global blogs settings. Creates them if they do not exist yet.
        /// </summary>
        public async Task<APIResult> UpdateBlogsSettings(object obj)
        {
            try
            {
                UpdateBlogsSettingsModel? requestData = obj.DeserializeSingleValue<UpdateBlogsSettingsModel>();

                if (requestData == null)
                {
                    return BlogsAppErrorCodeExtension.BlogsApp(ErrorCodes.Get()).DATA_NOT_VALID.GetAPIResult("Invalid request data");
                }

                // Writing settings requires a resolved user, who is recorded as the creator when
                // the row is first inserted.
                Guid userId = await GetCurrentUserId();
                if (userId == Guid.Empty)
                {
                    return AuthenticationErrorCodesExtension.Authentication(ErrorCodes.Get()).USER_NOT_FOUND.GetAPIResult();
                }

                // Only ListingSeo is taken from the request, and the saved settings are rebuilt
                // from it. A missing ListingSeo therefore resets the value to an empty BlogSeo
                // rather than keeping the old one.
                var settings = new BlogsSettings
                {
                    ListingSeo = requestData.ListingSeo ?? new BlogSeo()
                };
                // OgImageUrl is recomputed on every save, and an unresolvable OgImage stores an
                // empty string.
                settings.ListingSeo.OgImageUrl =
                    await ResolveMediaUrl(settings.ListingSeo.OgImage) ?? string.Empty;

                var jsonOptions = new JsonSerializerOptions
                {
                    DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
                };

                // Settings live in one key–value row: Key is "Settings" and the whole object is
                // serialized into Value.
                var settingsData = new Dictionary<string, object?>
                {
                    { "Key", "Settings" },
                    { "Value", JsonSerializer.Serialize(settings, jsonOptions) }
                };

                // Upsert: the existing row's Id is looked up first, and if there is none an insert
                // is chosen instead of an update.
                Guid? existingRecordId = await GetBlogsSettingsRecordId();

                var request = existingRecordId.HasValue
                    ? new TalteRexComponentActionRequest()
                    {
                        Action = Actions.Get().Provider().Database().UpdateRecordById,
                        Data = new UpdateRecordByIdModel
                        {
                            Collection = "OBROVIK_APP_BLOGS_SETTINGS",
                            Id = existingRecordId.Value,
                            Data = settingsData
                        }
                    }
                    : new TalteRexComponentActionRequest()
                    {
                        Action = Actions.Get().Provider().Database().InsertRecord,
                        Data = new InsertRecordModel
                        {
                            Collection = "OBROVIK_APP_BLOGS_SETTINGS",
                            Data = settingsData,
                            UserId = userId
                        }
                    };

                APIResult result = await _componentContext.Actions.RunAction(request);

                // The response carries the settings just built, not whatever the provider
                // returned.
                return result.Success
                    ? BlogsAppSuccessCodeExtension.BlogsApp(SuccessCodes.Get()).BLOGS_SETTINGS_UPDATED.GetAPIResult(settings)
                    : BlogsAppErrorCodeExtension.BlogsApp(ErrorCodes.Get()).BLOGS_SETTINGS_UPDATE_FAILED.GetAPIResult();
            }
            catch (Exception ex)
            {
                return ErrorCodesExtensions.GetAPIResult(GenericErrorCodesExtension.Generic(ErrorCodes.Get()).GENERIC, "Failed to update blogs settings: " + ex.Message);
            }
        }

        /// <summary>
        /// Reads the settings row from the settings collection.
        /// </summary>
        private async Task<Dictionary<string, object>?> GetBlogsSettingsRecord()
        {
            // Selects by Key "Settings". If several rows match, the first one returned is used.
            var request = new TalteRexComponentActionRequest()
            {
                Action = Actions.Get().Provider().Database().GetRecords,
                Data = new GetRecordsModel
                {
                    Collection = "OBROVIK_APP_BLOGS_SETTINGS",
                    Parameters = new List<DatabaseQuerySearchItem>
                    {
                        new DatabaseQuerySearchItem
                        {
                            Name = "Key",
                            Condition = AttributeCondition.Equal,
                            Value = "Settings"
                        }
                    }
                }
            };

            APIResult result = await _componentContext.Actions.RunAction(request);

            // A failed read and an empty result both come back as null, so callers cannot tell
            // them apart.
            if (!result.Success || result.Data is not IEnumerable<object> records)
            {
                return null;
            }

            return records.OfType<Dictionary<string, object>>().FirstOrDefault();
        }

        /// <summary>
        /// Gets the id of the existing settings row, if any.
        /// </summary>
        private async Task<Guid?> GetBlogsSettingsRecordId()
        {
            Dictionary<string, object>? record = await GetBlogsSettingsRecord();
            // The Id must be a boxed Guid. Any other type is treated as no row, which makes
            // UpdateBlogsSettings insert.
            if (record != null && record.TryGetValue("Id", out object? id) && id is Guid guid)
            {
                return guid;
            }

            return null;
        }

        /// <summary>
        /// Reads and deserializes the settings value, or null if none saved yet.
        /// </summary>
        private async Task<BlogsSettings?> ReadBlogsSettings()
        {
            Dictionary<string, object>? record = await GetBlogsSettingsRecord();
            // Value must be a non-blank string. JsonSerializer throws on malformed JSON, and
            // GetBlogsSettings turns that into a GENERIC error.
            if (record != null && record.TryGetValue("Value", out object? value) &&
                value is string json && !string.IsNullOrWhiteSpace(json))
            {
                return JsonSerializer.Deserialize<BlogsSettings>(json);
            }

            return null;
        }

        /// <summary>
        /// Resolves a media ID stored in an image field into its direct url.
        /// Returns null if the value is not a valid media ID or the media provider
        /// cannot resolve it.
        /// </summary>
        private async Task<string?> ResolveMediaUrl(string? mediaId)
        {
            // Blank or non-Guid input returns null without calling the media provider.
            if (string.IsNullOrWhiteSpace(mediaId) || !Guid.TryParse(mediaId, out Guid id))
            {
                return null;
            }

            var request = new TalteRexComponentActionRequest()
            {
                Action = Actions.Get().Provider().Media().GetMediaUrlById,
                Data = new GetMediaUrlByIdModel { Id = id }
            };

            APIResult result = await _componentContext.Actions.RunAction(request);
            // Only a successful result whose Data is a string counts; anything else becomes null.
            return result.Success ? result.Data as string : null;
        }

        /// <summary>
        /// Resolves the media ID of every section image node into its direct
        /// url, so the client can render the image without knowing the media
        /// app.
        /// </summary>
        private async Task ResolveContentMediaUrls(List<BlogSection>? content)
        {
            // A null list is a no-op. Sections are changed in place, so the caller's list carries
            // the urls afterwards.
            if (content == null)
            {
                return;
            }

            foreach (BlogSection section in content)
            {
                // Node is compared ignoring case, so "image" also qualifies. MediaUrl is set to
                // null when Media does not resolve, which clears any earlier value.
                if (section?.Data != null && String.Equals(section.Node, "Image", StringComparison.OrdinalIgnoreCase))
                {
                    section.Data.MediaUrl = await ResolveMediaUrl(section.Data.Media);
                }
            }
        }

        #endregion

        #region Helper Methods
        
        /// <summary>
        /// Joins comma-separated tag/category IDs to human-readable names using hashmaps,
        /// and applies excludeContent filtering.
        /// </summary>
        public async Task<List<Dictionary<string, object>>> ProcessBlogPosts(
            IEnumerable<object> records,
            bool excludeContent = false,
            bool includeTagNames = true,
            bool includeCategoryNames = true)
        {
            // Every post read goes through this method. Output records carry Metadata as an
            // object, TagNames as a ", "-joined string and CategoryName, next to the original
            // columns.
            List<Dictionary<string, object>> processed = new List<Dictionary<string, object>>();

            Dictionary<Guid, string> tagNameMap = new Dictionary<Guid, string>();
            Dictionary<Guid, string> categoryNameMap = new Dictionary<Guid, string>();
            
            // Each call reads the whole tags and categories collections once and resolves every
            // record from these maps, so the cost is two reads regardless of how many records
            // there are.
            if (includeTagNames)
            {
                tagNameMap = await GetAllTags();
            }
            
            if (includeCategoryNames)
            {
                categoryNameMap = await GetAllCategories();
            }

            foreach (var record in records)
            {
                // Non-dictionary items are dropped from the output, so the result can be shorter
                // than the input.
                if (record is not Dictionary<string, object> recordDict)
                {
                    continue;
                }

                // Copy the record so the original stays intact.
                var outputRecord = new Dictionary<string, object>(recordDict);

                // Removal works on the shallow copy only; the caller's record keeps its Content.
                if (excludeContent)
                {
                    outputRecord.Remove("Content");
                }

                // Deserialize Metadata JSON; fall back to empty metadata if it deserializes to null
                if (recordDict.TryGetValue("Metadata", out object? metadataObj)
                    && metadataObj is string metadataStr
                    && !string.IsNullOrWhiteSpace(metadataStr))
                {
                    // Metadata text that deserializes to JSON null becomes an empty BlogMetadata.
                    // Malformed text throws JsonException out of this method to the caller's
                    // catch. A Metadata value that is not a string is left as it is.
                    outputRecord["Metadata"] = JsonSerializer.Deserialize<BlogMetadata>(metadataStr) ?? new BlogMetadata();
                }

                // Tags: add the names of the comma-separated tag IDs as "Name, Name, ..."
                if (includeTagNames)
                {
                    if (recordDict.TryGetValue("Tags", out object? tagsObj)
                        && tagsObj is string tagsStr
                        && !string.IsNullOrWhiteSpace(tagsStr))
                    {
                        // Example: Tags "g1, g2,oops" yields [g1, g2]. If only g1 is in the map,
                        // TagNames is that single name. Unknown ids are skipped, and TagNames is
                        // left out entirely when nothing resolves.
                        List<Guid> tagIds = tagsStr
                            .Split(',', StringSplitOptions.RemoveEmptyEntries)
                            .Select(s => Guid.TryParse(s.Trim(), out Guid g) ? g : Guid.Empty)
                            .Where(g => g != Guid.Empty)
                            .ToList();

                        if (tagIds.Any())
                        {
                            var tagNames = tagIds
                                .Where(id => tagNameMap.ContainsKey(id))
                                .Select(id => tagNameMap[id])
                                .Where(name => !string.IsNullOrWhiteSpace(name))
                                .ToList();

                            if (tagNames.Any())
                            {
                                outputRecord["TagNames"] = string.Join(", ", tagNames);
                            }
                        }
                    }
                }

                // Category: add the category name
                if (includeCategoryNames)
                {
                    // Category must be stored as a boxed Guid. A string id or an unknown category
                    // leaves CategoryName out rather than failing.
                    if (recordDict.TryGetValue("Category", out object? categoryObj)
                        && categoryObj is Guid categoryId
                        && categoryId != Guid.Empty
                        && categoryNameMap.TryGetValue(categoryId, out string? categoryName))
                    {
                        outputRecord["CategoryName"] = categoryName;
                    }
                }

                processed.Add(outputRecord);
            }

            return processed;
        }

        /// <summary>
        /// Fetches all tags and returns a dictionary mapping TagId -> TagName
        /// </summary>
        private async Task<Dictionary<Guid, string>> GetAllTags()
        {
            // Errors are swallowed: a failed read or an exception gives an empty or partial map,
            // so tag names silently go missing instead of failing the post read.
            Dictionary<Guid, string> tagMap = new Dictionary<Guid, string>();
            
            try
            {
                var request = new TalteRexComponentActionRequest()
                {
                    Action = Actions.Get().Provider().Database().GetRecords,
                    Data = new GetRecordsModel
                    {
                        Collection = "OBROVIK_APP_BLOGS_TAGS",
                    }
                };

                APIResult result = await _componentContext.Actions.RunAction(request);
                
                if (result.Success && result.Data is IEnumerable<object> tags)
                {
                    foreach (Dictionary<string, object> tagRecord in tags.OfType<Dictionary<string, object>>().ToList())
                    {
                        if (tagRecord.ContainsKey("Id") && tagRecord.ContainsKey("Name"))
                        {
                            // Only rows with a Guid Id and a string Name enter the map. A later
                            // row with the same Id overwrites the earlier name.
                            if (tagRecord["Id"] is Guid id && tagRecord["Name"] is string name)
                            {
                                tagMap[id] = name;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Log error but continue
                Console.WriteLine($"Error fetching tags: {ex.Message}");
            }

            return tagMap;
        }

        /// <summary>
        /// Fetches all categories and returns a dictionary mapping CategoryId -> CategoryName
        /// </summary>
        private async Task<Dictionary<Guid, string>> GetAllCategories()
        {
            // Built the same way as the tag map: a failed read gives an empty map, only Guid ids
            // with string names are kept, and exceptions are written to the console.
            Dictionary<Guid, string> categoryMap = new Dictionary<Guid, string>();
            
            try
            {
                var request = new TalteRexComponentActionRequest()
                {
                    Action = Actions.Get().Provider().Database().GetRecords,
                    Data = new GetRecordsModel
                    {
                        Collection = "OBROVIK_APP_BLOGS_CATEGORIES",
                    }
                };

                APIResult result = await _componentContext.Actions.RunAction(request);
                
                if (result.Success && result.Data is IEnumerable<object> categories)
                {
                    foreach (Dictionary<string, object> categoryRecord in categories.OfType<Dictionary<string, object>>().ToList())
                    {
                        if (categoryRecord.ContainsKey("Id") && categoryRecord.ContainsKey("Name"))
                        {
                            if (categoryRecord["Id"] is Guid id && categoryRecord["Name"] is string name)
                            {
                                categoryMap[id] = name;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Log error but continue
                Console.WriteLine($"Error fetching categories: {ex.Message}");
            }

            return categoryMap;
        }

        /// <summary>
        /// Fetches the blog posts readable by the current user, filtered and paged like GetBlogPosts.
        /// </summary>
        public async Task<APIResult> GetMyBlogPosts(object obj)
        {
            try
            {
                GetBlogsPostsModel? requestData = obj.DeserializeSingleValue<GetBlogsPostsModel>();

                // CurrentUserRecords.GetRecords receives the dispatcher, the request principal
                // (null without an HttpContext), the collection name, null and the Status
                // condition. Its result then goes through the same in-memory title filter,
                // ordering and paging as GetBlogPosts.
                APIResult result = await CurrentUserRecords.GetRecords(
                    _componentContext.Actions,
                    _contextAccessor?.HttpContext?.User,
                    "OBROVIK_APP_BLOGS_POSTS",
                    null,
                    BlogPostsConditions(requestData));

                return await ToBlogPostsPage(result, requestData);
            }
            catch (TalteRexException ex)
            {
                return ex.GetAPIResult();
            }
            catch (Exception ex)
            {
                return ErrorCodesExtensions.GetAPIResult(GenericErrorCodesExtension.Generic(ErrorCodes.Get()).GENERIC, "Failed to fetch blog posts: " + ex.Message);
            }
        }

        /// <summary>
        /// Fetches a single blog post by its ID for the current user.
        /// </summary>
        public async Task<APIResult> GetMyBlogPostById(object obj)
        {
            try
            {
                GetBlogPostByIdModel? requestData = obj.DeserializeSingleValue<GetBlogPostByIdModel>();

                var result = await CurrentUserRecords.GetRecordById(
                    _componentContext.Actions,
                    _contextAccessor?.HttpContext?.User,
                    "OBROVIK_APP_BLOGS_POSTS",
                    requestData?.Id ?? Guid.Empty);

                // A successful read with no dictionary becomes NO_DATA_FOUND, while a failed read
                // is passed on unchanged.
                if (!result.Success || result.Data is not Dictionary<string, object> record)
                {
                    return result.Success ? BlogsAppErrorCodeExtension.BlogsApp(ErrorCodes.Get()).NO_DATA_FOUND.GetAPIResult() : result;
                }

                List<Dictionary<string, object>> processedRecords = await ProcessBlogPosts(
                    new List<Dictionary<string, object>> { record },
                    excludeContent: false,
                    includeTagNames: true,
                    includeCategoryNames: true
                );

                // Unlike GetBlogPostById, the provider's Meta and extra information are not copied
                // into this result.
                return new APIResult
                {
                    Success = true,
                    Message = "Blog post fetched successfully",
                    Data = processedRecords?.FirstOrDefault() ?? new Dictionary<string, object>()
                };
            }
            catch (TalteRexException ex)
            {
                return ex.GetAPIResult();
            }
            catch (Exception ex)
            {
                return ErrorCodesExtensions.GetAPIResult(GenericErrorCodesExtension.Generic(ErrorCodes.Get()).GENERIC, "Failed to fetch blog post: " + ex.Message);
            }
        }

        #endregion

        #region Published-only methods (for public API)

        /// <summary>
        /// Fetches only published blog posts, hiding unpublished/draft posts entirely.
        /// </summary>
        public async Task<APIResult> GetPublishedBlogPosts(object obj)
        {
            // Turns any request into a JObject so Status can be forced to Published, which
            // overrides whatever status the caller sent. The database read is then limited to
            // published rows before ToPublicPosts filters again and strips the audit columns.
            Newtonsoft.Json.Linq.JObject requestData = obj as Newtonsoft.Json.Linq.JObject
                ?? (obj == null
                    ? new Newtonsoft.Json.Linq.JObject()
                    : Newtonsoft.Json.Linq.JObject.FromObject(obj));

            requestData["Status"] = BlogsStatus.Published.ToString();

            return ToPublicPosts(await GetBlogPosts(requestData));
        }

        /// <summary>
        /// Fetches a single published blog post by its ID. Returns a not-found result if the post is unpublished.
        /// </summary>
        public async Task<APIResult> GetPublishedBlogPostById(object obj)
        {
            // GetBlogPostById reads posts of any status; ToPublicPosts turns an unpublished record
            // into NO_DATA_FOUND.
            return ToPublicPosts(await GetBlogPostById(obj));
        }

        /// <summary>
        /// Fetches published blog posts by slug, hiding unpublished posts.
        /// </summary>
        public async Task<APIResult> GetPublishedBlogPostBySlug(object obj)
        {
            // Slug reads return a list, so unpublished matches are removed from it instead of
            // producing an error.
            return ToPublicPosts(await GetBlogPostBySlug(obj));
        }

        /// <summary>
        /// Fetches the latest published blog posts only.
        /// </summary>
        public async Task<APIResult> GetPublishedLatestBlogPosts(object obj)
        {
            // GetLatestBlogPosts already asks for Published rows, so the filter here mainly strips
            // the audit columns.
            return ToPublicPosts(await GetLatestBlogPosts(obj));
        }

        /// <summary>
        /// Fetches published blog posts belonging to a category, hiding unpublished/draft posts entirely.
        /// </summary>
        public async Task<APIResult> GetPublishedBlogPostsByCategorySlug(object obj)
        {
            // This read loads posts of every status, so the list can shrink after filtering; with
            // database paging, a page may hold fewer than PageSize posts.
            return ToPublicPosts(await GetBlogPostsByCategorySlug(obj));
        }

        /// <summary>
        /// Fetches published blog posts filtered by tags, hiding unpublished/draft posts entirely.
        /// </summary>
        public async Task<APIResult> GetPublishedBlogPostsByTags(object obj)
        {
            // Tag matching covers posts of every status, so unpublished matches are dropped here.
            return ToPublicPosts(await GetBlogPostsByTags(obj));
        }

        /// <summary>
        /// Fetches blog categories with internal columns (CreatedBy etc.) stripped for public consumption.
        /// </summary>
        public async Task<APIResult> GetPublicBlogCategories(object obj)
        {
            // Categories and tags have no status, so only the audit columns are removed from them.
            return StripPublicColumns(await GetBlogCategories(obj));
        }

        /// <summary>
        /// Fetches a blog category by its ID with internal columns (CreatedBy etc.) stripped for public consumption.
        /// </summary>
        public async Task<APIResult> GetPublicBlogCategoryById(object obj)
        {
            return StripPublicColumns(await GetBlogCategoryById(obj));
        }

        /// <summary>
        /// Fetches blog tags with internal columns (CreatedBy etc.) stripped for public consumption.
        /// </summary>
        public async Task<APIResult> GetPublicBlogTags(object obj)
        {
            return StripPublicColumns(await GetBlogTags(obj));
        }

        /// <summary>
        /// Fetches a blog tag by its ID with internal columns (CreatedBy etc.) stripped for public consumption.
        /// </summary>
        public async Task<APIResult> GetPublicBlogTagById(object obj)
        {
            return StripPublicColumns(await GetBlogTagById(obj));
        }

        /// <summary>
        /// Failed or empty results pass through unchanged. A single dictionary must be published,
        /// or the whole result becomes NO_DATA_FOUND. A sequence keeps only published dictionaries
        /// and drops non-dictionary items. The result object is modified in place, and Meta is left
        /// as it was.
        /// </summary>
        private static APIResult ToPublicPosts(APIResult result)
        {
            if (!result.Success || result.Data == null)
            {
                return result;
            }

            if (result.Data is Dictionary<string, object> record)
            {
                if (!IsPublishedPost(record))
                {
                    return BlogsAppErrorCodeExtension.BlogsApp(ErrorCodes.Get()).NO_DATA_FOUND.GetAPIResult();
                }
            }
            else if (result.Data is IEnumerable<object> records)
            {
                result.Data = records
                    .Where(item => item is Dictionary<string, object> post && IsPublishedPost(post))
                    .ToList();
            }

            return StripPublicColumns(result);
        }

        private static bool IsPublishedPost(Dictionary<string, object> post)
        {
            // A post without a Status key is never public. The comparison ignores case, so
            // "published" also counts.
            if (post.TryGetValue("Status", out object? status))
            {
                return string.Equals(status?.ToString(), BlogsStatus.Published.ToString(), StringComparison.OrdinalIgnoreCase);
            }

            return false;
        }

        /// <summary>
        /// Audit columns that are removed from every public read.
        /// </summary>
        private static readonly string[] PublicHiddenColumns = new[] { "CreatedBy", "LastUpdatedBy", "DeletedBy" };

        /// <summary>
        /// Replaces Data with copies that lack the audit columns. In a sequence, non-dictionary
        /// items are kept as they are. A failed result is returned untouched.
        /// </summary>
        private static APIResult StripPublicColumns(APIResult result)
        {
            if (!result.Success || result.Data == null)
            {
                return result;
            }

            if (result.Data is Dictionary<string, object> record)
            {
                result.Data = WithoutPublicColumns(record);
            }
            else if (result.Data is IEnumerable<object> records)
            {
                result.Data = records
                    .Select(item => item is Dictionary<string, object> entry ? WithoutPublicColumns(entry) : item)
                    .ToList();
            }

            return result;
        }

        private static Dictionary<string, object> WithoutPublicColumns(Dictionary<string, object> record)
        {
            // Copies before removing, so the input dictionaries keep their columns. Remove ignores
            // keys that are absent.
            var sanitized = new Dictionary<string, object>(record);
            foreach (string column in PublicHiddenColumns)
            {
                sanitized.Remove(column);
            }

            return sanitized;
        }

        #endregion

        #region Scheduled publishing

        /// <summary>
        /// Static, so only one publish run happens at a time across all BlogsApp instances in the
        /// process; initial and maximum count are both 1.
        /// </summary>
        private static readonly SemaphoreSlim PublishGate = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Guards the swap of _scheduleSchemaEnsured and _scheduleSchemaTriedAt so that concurrent
        /// callers share one schema attempt.
        /// </summary>
        private static readonly object ScheduleSchemaLock = new();
        /// <summary>
        /// Minimum wait before a failed schema attempt is started again.
        /// </summary>
        private static readonly TimeSpan ScheduleSchemaRetry = TimeSpan.FromMinutes(10);
        /// <summary>
        /// The cached attempt. It is null before the first call, then a task that is reused while
        /// it runs and forever after it succeeds.
        /// </summary>
        private static Task<bool>? _scheduleSchemaEnsured;
        /// <summary>
        /// Time the current attempt started, read only to decide whether a failed attempt may be
        /// retried.
        /// </summary>
        private static DateTime _scheduleSchemaTriedAt;

        /// <summary>
        /// Set to 1 once through Interlocked.Exchange. Because it is static, registration starts
        /// only once per process.
        /// </summary>
        private static int _publishJobRegistrationStarted;
        /// <summary>
        /// With a 10 s first delay and 30 s after that, 20 attempts span about 10 + 19 × 30 = 580
        /// seconds before giving up.
        /// </summary>
        private const int PublishJobRegistrationAttempts = 20;

        /// <summary>
        /// Registers the publish run as a recurring background job, retrying in the background.
        /// </summary>
        private void StartPublishJobRegistration()
        {
            // Exchange returns the old value, so only the first caller sees 0 and continues. The
            // flag is never reset, even if every attempt fails.
            if (Interlocked.Exchange(ref _publishJobRegistrationStarted, 1) == 1)
            {
                return;
            }

            // Fire-and-forget: the task is not awaited, so Load and the constructor return at
            // once, and exceptions are caught inside TryRegisterPublishJob.
            _ = Task.Run(async () =>
            {
                // The background-jobs provider may not be loaded yet when the app loads; retry
                // rather than assuming it.
                for (int attempt = 1; attempt <= PublishJobRegistrationAttempts; attempt++)
                {
                    // The delay comes before each attempt, including the first, which gives other
                    // providers time to load.
                    await Task.Delay(TimeSpan.FromSeconds(attempt == 1 ? 10 : 30));

                    // Stops at the first success. Only the final attempt logs a failure; earlier
                    // failures are silent.
                    if (await TryRegisterPublishJob(attempt == PublishJobRegistrationAttempts))
                    {
                        return;
                    }
                }
            });
        }

        private async Task<bool> TryRegisterPublishJob(bool isLastAttempt)
        {
            try
            {
                // The job wraps an inner request for RunPublishScheduledJob with empty data, which
                // RunPublishScheduledJob does not read.
                var request = new TalteRexComponentActionRequest()
                {
                    Action = RegisterRecurringJobAction,
                    Data = new RunReccuringBackgoundJobModel
                    {
                        JobName = PublishJobName,
                        Cron = PublishJobCron,
                        ActionRequest = new TalteRexComponentActionRequest
                        {
                            Action = new BlogsAppActions().RunPublishScheduledJob,
                            Data = new Dictionary<string, object?>()
                        }
                    }
                };

                APIResult? result = await _componentContext.Actions.RunAction(request);
                // A null or failed result counts as not registered and leads to another attempt.
                if (result?.Success == true)
                {
                    _logger.LogInformation("[Blogs] Scheduled-publish job registered ({Cron}, UTC)", PublishJobCron);
                    return true;
                }

                if (isLastAttempt)
                {
                    _logger.LogWarning("[Blogs] Could not register the scheduled-publish job; scheduled posts will not publish: {Message} {Detail}", result?.Message, result?.AdditionalErrorInformation);
                }
            }
            catch (Exception ex)
            {
                if (isLastAttempt)
                {
                    _logger.LogWarning(ex, "[Blogs] Could not register the scheduled-publish job; scheduled posts will not publish until the background-jobs provider is installed.");
                }
            }

            return false;
        }

        /// <summary>
        /// Publishes every scheduled post whose ScheduledFor has passed. A run that starts
        /// while another is in progress is skipped.
        /// </summary>
        public async Task<APIResult> RunPublishScheduledJob(object obj)
        {
            // WaitAsync(0) does not wait. If a run holds the gate, this call returns at once with
            // Skipped set, still reported as success.
            if (!await PublishGate.WaitAsync(0))
            {
                return BlogsAppSuccessCodeExtension.BlogsApp(SuccessCodes.Get()).SCHEDULED_PUBLISH_COMPLETED.GetAPIResult(
                    new Dictionary<string, object> { ["Skipped"] = true });
            }

            try
            {
                // The schedule columns must exist before reading. If they cannot be added the run
                // stops with BLOG_SCHEDULING_UNAVAILABLE, and the finally block still releases the
                // gate.
                if (!await EnsureScheduleSchema())
                {
                    return BlogsAppErrorCodeExtension.BlogsApp(ErrorCodes.Get()).BLOG_SCHEDULING_UNAVAILABLE.GetAPIResult();
                }

                var request = new TalteRexComponentActionRequest()
                {
                    Action = Actions.Get().Provider().Database().GetRecords,
                    Data = new GetRecordsModel
                    {
                        Collection = "OBROVIK_APP_BLOGS_POSTS",
                        Parameters = new List<DatabaseQuerySearchItem>
                        {
                            new DatabaseQuerySearchItem
                            {
                                Name = "Status",
                                Condition = AttributeCondition.Equal,
                                Value = BlogsStatus.Scheduled.ToString()
                            }
                        }
                    }
                };

                APIResult result = await _componentContext.Actions.RunAction(request);
                // A NO_DATA_FOUND failure just means there are no scheduled posts and is not
                // logged. Other failures are logged, and the run continues with an empty list.
                if (!result.Success && result.ErrorCode != DatabaseErrorCodesExtension.Database(ErrorCodes.Get()).NO_DATA_FOUND.Code)
                {
                    _logger.LogWarning("[Blogs] Reading scheduled posts failed: {Message} {Detail}", result.Message, result.AdditionalErrorInformation);
                }

                int published = 0;
                int failed = 0;
                int due = 0;
                // One timestamp serves the whole run, so every post is compared against the same
                // instant.
                DateTime now = DateTime.UtcNow;

                List<Dictionary<string, object>> scheduled = result.Success && result.Data is IEnumerable<object> records
                    ? records.OfType<Dictionary<string, object>>().ToList()
                    : new List<Dictionary<string, object>>();

                foreach (Dictionary<string, object> post in scheduled)
                {
                    DateTime? scheduledFor = RecordDateTime(post, "ScheduledFor");
                    // Posts with no readable ScheduledFor, or due later, are skipped. Example:
                    // with now at 10:05 UTC, a post for 10:02 is due and one for 10:07 waits for a
                    // later run.
                    if (scheduledFor == null || ToUtc(scheduledFor.Value) > now)
                    {
                        continue;
                    }

                    // An Id that does not parse as a Guid is skipped and not counted as due.
                    if (!Guid.TryParse(post.GetValueOrDefault("Id")?.ToString(), out Guid id))
                    {
                        continue;
                    }

                    due++;

                    // PublishedOn is set to the scheduled time, not the run time, so a post due at
                    // 10:02 but published at 10:05 shows 10:02.
                    var publishRequest = new TalteRexComponentActionRequest()
                    {
                        Action = Actions.Get().Provider().Database().UpdateRecordById,
                        Data = new UpdateRecordByIdModel
                        {
                            Collection = "OBROVIK_APP_BLOGS_POSTS",
                            Id = id,
                            Data = new Dictionary<string, object>
                            {
                                ["Status"] = BlogsStatus.Published.ToString(),
                                ["PublishedOn"] = ToUtc(scheduledFor.Value)
                            }
                        }
                    };

                    APIResult publishResult = await _componentContext.Actions.RunAction(publishRequest);
                    // A failed update does not stop the loop; the remaining due posts are still
                    // attempted.
                    if (publishResult.Success)
                    {
                        published++;
                    }
                    else
                    {
                        failed++;
                        _logger.LogWarning("[Blogs] Publishing scheduled post {Id} failed: {Message} {Detail}", id, publishResult.Message, publishResult.AdditionalErrorInformation);
                    }
                }

                // The summary is logged only when scheduled posts exist, so idle runs stay quiet.
                if (scheduled.Count > 0)
                {
                    _logger.LogInformation("[Blogs] Publish run at {Now:u}: {Scheduled} scheduled, {Due} due, {Published} published, {Failed} failed", now, scheduled.Count, due, published, failed);
                }

                // Returns the published and failed counts; Skipped is set only on the early-return
                // path.
                return BlogsAppSuccessCodeExtension.BlogsApp(SuccessCodes.Get()).SCHEDULED_PUBLISH_COMPLETED.GetAPIResult(
                    new Dictionary<string, object> { ["Published"] = published, ["Failed"] = failed });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[Blogs] The scheduled-publish run failed");
                return ErrorCodesExtensions.GetAPIResult(GenericErrorCodesExtension.Generic(ErrorCodes.Get()).GENERIC, "Failed to publish scheduled posts: " + ex.Message);
            }
            finally
            {
                // Released in finally on every path after the gate was taken, including the
                // scheduling-unavailable return and exceptions.
                PublishGate.Release();
            }
        }

        /// <summary>
        /// Adds the schedule columns to the record when the status is Scheduled. Returns an
        /// error result if the schedule time is missing or already passed, or scheduling is
        /// unavailable; otherwise null.
        /// </summary>
        private async Task<APIResult?> AddScheduleFields(Dictionary<string, object?> blogData, string? status, DateTime? scheduledFor, string? series)
        {
            // The status text is compared ignoring case, so "scheduled" qualifies. Any other
            // status returns null and leaves blogData untouched.
            if (!string.Equals(status, BlogsStatus.Scheduled.ToString(), StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            if (scheduledFor == null)
            {
                return BlogsAppErrorCodeExtension.BlogsApp(ErrorCodes.Get()).DATA_NOT_VALID.GetAPIResult("ScheduledFor");
            }

            // Converted with ToUtc before the check. A time one minute ahead passes; a time equal
            // to now or earlier gives BLOG_SCHEDULE_TIME_PASSED.
            DateTime at = ToUtc(scheduledFor.Value);
            if (at <= DateTime.UtcNow)
            {
                return BlogsAppErrorCodeExtension.BlogsApp(ErrorCodes.Get()).BLOG_SCHEDULE_TIME_PASSED.GetAPIResult();
            }

            // The columns are added lazily, only once a post is actually scheduled; the time
            // checks above run first, so invalid input never triggers schema work.
            if (!await EnsureScheduleSchema())
            {
                return BlogsAppErrorCodeExtension.BlogsApp(ErrorCodes.Get()).BLOG_SCHEDULING_UNAVAILABLE.GetAPIResult();
            }

            // Status is rewritten to the canonical enum name, so "scheduled" is stored as
            // "Scheduled", matching the value the publish run queries for.
            blogData["Status"] = BlogsStatus.Scheduled.ToString();
            blogData["ScheduledFor"] = at;
            // A null series is stored as an empty string.
            blogData["ScheduleSeries"] = series ?? string.Empty;
            return null;
        }

        /// <summary>
        /// Utc is returned as is and Local is converted. Unspecified is relabelled as UTC without
        /// shifting the clock value, so 09:00 Unspecified becomes 09:00 UTC.
        /// </summary>
        private static DateTime ToUtc(DateTime value)
        {
            switch (value.Kind)
            {
                case DateTimeKind.Utc:
                    return value;
                case DateTimeKind.Local:
                    return value.ToUniversalTime();
                default:
                    return DateTime.SpecifyKind(value, DateTimeKind.Utc);
            }
        }

        /// <summary>
        /// Adds the schedule columns once; a failed attempt is retried after ScheduleSchemaRetry.
        /// </summary>
        private Task<bool> EnsureScheduleSchema()
        {
            // The lock covers only the decision and the field writes. The returned task runs
            // outside it, and all callers during a run await the same task.
            lock (ScheduleSchemaLock)
            {
                // Only a completed task with a false result counts as failed. A task still running
                // is shared, and a successful one is reused for good.
                bool lastAttemptFailed = _scheduleSchemaEnsured != null && _scheduleSchemaEnsured.IsCompleted && !_scheduleSchemaEnsured.Result;
                // && binds tighter than ||, so the retry window applies only to the failed case.
                // Example: an attempt fails at minute 0, calls at minute 5 get the same false
                // task, and the first call after minute 10 starts a new attempt.
                if (_scheduleSchemaEnsured == null || lastAttemptFailed && DateTime.UtcNow - _scheduleSchemaTriedAt > ScheduleSchemaRetry)
                {
                    _scheduleSchemaTriedAt = DateTime.UtcNow;
                    _scheduleSchemaEnsured = AddScheduleColumns();
                }

                return _scheduleSchemaEnsured;
            }
        }

        /// <summary>
        /// Tries both columns every time, even if the first fails, and returns true only when each
        /// was added or already existed. The columns are optional, non-unique and without foreign
        /// keys.
        /// </summary>
        private async Task<bool> AddScheduleColumns()
        {
            bool ok = true;
            (string Name, AttributeDataType Type)[] columns =
            {
                ("ScheduledFor", AttributeDataType.DateTime),
                ("ScheduleSeries", AttributeDataType.ShortText)
            };

            foreach ((string name, AttributeDataType type) in columns)
            {
                try
                {
                    APIResult response = await _componentContext.Actions.RunAction(
                        new TalteRexComponentActionRequest()
                        {
                            Action = Actions.Get().Provider().Database().AddAttribute,
                            Data = new AddAttributeModel
                            {
                                Collection = "OBROVIK_APP_BLOGS_POSTS",
                                AttributeInfo = new AttributeInfo
                                {
                                    Name = name,
                                    Datatype = type,
                                    IsRequired = false,
                                    IsUnique = false,
                                    IsForeignKey = false
                                }
                            }
                        });

                    // PostgreSQL's duplicate-column error arrives with no Code, so the text is the
                    // only signal there.
                    string detail = response.AdditionalErrorInformation ?? string.Empty;
                    // An error-code match or either text match in the detail counts as already
                    // present. The aim is only that the column exists, so repeated calls succeed
                    // once it does.
                    bool alreadyExists = response.ErrorCode == TalteRex.Abstractions.Providers.Database.DatabaseErrorCodesExtension.Database(ErrorCodes.Get()).ATTRIBUTE_ALREADY_EXISTS.Code
                        || detail.Contains("already exists", StringComparison.OrdinalIgnoreCase)
                        || detail.Contains("42701", StringComparison.Ordinal);

                    // A failure is logged per column and sets ok to false. A thrown exception does
                    // the same, so the other column is still attempted.
                    if (!response.Success && !alreadyExists)
                    {
                        _logger.LogWarning("[Blogs] Could not add {Collection}.{Column}: {Message} {Detail}", "OBROVIK_APP_BLOGS_POSTS", name, response.Message, detail);
                        ok = false;
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "[Blogs] Adding {Collection}.{Column} failed", "OBROVIK_APP_BLOGS_POSTS", name);
                    ok = false;
                }
            }

            return ok;
        }
        #endregion
    }
}
