/*
 * Hash and validate calls over untyped request objects.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.Abstractions.Providers.Hash;

public interface IHashProvider
{
    Task<APIResult> Hash(object obj);
    Task<APIResult> Validate(object obj);
}
