/*
 * Kinds of result returned by guarded writes and by inserts.
 */
namespace TalteRex.App.Captain.Password.Services;

internal enum CaptainPasswordCasOutcome
{
    Applied,
    StaleRecord,
    Failed
}

internal enum CaptainPasswordInsertOutcome
{
    Inserted,
    Duplicate,
    Failed
}
