/*
 * Handles a join-group button tap by reading the button's Profile, asking for confirmation, and
 * adding that group only on Yes.
 */
using BrideZa.ViewModels;

namespace BrideZa.Views;

public partial class AccountTooling : ContentPage
{
    private async void JoinGroup_Button_Clicked(object sender, EventArgs e)
	{
        // The button's CommandParameter must hold a Profile, or this cast throws.
        var profile = (Profile)((Button)sender).CommandParameter;

        var result = await DisplayAlert("Need more info!",$"Do want to join {profile.GroupName}?", "Yes","No");
        if(result)
            await Tools.AddGroupToUserAccount(profile);
    }
}
