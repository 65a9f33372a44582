/*
 * Typed, synchronous plugin contract for hashing text and checking text against a hash; options
 * may be null.
 */
using System.Collections.Generic;
using TalteRex.Abstractions.Core;

namespace TalteRex.Abstractions.Providers.Hash;

public interface IHashProviderPlugin
{
    APIResult Hash(string text, Dictionary<string, object>? options = null);
    APIResult Validate(string text, string hash, Dictionary<string, object>? options = null);
}
