/*
 * Adds Archive() on ErrorCodes, returning a new ArchiveErrorCodes holder, which has no members, on
 * each call.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.Abstractions.Providers.Archive
{
    public class ArchiveErrorCodes
    {
    }

    public static class ArchiveErrorCodeExtension
    {
        public static ArchiveErrorCodes Archive(this ErrorCodes ec)
        {
            return new ArchiveErrorCodes();
        }
    }
}
