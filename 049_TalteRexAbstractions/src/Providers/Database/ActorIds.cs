/*
 * Produces identifiers for system components that act as users, so that audit columns can point at
 * the component that made a change. ForComponent normalises the component code and hashes it,
 * together with a fixed namespace, into a version 5 UUID. SwapGuidEndianness converts between the
 * Guid's internal byte order and the big-endian byte order the hash is taken over.
 */
using System.Security.Cryptography;
using System.Text;

namespace TalteRex.Abstractions.Providers.Database;

/// <summary>
/// Deterministic identifiers for non-user actors that caused a mutation.
/// The same component code always yields the same identifier.
/// </summary>
public static class ActorIds
{
    /// <summary>
    /// Every component identifier is derived from this namespace, so changing it changes every
    /// identifier already stored.
    /// </summary>
    private static readonly Guid ComponentActorNamespace =
        new("c8e2a4f6-1b3d-4e5a-9f07-2d8c6b4a0e19");

    /// <summary>
    /// Trimming and upper-casing make " billing " and "BILLING" yield the same Guid, and the
    /// COMPONENT: prefix keeps these names apart from other names hashed in the same namespace. A
    /// null code throws at Trim.
    /// </summary>
    public static Guid ForComponent(string code)
        => CreateVersion5(ComponentActorNamespace, "COMPONENT:" + code.Trim().ToUpperInvariant());

    // RFC 9562 UUIDv5 (SHA-1). .NET's Guid.NewGuid() only yields v4, hence manual.
    private static Guid CreateVersion5(Guid namespaceId, string name)
    {
        byte[] nsBytes = namespaceId.ToByteArray();
        SwapGuidEndianness(nsBytes); // RFC 4122 namespace is big-endian on wire

        byte[] nameBytes = Encoding.UTF8.GetBytes(name);
        byte[] data = new byte[nsBytes.Length + nameBytes.Length];
        System.Buffer.BlockCopy(nsBytes, 0, data, 0, nsBytes.Length);
        System.Buffer.BlockCopy(nameBytes, 0, data, nsBytes.Length, nameBytes.Length);

        byte[] hash = SHA1.HashData(data);
        byte[] result = new byte[16];
        // SHA-1 gives 20 bytes; only the first 16 are kept before the version and variant bits are
        // overwritten.
        System.Array.Copy(hash, 0, result, 0, 16);
        result[6] = (byte)((result[6] & 0x0F) | (5 << 4)); // version 5
        result[8] = (byte)((result[8] & 0x3F) | 0x80);     // RFC 4122 variant

        SwapGuidEndianness(result); // back to Guid internal layout
        return new Guid(result);
    }

    /// <summary>
    /// Reverses the first three Guid fields (4, 2 and 2 bytes) and leaves the last 8 bytes as they
    /// are; running it twice restores the original order.
    /// </summary>
    private static void SwapGuidEndianness(byte[] guid)
    {
        (guid[0], guid[3]) = (guid[3], guid[0]);
        (guid[1], guid[2]) = (guid[2], guid[1]);
        (guid[4], guid[5]) = (guid[5], guid[4]);
        (guid[6], guid[7]) = (guid[7], guid[6]);
    }
}
