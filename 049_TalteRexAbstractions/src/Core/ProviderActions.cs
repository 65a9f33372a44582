/*
 * Holder returned by Provider(); it declares only an empty constructor.
 */
namespace TalteRex.Abstractions.Core;

public class ProviderActions
{
    public ProviderActions()
    {
    }
}
