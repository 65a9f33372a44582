/*
 * Lookup input holding the required id of one section.
 */
using System.ComponentModel.DataAnnotations;

namespace TalteRex.Plugin.Courses.Models;

public class GetSectionByIdModel
{
    [Required(ErrorMessage = "Section Id is required.")]
    public Guid Id { get; set; }
}
