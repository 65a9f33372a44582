/*
 * Defines the PostgreSQL plugin's error codes and exposes them through an extension on ErrorCodes,
 * alongside the ErrorCodes.Get().Database() style used by PostgresIdentifier. Each code carries a
 * code string, a message string and the shared type PostgresqlDatabase.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.Plugin.Database.Postgresql;

public class PostgresqlDatabaseErrorCodes
{
    public readonly ErrorCode MISSING_REQUIRED_POSTGRESQL_CONFIGURATION = new ErrorCode()
    {
        Code = "PG001",
        Message = "OBROVIK_PLUGIN_DATABASE_POSTGRESQL_MISSING_REQUIRED_POSTGRESQL_CONFIGURATION",
        Type = "PostgresqlDatabase"
    };

    public readonly ErrorCode INVALID_POSTGRESQL_AUTH = new ErrorCode()
    {
        Code = "28P01",
        Message = "OBROVIK_PLUGIN_DATABASE_POSTGRESQL_INVALID_POSTGRESQL_AUTH",
        Type = "PostgresqlDatabase"
    };

    public readonly ErrorCode INVALID_POSTGRESQL_SSL = new ErrorCode()
    {
        Code = "28000",
        Message = "OBROVIK_PLUGIN_DATABASE_POSTGRESQL_INVALID_POSTGRESQL_SSL",
        Type = "PostgresqlDatabase"
    };

    public readonly ErrorCode INVALID_POSTGRESQL_DATABASE = new ErrorCode()
    {
        Code = "3D000",
        Message = "OBROVIK_PLUGIN_DATABASE_POSTGRESQL_INVALID_POSTGRESQL_DATABASE",
        Type = "PostgresqlDatabase"
    };

    public readonly ErrorCode POSTGRESQL_CONNECTION_FAILED = new ErrorCode()
    {
        Code = "08001",
        Message = "OBROVIK_PLUGIN_DATABASE_POSTGRESQL_POSTGRESQL_CONNECTION_FAILED",
        Type = "PostgresqlDatabase"
    };

    public readonly ErrorCode INVALID_POSTGRESQL_CONFIGURATION = new ErrorCode()
    {
        Code = "PG002",
        Message = "OBROVIK_PLUGIN_DATABASE_POSTGRESQL_INVALID_POSTGRESQL_CONFIGURATION",
        Type = "PostgresqlDatabase"
    };
}

public static class PostgresqlDatabaseErrorCodesExtension
{
    /// <summary>
    /// Each call builds a new instance, and the codes are instance fields set at construction, so
    /// every call also creates new ErrorCode objects. Codes from two calls are therefore different
    /// references even when their values match.
    /// </summary>
    public static PostgresqlDatabaseErrorCodes PostgresqlDatabase(this ErrorCodes codes)
        => new PostgresqlDatabaseErrorCodes();
}
