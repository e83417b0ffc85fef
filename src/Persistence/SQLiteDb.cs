/*
 * Opens one shared async SQLite connection to a database file in the user's documents folder on
 * first use and hands the same instance back on every later call.
 */
using System;
using SQLite;
using System.IO;

namespace BrideZa.Persistence;

public class SQLiteDb : ISQLiteDb
{
    private SQLiteAsyncConnection _connection;

    public SQLiteAsyncConnection GetConnection()
    {
        try
        {
            // The first call builds the path, creates the folder if it is absent and opens the
            // file read-write, creating the file when it is missing. Later calls skip straight to
            // returning the cached connection.
            if (_connection == null)
            {
                var documentspath = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
                var path = Path.Combine(documentspath, "MySQLite.db3");

                // Ensure directory exists
                string directoryPath = Path.GetDirectoryName(path);
                if (!Directory.Exists(directoryPath))
                {
                    Directory.CreateDirectory(directoryPath);
                }

                _connection = new SQLiteAsyncConnection(path, SQLiteOpenFlags.ReadWrite | SQLiteOpenFlags.Create | SQLiteOpenFlags.SharedCache);
            }

            if (_connection == null)
            {
                throw new Exception("Failed to create SQLite connection");
            }

            return _connection;
        }
        catch (Exception ex)
        {
            // Rethrows the original exception with its stack trace unchanged.
            throw;
        }
    }


}
