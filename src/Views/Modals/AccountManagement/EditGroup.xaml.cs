/*
 * Code-behind for the group editor whose layout is XAML. Invite passes a prompted user name to the
 * view model, and Save sends the group to the account web service, leaving only on success. Leave
 * removes the group through the web service and then from the local store.
 */
using BrideZa.ViewModels.ModalViewModels.AccountManagementViewModels;

namespace BrideZa.Views.Modals.AccountManagement;

/// <summary>
/// A group's details and members, opened by the route "EditGroup?group=&amp;isNew="; Shell hands
/// the query to EditGroupViewModel.
/// </summary>
public partial class EditGroup : ContentPage
{
    private readonly EditGroupViewModel vm;

    public EditGroup()
    {
        InitializeComponent();
        BindingContext = vm = new EditGroupViewModel();
    }

    private async void InviteMember_Clicked(object sender, EventArgs e)
    {
        string user = await DisplayPromptAsync("Invite Member", "Enter the user name to invite.", "Ok", "Cancel");
        // A cancelled prompt returns null, and blank input is ignored the same way, so only a
        // non-blank name reaches the view model.
        if (!string.IsNullOrWhiteSpace(user))
            vm.InviteMember(user);
    }

    private async void Save_Clicked(object sender, EventArgs e)
    {
        var response = await App.AccountWebService.SaveGroup(vm.group);
        // No response and an unsuccessful status are treated alike: an alert is shown and the page
        // stays open with the edits.
        if (response == null || !response.IsSuccessStatusCode)
        {
            await DisplayAlert("Error", "Could not save the group at this time. Please try again later.", "Ok");
            return;
        }
        await Shell.Current.GoToAsync("..");
    }

    private async void LeaveGroup_Clicked(object sender, EventArgs e)
    {
        if (!await DisplayAlert("Leave Group", "Leave " + vm.group.GroupName + "?", "Yes", "No"))
            return;
        await App.AccountWebService.LeaveGroup(vm.group.GUID);
        vm.SqlDataStore.DeleteGroup(vm.group);
        await Shell.Current.GoToAsync("..");
    }
}
