// Stand-in for SQLiteNetExtensions' TextBlob attribute (package SQLiteNetExtensions), written from the app's models.
using SQLite;

namespace SQLiteNetExtensions.Attributes;

/// <summary>
/// Marks a property that is kept in the string property named <paramref name="textProperty"/> as JSON text.
/// It is an <see cref="IgnoreAttribute"/>, so sqlite-net makes no column for the property itself.
/// </summary>
[AttributeUsage(AttributeTargets.Property)]
public class TextBlobAttribute(string textProperty) : IgnoreAttribute
{
    public string TextProperty { get; } = textProperty;
}
