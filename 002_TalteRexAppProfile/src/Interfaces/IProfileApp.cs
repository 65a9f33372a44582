/*
 * Empty interface that ProfileApp implements; it declares no members.
 */
namespace TalteRex.App.Profile.Interfaces;

public interface IProfileApp
{
}
