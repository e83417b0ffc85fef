using Plugin.SimpleAudioPlayer;
using UnitsNet;

namespace BrideZa.Views;

/// <summary>
/// Page for the log entry
/// </summary>
public partial class LogEntryPage : ContentPage, IQueryAttributable
{
}
