/*
 * Handles course certificates for one user or by id: issuing from an enrollment, fetching one per
 * course (issuing it on demand), listing, verifying, rendering a PDF, revoking and bulk deleting.
 * Each action deserializes its request, checks the needed id first and returns an APIResult. Any
 * exception becomes GENERIC with the exception message appended. IssueCertificateForEnrollment
 * hands back a record or an error result, and MapCertificate turns a record into the returned
 * model; a null model is reported as NO_DATA_FOUND. Revoke and delete write straight to the
 * certificates collection through database provider actions.
 */
using TalteRex.Abstractions.Core;
using TalteRex.App.Courses.Helpers;
using TalteRex.App.Courses.Models;
using TalteRex.App.Courses.Interfaces;
using TalteRex.Abstractions.Providers.Database;
using Microsoft.Extensions.Logging;

namespace TalteRex.App.Courses
{
    public partial class CoursesApp : TalteRexAppBase, ICoursesApp
    {
        /// <summary>
        /// Only the Enrollment id is checked here. A non-null error from the issuing helper is
        /// returned unchanged; otherwise the new record is mapped and returned under
        /// CERTIFICATE_ISSUED.
        /// </summary>
        public async Task<APIResult> IssueCourseCertificate(object obj)
        {
            try
            {
                var requestData = ActionHelper.DeserializeSingleValue<IssueCourseCertificateModel>(obj);
                if (requestData is null || requestData.Enrollment == Guid.Empty)
                {
                    return CoursesAppErrorCodeExtension.CoursesApp(ErrorCodes.Get()).DATA_NOT_VALID.GetAPIResult("Enrollment");
                }

                // The helper returns a pair in which a non-null error takes precedence. The record
                // is dereferenced with the null-forgiving operator below, so the code relies on
                // the record being set whenever no error comes back.
                var (certificateRecord, errorResult) = await IssueCertificateForEnrollment(requestData.Enrollment);
                if (errorResult is not null)
                {
                    return errorResult;
                }

                var model = await MapCertificate(certificateRecord!);
                return model is not null
                    ? CoursesAppSuccessCodeExtension.CoursesApp(SuccessCodes.Get()).CERTIFICATE_ISSUED.GetAPIResult(model)
                    : CoursesAppErrorCodeExtension.CoursesApp(ErrorCodes.Get()).NO_DATA_FOUND.GetAPIResult("");
            }
            catch (Exception ex)
            {
                return GenericErrorCodesExtension.Generic(ErrorCodes.Get()).GENERIC.GetAPIResult("Failed to issue certificate: " + ex.Message);
            }
        }

        /// <summary>
        /// Reads the current user's certificate for a course. When none exists it issues one, so
        /// this read can also create a record.
        /// </summary>
        public async Task<APIResult> GetCourseCertificate(object obj)
        {
            try
            {
                var requestData = ActionHelper.DeserializeSingleValue<GetCourseCertificateModel>(obj);
                if (requestData is null || requestData.Course == Guid.Empty)
                {
                    return CoursesAppErrorCodeExtension.CoursesApp(ErrorCodes.Get()).DATA_NOT_VALID.GetAPIResult("Course");
                }

                var userId = await GetCurrentUserId();
                if (userId == Guid.Empty)
                {
                    // A course id that passes validation still fails here when no current user
                    // resolves.
                    return CoursesAppErrorCodeExtension.CoursesApp(ErrorCodes.Get()).USER_NOT_FOUND.GetAPIResult("");
                }

                // Both conditions are sent in one search, so a match needs this user and this
                // course together.
                var records = await GetCertificateRecords([
                    new DatabaseQuerySearchItem
                    {
                        Name = "User",
                        Condition = AttributeCondition.Equal,
                        Value = userId
                    },
                    new DatabaseQuerySearchItem
                    {
                        Name = "Course",
                        Condition = AttributeCondition.Equal,
                        Value = requestData.Course
                    }
                ]);

                // If several records match, the first one returned is used; no ordering is
                // requested here.
                var certificateRecord = records.FirstOrDefault();
                if (certificateRecord is null)
                {
                    // Issuing on demand requires an enrollment; an empty enrollment id means
                    // USER_NOT_ENROLLED and nothing is written.
                    var enrollmentId = await GetEnrollmentId(userId, requestData.Course);
                    if (enrollmentId == Guid.Empty)
                    {
                        return CoursesAppErrorCodeExtension.CoursesApp(ErrorCodes.Get()).USER_NOT_ENROLLED.GetAPIResult("");
                    }

                    var (issuedRecord, errorResult) = await IssueCertificateForEnrollment(enrollmentId);
                    if (errorResult is not null)
                    {
                        return errorResult;
                    }

                    certificateRecord = issuedRecord;
                }

                // A found record and a freshly issued one are mapped the same way and both return
                // DATA_LOADED, unlike IssueCourseCertificate, which returns CERTIFICATE_ISSUED.
                var model = await MapCertificate(certificateRecord!);
                return model is not null
                    ? CoursesAppSuccessCodeExtension.CoursesApp(SuccessCodes.Get()).DATA_LOADED.GetAPIResult(model)
                    : CoursesAppErrorCodeExtension.CoursesApp(ErrorCodes.Get()).NO_DATA_FOUND.GetAPIResult("");
            }
            catch (Exception ex)
            {
                return GenericErrorCodesExtension.Generic(ErrorCodes.Get()).GENERIC.GetAPIResult("Failed to fetch course certificate: " + ex.Message);
            }
        }

        /// <summary>
        /// Filters on the user alone, so every certificate of the current user across all courses
        /// is mapped and returned under DATA_LOADED.
        /// </summary>
        public async Task<APIResult> GetUserCertificates()
        {
            try
            {
                var userId = await GetCurrentUserId();
                if (userId == Guid.Empty)
                {
                    return CoursesAppErrorCodeExtension.CoursesApp(ErrorCodes.Get()).USER_NOT_FOUND.GetAPIResult("");
                }

                var records = await GetCertificateRecords([
                    new DatabaseQuerySearchItem
                    {
                        Name = "User",
                        Condition = AttributeCondition.Equal,
                        Value = userId
                    }
                ]);

                return CoursesAppSuccessCodeExtension.CoursesApp(SuccessCodes.Get()).DATA_LOADED.GetAPIResult(await MapCertificates(records));
            }
            catch (Exception ex)
            {
                return GenericErrorCodesExtension.Generic(ErrorCodes.Get()).GENERIC.GetAPIResult("Failed to fetch user certificates: " + ex.Message);
            }
        }

        /// <summary>
        /// Looks the certificate up by its id alone, without resolving the current user, and
        /// returns the same mapped model the owner receives.
        /// </summary>
        public async Task<APIResult> VerifyCourseCertificate(object obj)
        {
            try
            {
                var requestData = ActionHelper.DeserializeSingleValue<VerifyCourseCertificateModel>(obj);
                if (requestData is null || requestData.Id == Guid.Empty)
                {
                    return CoursesAppErrorCodeExtension.CoursesApp(ErrorCodes.Get()).DATA_NOT_VALID.GetAPIResult("Id");
                }

                var certificateRecord = await GetCertificateRecordById(requestData.Id);
                if (certificateRecord == null)
                {
                    return CoursesAppErrorCodeExtension.CoursesApp(ErrorCodes.Get()).NO_DATA_FOUND.GetAPIResult("");
                }

                var model = await MapCertificate(certificateRecord);
                return model is not null
                    ? CoursesAppSuccessCodeExtension.CoursesApp(SuccessCodes.Get()).DATA_LOADED.GetAPIResult(model)
                    : CoursesAppErrorCodeExtension.CoursesApp(ErrorCodes.Get()).NO_DATA_FOUND.GetAPIResult("");
            }
            catch (Exception ex)
            {
                return GenericErrorCodesExtension.Generic(ErrorCodes.Get()).GENERIC.GetAPIResult("Failed to verify certificate: " + ex.Message);
            }
        }

        /// <summary>
        /// The PDF is built from the mapped model, so a record that maps to null yields
        /// NO_DATA_FOUND and no rendering happens.
        /// </summary>
        public async Task<APIResult> GetCertificatePdf(object obj)
        {
            try
            {
                var requestData = ActionHelper.DeserializeSingleValue<GetCertificatePdfModel>(obj);
                if (requestData is null || requestData.Id == Guid.Empty)
                {
                    return CoursesAppErrorCodeExtension.CoursesApp(ErrorCodes.Get()).DATA_NOT_VALID.GetAPIResult("Id");
                }

                var certificateRecord = await GetCertificateRecordById(requestData.Id);
                if (certificateRecord is null)
                {
                    return CoursesAppErrorCodeExtension.CoursesApp(ErrorCodes.Get()).NO_DATA_FOUND.GetAPIResult("");
                }

                var model = await MapCertificate(certificateRecord);
                if (model is null)
                {
                    return CoursesAppErrorCodeExtension.CoursesApp(ErrorCodes.Get()).NO_DATA_FOUND.GetAPIResult("");
                }

                // The signature image is fetched only when the model names one; otherwise null is
                // passed and the document is generated without it.
                byte[]? signatureBytes = model.InstructorSignatureId.HasValue
                    ? await GetMediaBytes(model.InstructorSignatureId.Value)
                    : null;

                // Initialization runs with the app code on every call and must come before
                // Generate.
                QuestPdfEnvironment.Initialize(GetCode());

                // The verification URL is built from the URL supplied in the request and the
                // certificate's id.
                byte[] pdfBytes = CertificateDocument.Generate(
                    model,
                    signatureBytes,
                    GetCertificateVerificationUrl(requestData.VerificationUrl, model.Id));

                // The PDF travels inside the result as a Base64 string, together with a file name
                // and the application/pdf content type.
                return CoursesAppSuccessCodeExtension.CoursesApp(SuccessCodes.Get()).DATA_LOADED.GetAPIResult(new CertificatePdfModel
                {
                    FileName = BuildCertificateFileName(model),
                    ContentType = "application/pdf",
                    Base64 = Convert.ToBase64String(pdfBytes)
                });
            }
            catch (Exception ex)
            {
                // This is the only action here that logs the exception before returning GENERIC.
                _logger.LogError(ex, "COURSES: Certificate PDF could not be rendered");
                return GenericErrorCodesExtension.Generic(ErrorCodes.Get()).GENERIC.GetAPIResult("Failed to render certificate: " + ex.Message);
            }
        }

        public async Task<APIResult> RevokeCertificate(object obj)
        {
            try
            {
                var requestData = ActionHelper.DeserializeSingleValue<RevokeCertificateModel>(obj);
                if (requestData is null || requestData.Id == Guid.Empty)
                {
                    return CoursesAppErrorCodeExtension.CoursesApp(ErrorCodes.Get()).DATA_NOT_VALID.GetAPIResult("Id");
                }

                var certificateRecord = await GetCertificateRecordById(requestData.Id);
                if (certificateRecord is null)
                {
                    return CoursesAppErrorCodeExtension.CoursesApp(ErrorCodes.Get()).NO_DATA_FOUND.GetAPIResult("");
                }

                // Any stored RevokedOn value counts as revoked, so a second call returns
                // CERTIFICATE_ALREADY_REVOKED and never overwrites the first date and reason.
                var alreadyRevokedOn = GetRecordDateTime(certificateRecord, "RevokedOn");
                if (alreadyRevokedOn.HasValue)
                {
                    return CoursesAppErrorCodeExtension.CoursesApp(ErrorCodes.Get()).CERTIFICATE_ALREADY_REVOKED.GetAPIResult("");
                }

                // Only RevokedOn, stamped in UTC, and RevokedReason are updated. A null reason is
                // stored as an empty string, while the log below shows "none given".
                var request = new TalteRexComponentActionRequest
                {
                    Action = Actions.Get().Provider().Database().UpdateRecordById,
                    Data = new UpdateRecordByIdModel
                    {
                        Collection = "OBROVIK_APP_COURSES_CERTIFICATES",
                        Id = requestData.Id,
                        Data = new Dictionary<string, object>
                        {
                            ["RevokedOn"] = DateTime.UtcNow,
                            ["RevokedReason"] = requestData.RevokedReason ?? string.Empty
                        }
                    }
                };

                // A failed update is returned unchanged, and nothing is logged.
                var result = await _componentContext.Actions.RunAction(request, null);
                if (!result.Success)
                {
                    return result;
                }

                // The revoking user is looked up only for this log entry; an empty id is not
                // rejected.
                _logger.LogInformation(
                    "COURSES: Certificate {CertificateId} revoked by user {RevokedBy}. Reason: {Reason}",
                    requestData.Id, await GetCurrentUserId(),
                    string.IsNullOrWhiteSpace(requestData.RevokedReason) ? "none given" : requestData.RevokedReason);

                // The success result carries the Data from the provider's update.
                return CoursesAppSuccessCodeExtension.CoursesApp(SuccessCodes.Get()).CERTIFICATE_REVOKED.GetAPIResult(result.Data);
            }
            catch (Exception ex)
            {
                return GenericErrorCodesExtension.Generic(ErrorCodes.Get()).GENERIC.GetAPIResult("Failed to revoke certificate: " + ex.Message);
            }
        }

        /// <summary>
        /// Deletes certificates by id in a single provider call, without loading or checking the
        /// records first.
        /// </summary>
        public async Task<APIResult> DeleteCertificates(object obj)
        {
            try
            {
                var requestData = ActionHelper.DeserializeSingleValue<DeleteCertificatesModel>(obj);
                // A null request or a null Ids value becomes an empty collection, which the check
                // below rejects with DATA_NOT_VALID.
                var ids = requestData?.Ids ?? [];

                if (!ids.Any())
                {
                    return CoursesAppErrorCodeExtension.CoursesApp(ErrorCodes.Get()).DATA_NOT_VALID.GetAPIResult("Ids");
                }

                var request = new TalteRexComponentActionRequest
                {
                    Action = Actions.Get().Provider().Database().DeleteRecordsByIds,
                    Data = new DeleteRecordsByIdsModel
                    {
                        Collection = "OBROVIK_APP_COURSES_CERTIFICATES",
                        Ids = ids
                    }
                };

                var result = await _componentContext.Actions.RunAction(request, null);

                // Success returns CERTIFICATES_DELETED with no data; a failed delete returns the
                // provider's result as is.
                return result.Success
                    ? CoursesAppSuccessCodeExtension.CoursesApp(SuccessCodes.Get()).CERTIFICATES_DELETED.GetAPIResult()
                    : result;
            }
            catch (Exception ex)
            {
                return GenericErrorCodesExtension.Generic(ErrorCodes.Get()).GENERIC.GetAPIResult("Failed to delete certificates: " + ex.Message);
            }
        }
    }
}
