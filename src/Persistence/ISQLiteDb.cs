using SQLite;

namespace BrideZa.Persistence;

/// <summary>
/// Gives the app's one SQLite connection
/// </summary>
public interface ISQLiteDb
{
    public SQLiteAsyncConnection GetConnection();
}
