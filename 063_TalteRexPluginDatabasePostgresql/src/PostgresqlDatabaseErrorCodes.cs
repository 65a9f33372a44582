/*
 * Supplies the error entries reported when a PostgreSQL connection cannot be set up, reached
 * through an extension method on ErrorCodes. Each entry pairs a code with a message key and the
 * category "PostgresqlDatabase".
 */
using System;
using System.Security.Cryptography;
using System.Collections.Concurrent;
using Microsoft.AspNetCore.Http;
using System.Linq.Expressions;
using System.Security.Claims;
using Dapper;
using Npgsql;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Npgsql.TypeMapping;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Security;
using System.Data.Common;

namespace TalteRex.Plugin.Database.Postgresql
{
    /// <summary>
    /// Holds the entries as readonly instance fields, so every instance builds its own set of
    /// ErrorCode objects.
    /// </summary>
    public class PostgresqlDatabaseErrorCodes
    {
        public readonly ErrorCode MISSING_REQUIRED_POSTGRESQL_CONFIGURATION = new ErrorCode{Code = "PG001", Message = "OBROVIK_PLUGIN_DATABASE_POSTGRESQL_MISSING_REQUIRED_POSTGRESQL_CONFIGURATION", Type ="PostgresqlDatabase"};
        /// <summary>
        /// The codes 28P01, 28000, 3D000 and 08001 are standard PostgreSQL SQLSTATE values; PG001
        /// and PG002 are the add-on's own codes for configuration errors.
        /// </summary>
        public readonly ErrorCode INVALID_POSTGRESQL_AUTH = new ErrorCode{Code = "28P01", Message = "OBROVIK_PLUGIN_DATABASE_POSTGRESQL_INVALID_POSTGRESQL_AUTH", Type ="PostgresqlDatabase"};
        public readonly ErrorCode INVALID_POSTGRESQL_SSL = new ErrorCode{Code = "28000", Message = "OBROVIK_PLUGIN_DATABASE_POSTGRESQL_INVALID_POSTGRESQL_SSL", Type ="PostgresqlDatabase"};
        public readonly ErrorCode INVALID_POSTGRESQL_DATABASE = new ErrorCode{Code = "3D000", Message = "OBROVIK_PLUGIN_DATABASE_POSTGRESQL_INVALID_POSTGRESQL_DATABASE", Type ="PostgresqlDatabase"};
        public readonly ErrorCode POSTGRESQL_CONNECTION_FAILED = new ErrorCode{Code = "08001", Message = "OBROVIK_PLUGIN_DATABASE_POSTGRESQL_POSTGRESQL_CONNECTION_FAILED", Type ="PostgresqlDatabase"};
        public readonly ErrorCode INVALID_POSTGRESQL_CONFIGURATION = new ErrorCode{Code = "PG002", Message = "OBROVIK_PLUGIN_DATABASE_POSTGRESQL_INVALID_POSTGRESQL_CONFIGURATION", Type ="PostgresqlDatabase"};
    }

    public static class PostgresqlDatabaseErrorCodesExtension
    {
        /// <summary>
        /// Returns a new instance on every call, so entries from two calls are distinct objects
        /// with equal values.
        /// </summary>
        public static PostgresqlDatabaseErrorCodes PostgresqlDatabase(this ErrorCodes errorCodes)
        {
            return new PostgresqlDatabaseErrorCodes();
        }
    }
}
