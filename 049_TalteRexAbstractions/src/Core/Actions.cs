/*
 * Hands out one lazily created Actions instance for the extension methods.
 */
namespace TalteRex.Abstractions.Core;

public class Actions
{
    private static Actions? instance;

    public static Actions Get()
    {
        instance ??= new Actions();

        return instance;
    }
}
