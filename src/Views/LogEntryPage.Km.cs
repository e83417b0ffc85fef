/*
 * Nests a private sealed partial class km within LogEntryPage.
 */
using CommunityToolkit.Mvvm.Messaging;
using SQLite;
using Plugin.SimpleAudioPlayer;

namespace BrideZa.Views;

public partial class LogEntryPage : ContentPage, IQueryAttributable
{
    private sealed partial class km
    {
        /// <summary>
        /// Takes no arguments and sets no state.
        /// </summary>
        public km()
        {
        }
    }
}
