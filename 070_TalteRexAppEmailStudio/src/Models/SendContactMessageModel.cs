namespace TalteRex.App.EmailStudio.Models
{
    /// <summary>
    /// Request model for forwarding a website contact form submission as an email.
    /// </summary>
    public class SendContactMessageModel
    {
        public string FullName { get; set; }
        public string Email { get; set; }
        public string Subject { get; set; }
        public string Message { get; set; }
    }
}
