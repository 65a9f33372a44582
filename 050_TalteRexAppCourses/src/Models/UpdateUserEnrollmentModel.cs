/*
 * Carries changes to one enrollment by Id, with the user, course, dates, progress and certificate
 * fields all nullable.
 */
namespace TalteRex.App.Courses.Models
{
    public class UpdateUserEnrollmentModel
	{
		public Guid Id { get; set; }
		public Guid? User { get; set; }
		public Guid? Course { get; set; }
		public DateTime? EnrolledOn { get; set; }
		public DateTime? ExpiresOn { get; set; }
		public DateTime? LastAccessedOn { get; set; }
		public DateTime? CompletedOn { get; set; }
		/// <summary>
		/// Progress is a decimal percentage, and this type sets no range on it.
		/// </summary>
		public decimal? ProgressPercentage { get; set; }
		public bool? IsCompleted { get; set; }
		public bool? CertificateIssued { get; set; }
		public string? CertificateURL { get; set; }
    }
}
