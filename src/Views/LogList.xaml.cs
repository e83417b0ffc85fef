using BrideZa.ViewModels;
using BrideZa.Models;

namespace BrideZa.Views;

public partial class LogList : ContentPage
{
    private LogListViewModel vm;
    private IEnumerable<LogEntry> logs;
    private string SearchString = "";

    public LogList()
	{
		InitializeComponent();
        BindingContext = vm = new LogListViewModel();
    }

    protected override void OnAppearing()
    { 
	    base.OnAppearing();
        LoadLogs();
    }

    private async void LoadLogs(string searchString=null)
    {
        logs = await vm.LoadLogs(searchString);
        LogsListView.ItemsSource = logs;
    }

    async void CreateNewLog(object sender, EventArgs e)
    {
        var serializedLog = System.Text.Json.JsonSerializer.Serialize(new LogEntry{Name="New Log"});


        // The new entry goes to the page as escaped JSON in the query string, with isNew marking it
        // unsaved.
        await Shell.Current.GoToAsync($"./LogEntryPage?logEntry={Uri.EscapeDataString(serializedLog)}&isNew={true}");
    }

    private void SearchField_TextChanged(object sender, TextChangedEventArgs e)
    {
        SearchString = e.NewTextValue;
        LoadLogs(SearchString);
    }

    private void RefreshView_Refreshing(object sender, EventArgs e)
    {
        // Pull-to-refresh reloads with no search string, even when the search field still holds
        // text.
        LoadLogs();
    }

    private void ToolbarItem_Clicked(object sender, EventArgs e)
    {
        vm.SaveCSV(logs.ToList());
     }

    private async void LoadAnalyticsClicked(object sender, EventArgs e)
    {
        // The analytics page reads the currently shown list from this static property, not from
        // the route query.
        App.LogAnalyticsData=System.Text.Json.JsonSerializer.Serialize(logs.ToList());

        await Shell.Current.GoToAsync($"./LogAnalyticsPage");
    }

    private void TapGestureRecognizer_Tapped(object sender, EventArgs e)
    {
    }

    private async void DeleteCatch_Invoked(object sender, EventArgs e)
    {
        // The swipe item's CommandParameter is bound to the row itself, so the cast yields that
        // row's LogEntry.
        LogEntry logC = (LogEntry)((SwipeItem)sender).CommandParameter;
        await vm.SqlDataStore.DeleteLogEntry(logC);
        // Reload with the current search text (once the delete is done, so the row is gone) so
        // the list stays filtered after a delete.
        LoadLogs(SearchString);
    }

    private void UploadLogs_Clicked(object sender, EventArgs e)
    {
        App.GlobalAWSService.UploadLogEntry(logs);
    }
}
