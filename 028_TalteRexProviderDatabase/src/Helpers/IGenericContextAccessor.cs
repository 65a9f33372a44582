namespace TalteRex.Provider.Database.Helpers;

// The context source a caller may hand to the access-flag check (DatabaseProvider.Security.cs);
// the check reads the caller from ActionCallerContextAccessor, so nothing is read from it.
internal interface IGenericContextAccessor
{
}
