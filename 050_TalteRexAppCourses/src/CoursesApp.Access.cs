/*
 * Reads and grants paid access to courses, and registers priced courses with the payment gateway.
 * The two public actions share their opening steps: deserialize the request, reject an empty
 * course id, require a signed-in caller, then load the course record. CheckCourseAccess returning
 * null means the course is open to the caller, and both actions rely on that. UnlockCourse takes
 * the wallet charge first, writes the enrollment next, and refunds only if the enrollment fails.
 * The wallet and gateway are reached through RunAction by action name, and exceptions in the
 * public actions come back as APIResults rather than being thrown.
 */
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.Abstractions.Providers.Payment.Gateway;
using TalteRex.App.Courses.Constants;
using TalteRex.App.Courses.Interfaces;
using TalteRex.App.Courses.Models;
using Microsoft.Extensions.Logging;

namespace TalteRex.App.Courses;

/// <summary>
/// Paid access: a priced course is unlocked by spending the learner's credits in the Digital
/// Wallet app, which enrolls them; GetCourseAccess tells whether a course is open to the caller.
/// </summary>
public partial class CoursesApp : TalteRexAppBase, ICoursesApp
{
    /// <summary>
    /// Reports access without changing anything. Unlike UnlockCourse, it does not check the publish
    /// status, so an unpublished course still reports its price and wallet code.
    /// </summary>
    public async Task<APIResult> GetCourseAccess(object obj)
    {
        try
        {
            GetCourseAccessModel? requestData = ActionHelper.DeserializeSingleValue<GetCourseAccessModel>(obj);
            // A missing body and an all-zero Guid both fail with the field name Course.
            if (requestData == null || requestData.Course == Guid.Empty)
            {
                return Errors.CoursesApp.DATA_NOT_VALID.GetAPIResult(nameof(GetCourseAccessModel.Course));
            }
            // A Guid.Empty caller id is treated as having no signed-in user.
            Guid caller = await GetCurrentUserId();
            if (caller == Guid.Empty)
            {
                return Errors.CoursesApp.USER_NOT_AUTHENTICATED.GetAPIResult();
            }
            Dictionary<string, object>? course = await GetCourseRecordById(requestData.Course);
            if (course == null)
            {
                return Errors.CoursesApp.COURSE_NOT_FOUND.GetAPIResult();
            }

            // A non-null result is a refusal, so HasAccess becomes false and its ErrorCode becomes
            // Reason. A null result gives HasAccess true and a null Reason.
            APIResult? denied = await CheckCourseAccess(caller, requestData.Course);
            return SuccessCodes.Get().CoursesApp().DATA_LOADED.GetAPIResult(new
            {
                Course = requestData.Course,
                HasAccess = denied == null,
                Reason = denied?.ErrorCode,
                CreditPrice = GetCourseCreditPrice(course),
                WalletCode = GetCourseWalletCode(course),
            });
        }
        catch (Exception ex)
        {
            // Any exception produces the generic error, with its message prefixed so the failing
            // action can be told apart.
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult("Failed to read course access: " + ex.Message);
        }
    }

    /// <summary>
    /// Charges the course's credit price to the caller's wallet and enrolls them. The charge is
    /// keyed by learner and course, so a repeated unlock is not charged twice; if the enrollment
    /// cannot be written after the charge, the credits are given back.
    /// </summary>
    public async Task<APIResult> UnlockCourse(object obj)
    {
        try
        {
            UnlockCourseModel? requestData = ActionHelper.DeserializeSingleValue<UnlockCourseModel>(obj);
            if (requestData == null || requestData.Course == Guid.Empty)
            {
                return Errors.CoursesApp.DATA_NOT_VALID.GetAPIResult(nameof(UnlockCourseModel.Course));
            }
            Guid caller = await GetCurrentUserId();
            if (caller == Guid.Empty)
            {
                return Errors.CoursesApp.USER_NOT_AUTHENTICATED.GetAPIResult();
            }
            Dictionary<string, object>? course = await GetCourseRecordById(requestData.Course);
            // An unpublished course is reported as not found, so it cannot be bought even though
            // GetCourseAccess still finds it.
            if (course == null || !IsPublishedStatus(GetRecordString(course, "CourseStatus")))
            {
                return Errors.CoursesApp.COURSE_NOT_FOUND.GetAPIResult();
            }
            // A caller who already has access stops here, before any charge is made, and gets
            // USER_ALREADY_ENROLLED.
            if (await CheckCourseAccess(caller, requestData.Course) == null)
            {
                return Errors.CoursesApp.USER_ALREADY_ENROLLED.GetAPIResult();
            }

            decimal price = GetCourseCreditPrice(course);
            string walletCode = GetCourseWalletCode(course);
            // The course id string serves as the wallet's external reference and also ends both
            // idempotency keys, for example course-unlock:{caller}:{course}.
            string reference = requestData.Course.ToString();
            // A price of zero or less skips the wallet entirely and goes straight to enrollment.
            if (price > 0)
            {
                APIResult charge = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
                {
                    Action = CoursesAppConstants.WalletDeductCredits,
                    Data = new Dictionary<string, object>
                    {
                        ["UserId"] = caller,
                        ["Amount"] = price,
                        ["WalletCode"] = walletCode,
                        ["TransactionType"] = CoursesAppConstants.WalletCourseUnlockTransaction,
                        ["IdempotencyKey"] = $"course-unlock:{caller}:{reference}",
                        ["ExternalReferenceId"] = reference,
                    },
                }, null);
                // A refused charge returns before any enrollment is written, so this path never
                // needs a refund.
                if (!charge.Success)
                {
                    _logger.LogInformation("COURSES: Unlock of course {CourseId} refused by the wallet: {Code} {Message}", reference, charge.ErrorCode, charge.Message);
                    return WalletRefusal(charge);
                }
            }

            // EnrolledOn records the unlock time in UTC.
            APIResult enrollment = await CreateUserEnrollment(new CreateUserEnrollmentModel
            {
                User = caller,
                Course = requestData.Course,
                EnrolledOn = DateTime.UtcNow,
            });
            // A refund is attempted only when credits were taken (price > 0). For a free course, a
            // failed enrollment falls through and is returned unchanged.
            if (!enrollment.Success && price > 0)
            {
                // The refund key uses its own prefix, course-unlock-refund, which keeps it
                // distinct from the charge key. Whatever the refund returns, the reply is
                // COURSE_UNLOCK_FAILED carrying the enrollment's message.
                await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
                {
                    Action = CoursesAppConstants.WalletDepositCredits,
                    Data = new Dictionary<string, object>
                    {
                        ["UserId"] = caller,
                        ["Amount"] = price,
                        ["WalletCode"] = walletCode,
                        ["TransactionType"] = CoursesAppConstants.WalletRefundTransaction,
                        ["IdempotencyKey"] = $"course-unlock-refund:{caller}:{reference}",
                        ["ExternalReferenceId"] = reference,
                    },
                }, null);
                return Errors.CoursesApp.COURSE_UNLOCK_FAILED.GetAPIResult(enrollment.Message);
            }
            // Passes through CreateUserEnrollment's own result. It is reached on success, and also
            // when a free course's enrollment fails.
            return enrollment;
        }
        catch (Exception ex)
        {
            // Any exception in the steps above is reported as COURSE_UNLOCK_FAILED with its
            // message.
            return Errors.CoursesApp.COURSE_UNLOCK_FAILED.GetAPIResult(ex.Message);
        }
    }

    private static string GetCourseWalletCode(Dictionary<string, object> course)
    {
        // A missing key, a null value and a blank string all end up blank and fall back to
        // DefaultWalletCode. For example, a WalletCode of "  " yields the default.
        string code = course.TryGetValue("WalletCode", out object? value) ? value?.ToString() ?? string.Empty : string.Empty;
        return string.IsNullOrWhiteSpace(code) ? CoursesAppConstants.DefaultWalletCode : code;
    }

    /// <summary>
    /// A low balance is INSUFFICIENT_CREDITS; a wallet app that is missing or has no such wallet
    /// is WALLET_NOT_AVAILABLE; anything else failed the unlock.
    /// </summary>
    private static APIResult WalletRefusal(APIResult charge)
    {
        // A null ErrorCode becomes empty and matches none of the suffixes below, so it ends as
        // COURSE_UNLOCK_FAILED.
        string code = charge.ErrorCode ?? string.Empty;
        // Matching on the suffix, ignoring case, accepts whatever prefix the wallet app puts on
        // its codes. For example, a code ending in insufficient_balance maps to
        // INSUFFICIENT_CREDITS.
        if (code.EndsWith("INSUFFICIENT_BALANCE", StringComparison.OrdinalIgnoreCase))
        {
            return Errors.CoursesApp.INSUFFICIENT_CREDITS.GetAPIResult(charge.Message);
        }
        // COMPONENT_NOT_FOUND and ACTION_NOT_FOUND cover a wallet action that could not be
        // dispatched at all. They are treated the same as a missing wallet.
        if (code.EndsWith("WALLET_NOT_FOUND", StringComparison.OrdinalIgnoreCase)
            || code.EndsWith("COMPONENT_NOT_FOUND", StringComparison.OrdinalIgnoreCase)
            || code.EndsWith("ACTION_NOT_FOUND", StringComparison.OrdinalIgnoreCase))
        {
            return Errors.CoursesApp.WALLET_NOT_AVAILABLE.GetAPIResult(charge.Message);
        }
        return Errors.CoursesApp.COURSE_UNLOCK_FAILED.GetAPIResult(charge.Message);
    }

    /// <summary>
    /// Registers a priced course as a product of the payment gateway's course store and keeps the
    /// product and price ids on the course. A course that is free, or a gateway that refuses or is
    /// missing, leaves the course as it is: the product is best effort.
    /// </summary>
    private async Task CreatePaymentGatewayProductForCourse(CreateCourseModel course, object? insertedId)
    {
        // Skips the gateway when IsFree is true (null counts as not free), when Price is zero or
        // less, or when the inserted id does not parse as a Guid.
        if (course.IsFree == true || course.Price <= 0 || !Guid.TryParse(insertedId?.ToString(), out Guid courseId))
        {
            return;
        }
        try
        {
            APIResult product = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
            {
                Action = PaymentGatewayProviderActions.CreateProduct,
                Data = new CreateProductRequestModel
                {
                    Plugin = CoursesAppConstants.PaymentGatewayPlugin,
                    StoreId = CoursesAppConstants.PaymentGatewayStoreId,
                    Name = course.Title,
                    Description = course.Subtitle,
                    Amount = course.DiscountPrice is > 0 ? course.DiscountPrice : course.Price,
                    Currency = (course.Currency ?? "usd").ToLowerInvariant(),
                    Metadata = new Dictionary<string, string> { ["CourseId"] = courseId.ToString() },
                },
            }, null);
            // The reply must carry its data as a Dictionary<string, object>. Any other shape is
            // handled like a refusal: it is logged and the course is left unchanged.
            if (!product.Success || product.Data is not Dictionary<string, object> created)
            {
                _logger.LogInformation("COURSES: No gateway product for course {CourseId}: {Code} {Message}", courseId, product.ErrorCode, product.Message);
                return;
            }
            // Copies the gateway's Id and PriceId from the created product onto the course
            // record's product-id and price-id fields, using the id parsed above.
            await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
            {
                Action = Actions.Get().Provider().Database().UpdateRecordById,
                Data = new UpdateRecordByIdModel
                {
                    Collection = CoursesAppConstants.Courses,
                    Id = courseId,
                    Data = new Dictionary<string, object?>
                    {
                        ["StripeProductId"] = GetRecordString(created, "Id"),
                        ["StripePriceId"] = GetRecordString(created, "PriceId"),
                    },
                },
            }, null);
        }
        catch (Exception ex)
        {
            // Failures are logged as warnings and not rethrown, so whoever called this never sees
            // the gateway error.
            _logger.LogWarning("COURSES: Gateway product for course {CourseId} failed: {Message}", courseId, ex.Message);
        }
    }
}
