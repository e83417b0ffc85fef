/*
 * Shows the stored track lines from the SQLite datastore; when opened in selection mode, tapping a
 * line sends its GUID via MessagingCenter under "GetTrackLine" and navigates back, while deleting
 * a line reloads the list.
 */
using BrideZa.Models;
using BrideZa.Services;

namespace BrideZa.Views.Modals;

public partial class TrackLinesList : ContentPage
{
  public bool SelectingTrackLine = false;
  public ISQLiteDatastore SqlDataStore { get; } = Application.Current.Handler.MauiContext.Services.GetService<ISQLiteDatastore>();

  public TrackLinesList(bool selectingTrackLine = false)
  {
    InitializeComponent();
    SelectingTrackLine = selectingTrackLine;
    LoadTrackLines();
  }

  private async void LoadTrackLines()
  {
    // Each load builds a new collection and replaces ItemsSource, so the view always mirrors the
    // store.
    var trackLines = new System.Collections.ObjectModel.ObservableCollection<TrackLines>(await SqlDataStore.GetTrackLines());
    CollectionViewList.ItemsSource = trackLines;
  }

  private async void TrackLine_Tapped(object sender, EventArgs e)
  {
    if (SelectingTrackLine)
    {
      var trackLine = (TrackLines)((TappedEventArgs)e).Parameter;
      if (trackLine != null) MessagingCenter.Send(this, "GetTrackLine", trackLine.GUID);
      // Navigation back happens in selection mode even when no track line was tapped.
      await Shell.Current.GoToAsync("..");
    }
  }

  void Delete_Clicked(object sender, EventArgs e)
  {
    var trackLine = (TrackLines)((MenuItem)sender).CommandParameter;
    SqlDataStore.DeleteTrackLine(trackLine);
    LoadTrackLines();
  }
}
