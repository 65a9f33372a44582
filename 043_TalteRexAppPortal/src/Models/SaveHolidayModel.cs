/*
 * Request body for saving a holiday, with a nullable Id and the date given as plain text.
 */
namespace TalteRex.App.Portal.Models;

public class SaveHolidayModel
{
    public Guid?  Id          { get; set; }
    public string? Holiday    { get; set; }
    public string? HolidayDate { get; set; }

}
