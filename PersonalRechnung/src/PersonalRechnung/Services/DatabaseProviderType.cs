/*
 * Selects the database backend; explicit values keep SqlServer at zero and Sqlite at one.
 */
namespace PersonalRechnung.Services;

public enum DatabaseProviderType
{
    SqlServer = 0,
    Sqlite = 1
}
