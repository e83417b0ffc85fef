using Amazon.CognitoIdentityProvider.Model;
using BrideZa.ViewModels.ModalViewModels.AccountManagementViewModels;

namespace BrideZa.Views.Modals.AccountManagement;

public partial class SignIn : ContentPage
{
    /// <summary>
    /// Assigned once in the constructor and also set as BindingContext, so the XAML bindings
    /// (IsLoading, IsNotLoading, Username, Password) and these handlers read the same instance.
    /// </summary>
    private SignInViewModel vm;

    public SignIn()
    {
        InitializeComponent();

        BindingContext = vm = new SignInViewModel();
    }

    private async void SignIn_Button_Clicked(object sender, EventArgs e)
    {
        // Prevent multiple clicks while loading
        if (vm.IsLoading)
            return;

        // Everything inside this try runs under the finally below, so IsLoading is cleared on
        // every path, including the empty-field early return and a failed sign-in.
        try
        {
            // Check if username or password is empty before proceeding
            if (string.IsNullOrEmpty(vm.Username) || string.IsNullOrEmpty(vm.Password))
            {
                await DisplayAlert("Error", "Username and password field cannot be empty.\n\nPlease fill in your username and password.", "Ok");
                return;
            }

            // Show loading indicator
            vm.IsLoading = true;

            // Attempt to sign in with provided credentials
            if (await vm.SignInAsync())
            {
                // Retrieve user information from the server
                var userRoot = await App.AccountWebService.SaveUserInfo();

                // Attempt to update vessel name if it's set to "N/A"
                try
                {
                    // Only the literal "N/A" triggers the prompt; an empty or null vessel name is
                    // left as is.
                    if (userRoot.User.Vessel == "N/A")
                    {
                        var newVessel = await DisplayPromptAsync("Update Vessel", "Please enter the name of your vessel that will be displayed to potential group members.", "OK", "Cancel");
                        if (!string.IsNullOrWhiteSpace(newVessel))
                        {
                            // The local setting is saved before the server call, so a failed
                            // UpdateVessel still leaves the new name stored on the device.
                            App.AppSettings.VesselName = newVessel;
                            vm.SqlDataStore.UpdateSetting(App.AppSettings);

                            bool isSuccess = await App.AccountWebService.UpdateVessel(newVessel);
                            if (!isSuccess)
                            {
                                await DisplayAlert("Error", "Failed to update vessel name. Please try again later.", "Ok");
                            }
                        }
                    }
                }
                catch (Exception)
                {
                    // NOOP: Handle exceptions if vessel update fails
                }

                // Fetch user data and start location sharing
                await App.AccountWebService.GetUser();
                // Runs after GetUser has completed, and is reached even when the vessel step
                // threw, since that step swallows its own exceptions.
                App.StartLocationShare();

                // Navigate back after successful sign-in
                await Shell.Current.GoToAsync("..");
            }
        }
        catch (PasswordResetRequiredException)
        {
            // Handle case where password reset is required
            ResetProcessRequired();
        }
        catch (Exception ex)
        {
            // Handle general sign-in errors
            await DisplayAlert("Error", "An error occurred during sign in. Please try again.", "Ok");
        }
        finally
        {
            // Hide loading indicator
            vm.IsLoading = false;
        }
    }

    // Handles the cancel button click event
    private async void CancelButton_Clicked(object sender, EventArgs e)
    {
        // Prevents the operation if loading is in progress
        if (vm.IsLoading)
            return;

        // Navigates back to the previous page
        await Shell.Current.GoToAsync("..");
    }

    // Handles the sign-up button click event
    private async void SignUp_Clicked(object sender, EventArgs e)
    {
        // Prevents the operation if loading is in progress
        if (vm.IsLoading)
            return;

        // Navigates to the sign-up page
        await Shell.Current.GoToAsync($"./SignUp");
    }

    // Handles the requirement of resetting the password
    private async void ResetProcessRequired()
    {
        // Declared async void because it is called without await from SignIn_Button_Clicked and
        // ForgotPW_Clicked; exceptions thrown here are not caught by those callers' try blocks.
        string resetCode;

        // Prompt for the reset code if the reset process is required
        resetCode = await DisplayPromptAsync("Forgot Password", "Check your email for your reset code.\n\nIf you don't receive your code in a few minutes please check your spam folder.", "Ok", "Cancel");

        // Exit if the user cancels the operation
        if (string.IsNullOrEmpty(resetCode))
            return;

        // Prompt for a new password, asking again while it is too short
        string newPassword;
        // The length check is repeated four times rather than looped, so at most five entries are
        // taken; the fifth is sent to ForgotPasswordConfirm without a length check.
        newPassword = await DisplayPromptAsync("New Password", "Please enter a new password", "Ok", "Cancel");
        // Ensure the new password is valid
        if (string.IsNullOrEmpty(newPassword))
            return;

        // Eight characters is the minimum the prompts ask for; a seven-character entry such as
        // "abc1234" triggers another prompt.
        if (newPassword.Length < 8)
        {
            await DisplayAlert("Password too short", "Please ensure your new password is at least eight characters long.", "Ok");
            newPassword = await DisplayPromptAsync("New Password", "Please enter a new password", "Ok", "Cancel");
            if (string.IsNullOrEmpty(newPassword))
                return;
        }
        if (newPassword.Length < 8)
        {
            await DisplayAlert("Password too short", "Please ensure your new password is at least eight characters long.", "Ok");
            newPassword = await DisplayPromptAsync("New Password", "Please enter a new password", "Ok", "Cancel");
            if (string.IsNullOrEmpty(newPassword))
                return;
        }
        if (newPassword.Length < 8)
        {
            await DisplayAlert("Password too short", "Please ensure your new password is at least eight characters long.", "Ok");
            newPassword = await DisplayPromptAsync("New Password", "Please enter a new password", "Ok", "Cancel");
            if (string.IsNullOrEmpty(newPassword))
                return;
        }
        if (newPassword.Length < 8)
        {
            // This last message tells the user to restart with a new code, yet a new password is
            // still read and submitted with the current code.
            await DisplayAlert("ERROR", "Please ensure your new password is at least eight characters long and restart this process with a new code.", "Ok");
            newPassword = await DisplayPromptAsync("New Password", "Please enter a new password", "Ok", "Cancel");
            if (string.IsNullOrEmpty(newPassword))
                return;
        }

        // Attempt to confirm the password reset using the reset code and new password
        string result = await vm.ForgotPasswordConfirm(resetCode, newPassword);

        // Notify the user of success or failure
        if (result == "success")
        {
            // Not awaited, so the method returns while the alert is still open.
            DisplayAlert("Reset Success", "Password successfully reset. Please sign in.", "Ok");
        }
        else
        {
            // Shows whatever text ForgotPasswordConfirm returned other than "success" directly to
            // the user.
            DisplayAlert("Failure", result, "Ok");
        }
    }

    // Handles the forgot password button click event
    private async void ForgotPW_Clicked(object sender, EventArgs e)
    {
        // Prevents the operation if loading is in progress
        if (vm.IsLoading)
            return;

        // Check if the username field is empty
        if (string.IsNullOrEmpty(vm.Username))
        {
            // The reset request is keyed on the username field alone, so the password field may
            // stay empty.
            await DisplayAlert("Error", "Username field cannot be empty.\n\nPlease fill in your username or email to initiate a forgot password request.", "Ok");
            return;
        }

        // Attempt to initiate the forgot password process
        if (await vm.ForgotPassword())
        {
            // Not awaited, so this handler returns as soon as the first prompt opens; IsLoading is
            // never set during the reset flow.
            ResetProcessRequired();
        }
        else
        {
            await DisplayAlert("Forgot Password", "Failed to initiate password reset. Please try again later.", "Ok");
        }
    }
}
