/*
 * Lazily creates and returns one shared Actions object, the root for the action-name extension
 * methods.
 */
namespace TalteRex.Abstractions.Core
{
    public class Actions
    {
        private static Actions? instance = null;

        public static Actions Get()
        {
            instance ??= new();

            return instance;
        }
    }
}
