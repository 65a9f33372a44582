/*
 * Handles course certificate requests: issuing, fetching, listing, verifying, rendering to PDF,
 * revoking and deleting. Each action deserializes its request, rejects a missing or empty Guid,
 * and then uses shared helpers: GetCertificateRecords or GetCertificateRecordById to read records,
 * IssueCertificateForEnrollment to create them, and MapCertificate to turn a record into the
 * returned model. When MapCertificate gives null, the caller gets NO_DATA_FOUND. Revoke and delete
 * write through database provider actions on the certificates collection via the component
 * context. Every action catches exceptions and returns a generic error that carries the exception
 * message, so callers receive an APIResult instead of an exception.
 */
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.App.Courses.Helpers;
using TalteRex.App.Courses.Models;
using Microsoft.Extensions.Logging;

namespace TalteRex.App.Courses;

public partial class CoursesApp
{
    public async Task<APIResult> IssueCourseCertificate(object obj)
    {
        try
        {
            var requestData = ActionHelper.DeserializeSingleValue<IssueCourseCertificateModel>(obj);
            if (requestData is null || requestData.Enrollment == Guid.Empty)
                return ErrorCodes.Get().CoursesApp().DATA_NOT_VALID.GetAPIResult("Enrollment");

            // The helper returns either an error result or a payload. The error is passed back
            // unchanged, and the payload is used only when no error came back, which is why the
            // null-forgiving operator is used below.
            var (payload, error) = await IssueCertificateForEnrollment(requestData.Enrollment);
            if (error is not null)
                return error;

            var certificate = await MapCertificate(payload!);
            return certificate is null
                ? ErrorCodes.Get().CoursesApp().NO_DATA_FOUND.GetAPIResult("")
                : SuccessCodes.Get().CoursesApp().CERTIFICATE_ISSUED.GetAPIResult(certificate);
        }
        catch (Exception ex)
        {
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult("Failed to issue certificate: " + ex.Message);
        }
    }

    public async Task<APIResult> GetCourseCertificate(object obj)
    {
        try
        {
            var requestData = ActionHelper.DeserializeSingleValue<GetCourseCertificateModel>(obj);
            if (requestData is null || requestData.Course == Guid.Empty)
                return ErrorCodes.Get().CoursesApp().DATA_NOT_VALID.GetAPIResult("Course");

            // An empty Guid means no current user could be resolved, so there is nothing to look
            // up.
            var userId = await GetCurrentUserId();
            if (userId == Guid.Empty)
                return ErrorCodes.Get().CoursesApp().USER_NOT_FOUND.GetAPIResult();

            // Both filters are combined with the default condition. If several records match the
            // same user and course, FirstOrDefault keeps only the first.
            var existing = await GetCertificateRecords(new List<DatabaseQuerySearchItem>
            {
                new DatabaseQuerySearchItem { Name = "User", Condition = default, Value = userId },
                new DatabaseQuerySearchItem { Name = "Course", Condition = default, Value = requestData.Course }
            });
            var record = existing.FirstOrDefault();

            // When no stored certificate exists, one is issued on demand from the user's
            // enrollment, so this fetch can create a record as a side effect.
            if (record is null)
            {
                var enrollmentId = await GetEnrollmentId(userId, requestData.Course);
                // Without an enrollment in this course, no certificate is issued and the caller
                // gets USER_NOT_ENROLLED.
                if (enrollmentId == Guid.Empty)
                    return ErrorCodes.Get().CoursesApp().USER_NOT_ENROLLED.GetAPIResult();

                var (payload, error) = await IssueCertificateForEnrollment(enrollmentId);
                if (error is not null)
                    return error;
                record = payload!;
            }

            var certificate = await MapCertificate(record);
            return certificate is null
                ? ErrorCodes.Get().CoursesApp().NO_DATA_FOUND.GetAPIResult("")
                : SuccessCodes.Get().CoursesApp().DATA_LOADED.GetAPIResult(certificate);
        }
        catch (Exception ex)
        {
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult("Failed to fetch course certificate: " + ex.Message);
        }
    }

    public async Task<APIResult> GetUserCertificates()
    {
        try
        {
            var userId = await GetCurrentUserId();
            if (userId == Guid.Empty)
                return ErrorCodes.Get().CoursesApp().USER_NOT_FOUND.GetAPIResult();

            // Filters by user only, so certificates for all of the current user's courses are
            // returned together.
            var records = await GetCertificateRecords(new List<DatabaseQuerySearchItem>
            {
                new DatabaseQuerySearchItem { Name = "User", Condition = default, Value = userId }
            });
            var certificates = await MapCertificates(records);
            return SuccessCodes.Get().CoursesApp().DATA_LOADED.GetAPIResult(certificates);
        }
        catch (Exception ex)
        {
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult("Failed to fetch user certificates: " + ex.Message);
        }
    }

    /// <summary>
    /// Looks up the certificate by its own id alone and does not resolve the current user, so the
    /// result does not depend on who asks.
    /// </summary>
    public async Task<APIResult> VerifyCourseCertificate(object obj)
    {
        try
        {
            var requestData = ActionHelper.DeserializeSingleValue<VerifyCourseCertificateModel>(obj);
            if (requestData is null || requestData.Id == Guid.Empty)
                return ErrorCodes.Get().CoursesApp().DATA_NOT_VALID.GetAPIResult("Id");

            var record = await GetCertificateRecordById(requestData.Id);
            if (record is null)
                return ErrorCodes.Get().CoursesApp().NO_DATA_FOUND.GetAPIResult();

            var certificate = await MapCertificate(record);
            return certificate is null
                ? ErrorCodes.Get().CoursesApp().NO_DATA_FOUND.GetAPIResult()
                : SuccessCodes.Get().CoursesApp().DATA_LOADED.GetAPIResult(certificate);
        }
        catch (Exception ex)
        {
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult("Failed to verify certificate: " + ex.Message);
        }
    }

    public async Task<APIResult> GetCertificatePdf(object obj)
    {
        try
        {
            var requestData = ActionHelper.DeserializeSingleValue<GetCertificatePdfModel>(obj);
            if (requestData is null || requestData.Id == Guid.Empty)
                return ErrorCodes.Get().CoursesApp().DATA_NOT_VALID.GetAPIResult("Id");

            var record = await GetCertificateRecordById(requestData.Id);
            if (record is null)
                return ErrorCodes.Get().CoursesApp().NO_DATA_FOUND.GetAPIResult();

            var model = await MapCertificate(record);
            if (model is null)
                return ErrorCodes.Get().CoursesApp().NO_DATA_FOUND.GetAPIResult();

            // Signature bytes are fetched only when the mapped model names a signature; otherwise
            // null is passed to the generator.
            var signatureImage = model.InstructorSignatureId.HasValue
                ? await GetMediaBytes(model.InstructorSignatureId.Value)
                : null;

            // The PDF environment is initialized with this app's code before the document is
            // generated below.
            QuestPdfEnvironment.Initialize(GetCode());
            // The verification URL is built from the caller-supplied URL together with the
            // certificate id, and is passed into the rendered document.
            var pdfBytes = CertificateDocument.Generate(model, signatureImage,
                GetCertificateVerificationUrl(requestData.VerificationUrl, model.Id));

            // The PDF bytes go back base64-encoded, together with a file name and content type, so
            // the result fits in the APIResult data.
            var data = new CertificatePdfModel
            {
                FileName = BuildCertificateFileName(model),
                ContentType = "application/pdf",
                Base64 = Convert.ToBase64String(pdfBytes)
            };

            return SuccessCodes.Get().CoursesApp().DATA_LOADED.GetAPIResult(data);
        }
        catch (Exception ex)
        {
            // Rendering failures are logged with the full exception before the generic error is
            // returned.
            _logger.LogError(ex, "COURSES: Certificate PDF could not be rendered");
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult("Failed to render certificate: " + ex.Message);
        }
    }

    public async Task<APIResult> RevokeCertificate(object obj)
    {
        try
        {
            var requestData = ActionHelper.DeserializeSingleValue<RevokeCertificateModel>(obj);
            if (requestData is null || requestData.Id == Guid.Empty)
                return ErrorCodes.Get().CoursesApp().DATA_NOT_VALID.GetAPIResult("Id");

            var record = await GetCertificateRecordById(requestData.Id);
            if (record is null)
                return ErrorCodes.Get().CoursesApp().NO_DATA_FOUND.GetAPIResult();

            // A non-null RevokedOn marks a certificate as already revoked. A second revoke is
            // refused, so the first timestamp and reason are kept.
            if (GetRecordDateTime(record, "RevokedOn") is not null)
                return ErrorCodes.Get().CoursesApp().CERTIFICATE_ALREADY_REVOKED.GetAPIResult();

            // A partial update that sets only the two revocation fields. The timestamp is in UTC,
            // and a null reason is stored as an empty string.
            var request = new TalteRexComponentActionRequest
            {
                Action = Actions.Get().Provider().Database().UpdateRecordById,
                Data = new UpdateRecordByIdModel
                {
                    Collection = "OBROVIK_APP_COURSES_CERTIFICATES",
                    Id = requestData.Id,
                    Data = new Dictionary<string, object?>
                    {
                        { "RevokedOn", DateTime.UtcNow },
                        { "RevokedReason", requestData.RevokedReason ?? string.Empty }
                    }
                }
            };

            // A failed database result is returned to the caller as it is.
            var result = await _componentContext.Actions.RunAction(request);
            if (!result.Success)
                return result;

            // The current user is resolved here only for the log entry, after the update has
            // succeeded. A blank or whitespace reason is logged as "none given".
            _logger.LogInformation("COURSES: Certificate {CertificateId} revoked by user {RevokedBy}. Reason: {Reason}",
                requestData.Id, await GetCurrentUserId(),
                string.IsNullOrWhiteSpace(requestData.RevokedReason) ? "none given" : requestData.RevokedReason);

            return SuccessCodes.Get().CoursesApp().CERTIFICATE_REVOKED.GetAPIResult(result.Data);
        }
        catch (Exception ex)
        {
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult("Failed to revoke certificate: " + ex.Message);
        }
    }

    public async Task<APIResult> DeleteCertificates(object obj)
    {
        try
        {
            // A null request and a request with null Ids both become an empty list, which is then
            // rejected as invalid.
            var ids = ActionHelper.DeserializeSingleValue<DeleteCertificatesModel>(obj)?.Ids ?? new List<Guid>();
            if (!ids.Any())
                return ErrorCodes.Get().CoursesApp().DATA_NOT_VALID.GetAPIResult("Ids");

            var request = new TalteRexComponentActionRequest
            {
                Action = Actions.Get().Provider().Database().DeleteRecordsByIds,
                Data = new DeleteRecordsByIdsModel
                {
                    Collection = "OBROVIK_APP_COURSES_CERTIFICATES",
                    Ids = ids
                }
            };

            var result = await _componentContext.Actions.RunAction(request);
            // On success, the provider's result data is dropped and a plain CERTIFICATES_DELETED
            // result is returned.
            return result.Success
                ? SuccessCodes.Get().CoursesApp().CERTIFICATES_DELETED.GetAPIResult()
                : result;
        }
        catch (Exception ex)
        {
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult("Failed to delete certificates: " + ex.Message);
        }
    }
}
