namespace BrideZa.Views;

public partial class LogEntryPage : ContentPage, IQueryAttributable
{
    private sealed partial class CaptureScope
    {
    }
}
