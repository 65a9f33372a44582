/*
 * Maps an error to an application error code, either by scanning the raw message text for known
 * code strings or by taking the code that an application exception already carries.
 */
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Database;

namespace TalteRex.Plugin.Database.Postgresql
{
    public class PostgresqlDatabaseErrorHandler : IDatabaseErrorHandler
    {
        public PostgresqlDatabaseErrorHandler() {}
        /// <summary>
        /// Checks run top to bottom and the first match wins, so a message containing two known
        /// codes maps to the earlier branch. A code anywhere in the text counts, and the message
        /// must not be null.
        /// </summary>
        public ErrorCode GetErrorCode(string errorMessage)
        {
            if (errorMessage.Contains("42P01") || errorMessage.Contains("DB510"))
                return ErrorCodes.Get().Database().COLLECTION_NOT_FOUND;
            else if (errorMessage.Contains("42703") || errorMessage.Contains("DB521"))
                return ErrorCodes.Get().Database().ATTRIBUTE_NOT_FOUND;
            else if (errorMessage.Contains("23502") || errorMessage.Contains("DB530"))
                return ErrorCodes.Get().Database().ATTRIBUTE_CANNOT_BE_NULL;
            else if (errorMessage.Contains("23505") || errorMessage.Contains("DB531"))
                return ErrorCodes.Get().Database().ATTRIBUTE_CAN_CONTAIN_ONLY_UNIQUE_VALUES;
            else if (errorMessage.Contains("23503") || errorMessage.Contains("DB532"))
                return ErrorCodes.Get().Database().VIOLATES_FOREIGN_KEY_CONSTRAINTS;
            else if (errorMessage.Contains("2BP01") || errorMessage.Contains("DBP01"))
                return ErrorCodes.Get().Database().CANNOT_DROP_COLLECTION_IN_USE;
            else if (errorMessage.Contains("42830") || errorMessage.Contains("42830"))
                return ErrorCodes.Get().Database().UNIQUE_FOREIGN_CONSTRAINT;
            else
                return ErrorCodes.Get().Generic().GENERIC.WithAdditionalInformation(errorMessage);
        }

        /// <summary>
        /// Does no text matching and returns the exception's own code as is.
        /// </summary>
        public ErrorCode GetErrorCode(TalteRexException errorException)
        {
            return errorException.ErrorCode;
        }
    }
}
