/*
 * Translates database error text into platform error codes by searching the message for PostgreSQL
 * SQLSTATE codes or matching DB-prefixed codes. The checks run in a fixed order and the first
 * match wins. A message with no known code falls back to a generic error that carries the whole
 * message. The exception overload simply returns the code the exception already carries.
 */
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Database;

namespace TalteRex.Plugin.Database.Postgresql
{
    /// <summary>
    /// PostgreSQL implementation of <see cref="IDatabaseErrorHandler"/>.
    /// Matches Npgsql / PostgreSQL error messages (SQLSTATE) to OBROVIK <see cref="ErrorCode"/> values.
    /// </summary>
    public class PostgresqlDatabaseErrorHandler : IDatabaseErrorHandler
    {
        public PostgresqlDatabaseErrorHandler()
        {
        }

        /// <summary>
        /// Matching is by substring anywhere in the text, so a message such as "23505: duplicate
        /// key value" returns the unique-values code. errorMessage must not be null, since Contains
        /// is called on it directly.
        /// </summary>
        public ErrorCode GetErrorCode(string errorMessage)
        {
            // undefined_table
            if (errorMessage.Contains("42P01") || errorMessage.Contains("DB510"))
            {
                return ErrorCodes.Get().Database().COLLECTION_NOT_FOUND;
            }

            // undefined_column
            if (errorMessage.Contains("42703") || errorMessage.Contains("DB521"))
            {
                return ErrorCodes.Get().Database().ATTRIBUTE_NOT_FOUND;
            }

            // not_null_violation
            if (errorMessage.Contains("23502") || errorMessage.Contains("DB530"))
            {
                return ErrorCodes.Get().Database().ATTRIBUTE_CANNOT_BE_NULL;
            }

            // unique_violation
            if (errorMessage.Contains("23505") || errorMessage.Contains("DB531"))
            {
                return ErrorCodes.Get().Database().ATTRIBUTE_CAN_CONTAIN_ONLY_UNIQUE_VALUES;
            }

            // foreign_key_violation
            if (errorMessage.Contains("23503") || errorMessage.Contains("DB532"))
            {
                return ErrorCodes.Get().Database().VIOLATES_FOREIGN_KEY_CONSTRAINTS;
            }

            if (errorMessage.Contains("2BP01") || errorMessage.Contains("DBP01"))
            {
                return ErrorCodes.Get().Database().CANNOT_DROP_COLLECTION_IN_USE;
            }
            if (errorMessage.Contains("42830") || errorMessage.Contains("42830"))
            {
                return ErrorCodes.Get().Database().UNIQUE_FOREIGN_CONSTRAINT;
            }

            // insufficient_privilege — RLS WITH CHECK rejected the row (tenant mismatch), or a
            // grant is missing.
            if (errorMessage.Contains("42501"))
            {
                return ErrorCodes.Get().Database().NOT_AUTHORIZED.WithAdditionalInformation(
                    errorMessage.Contains("row-level security")
                        ? "The row belongs to another organization"
                        : "The database refused the operation");
            }

            // An unmatched message keeps its full text as additional information.
            return ErrorCodes.Get().Generic().GENERIC.WithAdditionalInformation(errorMessage);
        }
        /// <summary>
        /// Returns the code already attached to the exception without reading its message.
        /// </summary>
        public ErrorCode GetErrorCode(TalteRexException errorException)
        {
            return errorException.ErrorCode;
        }
    }
}
