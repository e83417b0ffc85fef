// Stand-in for SQLiteNetExtensions' text-blob handling (package SQLiteNetExtensions): the work behind the WithChildren calls.
using System.Reflection;
using Newtonsoft.Json;
using SQLiteNetExtensions.Attributes;

namespace SQLiteNetExtensions;

/// <summary>
/// Copies each [TextBlob] property to its string property as JSON before a write, and back after a read.
/// </summary>
internal static class TextBlobOperations
{
    static IEnumerable<(PropertyInfo Value, PropertyInfo Text)> BlobProperties(Type type)
    {
        foreach (var property in type.GetProperties(BindingFlags.Public | BindingFlags.Instance))
        {
            var blob = property.GetCustomAttribute<TextBlobAttribute>(true);
            if (blob == null)
                continue;
            var text = type.GetProperty(blob.TextProperty)
                ?? throw new InvalidOperationException($"{type.Name}.{property.Name}: no property {blob.TextProperty} for its text blob");
            yield return (property, text);
        }
    }

    internal static void Serialize(object element)
    {
        foreach (var (value, text) in BlobProperties(element.GetType()))
            text.SetValue(element, JsonConvert.SerializeObject(value.GetValue(element)));
    }

    /// <summary>An empty or missing text leaves the property as the constructor made it.</summary>
    internal static void Deserialize(object element)
    {
        foreach (var (value, text) in BlobProperties(element.GetType()))
        {
            var json = (string)text.GetValue(element);
            if (!string.IsNullOrEmpty(json))
                value.SetValue(element, JsonConvert.DeserializeObject(json, value.PropertyType));
        }
    }
}
