// Stand-in for SQLiteNetExtensionsAsync.Extensions (package SQLiteNetExtensions.Async), written from the app's calls in SQLiteMapDatastore.
using System.Linq.Expressions;
using SQLite;
using SQLiteNetExtensions;

namespace SQLiteNetExtensionsAsync.Extensions;

/// <summary>
/// Reads and writes rows together with their [TextBlob] properties. The app's models have no related
/// tables, so the "children" are the text blobs.
/// </summary>
public static class AsyncExtensions
{
    public static async Task<List<T>> GetAllWithChildrenAsync<T>(this SQLiteAsyncConnection conn, Expression<Func<T, bool>> filter = null)
        where T : new()
    {
        var query = conn.Table<T>();
        if (filter != null)
            query = query.Where(filter);
        var list = await query.ToListAsync();
        foreach (var element in list)
            TextBlobOperations.Deserialize(element);
        return list;
    }

    public static Task InsertWithChildrenAsync(this SQLiteAsyncConnection conn, object element)
    {
        TextBlobOperations.Serialize(element);
        return conn.InsertAsync(element);
    }

    public static Task UpdateWithChildrenAsync(this SQLiteAsyncConnection conn, object element)
    {
        TextBlobOperations.Serialize(element);
        return conn.UpdateAsync(element);
    }

    public static Task InsertOrReplaceWithChildrenAsync(this SQLiteAsyncConnection conn, object element)
    {
        TextBlobOperations.Serialize(element);
        return conn.InsertOrReplaceAsync(element);
    }

    /// <summary>Deletes the row; its text blobs go with it, and there are no related rows.</summary>
    public static Task DeleteAsync(this SQLiteAsyncConnection conn, object element, bool recursive)
    {
        return conn.DeleteAsync(element);
    }
}
