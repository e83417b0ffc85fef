/*
 * Gives the page's nested entry context a parameterless constructor that performs no setup.
 */
using Microsoft.Maui.Controls;

namespace BrideZa.Views
{
    public partial class LogEntryPage : ContentPage, IQueryAttributable
    {
        private sealed partial class EntryContext
        {
            public EntryContext()
            {
            }
        }
    }
}
