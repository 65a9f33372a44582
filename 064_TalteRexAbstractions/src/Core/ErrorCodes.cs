/*
 * Get lazily creates one shared ErrorCodes, the receiver for the catalogue extension methods.
 */
namespace TalteRex.Abstractions.Core
{
    public class ErrorCodes
    {
        static ErrorCodes? instance;
        public static ErrorCodes Get()
        {
            if (instance == null) instance = new ErrorCodes();
            return instance;
        }
    }
}
