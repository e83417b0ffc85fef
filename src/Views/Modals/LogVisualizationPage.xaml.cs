/*
 * Shows a debug log page bound to a LogVisualizationViewModel. Its button handlers clear the view
 * model's log list, toggle its Paused flag, and switch four app-wide debugging flags on
 * App.ConstantsVar. Each toggle flips the flag and relabels its button with the action the next
 * click will take.
 */
using BrideZa.Models;
using CommunityToolkit.Maui.Views;
using Microsoft.Maui.Controls;
using System.Text.Json;
using BrideZa.ViewModels.ModalViewModels;

namespace BrideZa.Views.Modals;

public partial class LogVisualizationPage : ContentPage
{
    LogVisualizationViewModel vm;
    public LogVisualizationPage()
    {
        InitializeComponent();
        // One statement sets both vm and BindingContext, so the handlers act on the same object
        // the view is bound to.
        BindingContext = vm = new LogVisualizationViewModel();
    }
    protected override void OnDisappearing()
    {
        base.OnDisappearing();
    }
    private void ClearList_Clicked(object sender, EventArgs e)
    {
        vm.LogEntries.Clear();
    }
    private void PauseList_Clicked(object sender, EventArgs e)
    {
        // The label names the next action, so while paused the button reads "UnPause". Text is set
        // only here, so it follows the flag only after the first click.
        if (vm.Paused)
        {
            PauseButton.Text = "Pause";
            vm.Paused = false;
        }
        else
        {
            PauseButton.Text = "UnPause";
            vm.Paused = true;
        }
    }

    private void LocationDebug_Clicked(object sender, EventArgs e)
    {
        // The flag lives on App.ConstantsVar, so the change outlives this page. The return stops
        // the enable branch from undoing the switch, and the three handlers below follow the same
        // pattern.
        if (App.ConstantsVar.LocationDebugging)
        {
            EnableLocationButton.Text = "Enable Location";
            App.ConstantsVar.LocationDebugging = false;
            return;
        }
        EnableLocationButton.Text = "Disable Location";
        App.ConstantsVar.LocationDebugging = true;
    }

    private void ChatDebug_Clicked(object sender, EventArgs e)
    {
        if (App.ConstantsVar.ChatDebugging)
        {
            EnableChatButton.Text = "Enable Chat";
            App.ConstantsVar.ChatDebugging = false;
            return;
        }
        EnableChatButton.Text = "Disable Chat";
        App.ConstantsVar.ChatDebugging = true;
    }

    private void WaypointDebug_Clicked(object sender, EventArgs e)
    {
        if (App.ConstantsVar.WayPointDebugging)
        {
            EnableWaypointButton.Text = "Enable Waypoints";
            App.ConstantsVar.WayPointDebugging = false;
            return;
        }
        EnableWaypointButton.Text = "Disable Waypoints";
        App.ConstantsVar.WayPointDebugging = true;
    }

    private void SentMessagesDebug_Clicked(object sender, EventArgs e)
    {
        if (App.ConstantsVar.SentMessagesDebugging)
        {
            EnableSentButton.Text = "Enable Sent Messages";
            App.ConstantsVar.SentMessagesDebugging = false;
            return;
        }
        EnableSentButton.Text = "Disable Sent Messages";
        App.ConstantsVar.SentMessagesDebugging = true;
    }

}
