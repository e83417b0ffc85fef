using CommunityToolkit.Mvvm.Messaging;
using SQLite;
using Plugin.SimpleAudioPlayer;

namespace BrideZa.Views;

public partial class LogEntryPage : ContentPage, IQueryAttributable
{
    /// <summary>
    /// Class constructor
    /// </summary>
    public LogEntryPage()
    {
        // Loads the page's XAML layout; named elements are unset until this call returns.
        this.InitializeComponent();
    }

    private sealed partial class km
    {
        public km()
        {
        }
    }
}
