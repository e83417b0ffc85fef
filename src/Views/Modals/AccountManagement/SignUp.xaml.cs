/*
 * Code-behind for a sign-up page that binds a SignUpViewModel and routes each entry's events to
 * its validators. Typing validates a field with false as the second argument, while leaving the
 * field or submitting passes true. Submitting reruns every validator, alerts if IsFormValid is
 * false, and otherwise awaits SignUpAsync, then navigates back one level on success.
 */
using BrideZa.ViewModels;
using System;
using BrideZa.Services;
using Microsoft.Maui.Controls;
using BrideZa.ViewModels.ModalViewModels.AccountManagementViewModels;

namespace BrideZa.Views.Modals.AccountManagement
{
    public partial class SignUp : ContentPage
    {
        SignUpViewModel vm;

        /// <summary>
        /// Set before the first await in Button_Clicked, so a second tap during a submission
        /// returns at once; cleared in finally.
        /// </summary>
        bool signUpClicked = false;

        public SignUp()
        {
            InitializeComponent();
            BindingContext = vm = new SignUpViewModel();
            // KeyboardFlags.None requests a keyboard with no capitalization, spell-check or
            // suggestions for both password fields.
            PasswordEntry.Keyboard = Keyboard.Create(KeyboardFlags.None);
            ConfirmPasswordEntry.Keyboard = Keyboard.Create(KeyboardFlags.None);
        }

        private async void Button_Clicked(object sender, EventArgs e)
        {
            if (signUpClicked)
                return;

            try
            {
                if (signUpClicked == false)
                {
                    signUpClicked = true;                    
                    vm.IsLoading = true;
                    
                    // Every field is revalidated here because the user may never have typed in or
                    // left some of them.
                    vm.ValidateUsername(vm.Username, true);
                    vm.ValidateEmail(vm.Email, true);
                    vm.ValidatePassword(vm.Password);
                    vm.ValidateConfirmPassword();

                    if (!vm.IsFormValid)
                    {
                        await DisplayAlert("Validation Error", "Please fix the validation errors before continuing.", "Ok");
                        // This return still runs the finally block, so the flag and IsLoading are
                        // reset.
                        return;
                    }
                   

                    if (await vm.SignUpAsync())
                    {
                        await Shell.Current.GoToAsync("..");
                    }
                }                
            }
            catch (Exception ex)
            {
                // Any exception from validation, SignUpAsync or navigation ends here with one
                // generic alert.
                await DisplayAlert("Error", "Please check your sign in details and try again.", "Ok");
            }
            finally
            {
                signUpClicked = false;
                vm.IsLoading = false;
            }
        }

        private async void CancelButton_Clicked_1(object sender, EventArgs e)
        {
            await Shell.Current.GoToAsync("..");
        }

        private void UsernameEntry_TextChanged(object sender, TextChangedEventArgs e)
        {
            var entry = sender as Entry;

            if (e.NewTextValue?.Contains(" ") == true)
            {
                // A space anywhere, including a pasted one, restores the previous text.
                entry.Text = e.OldTextValue;
                vm.SetUsernameValidation(false, "Username cannot contain spaces");
                return;
            }

            vm.ValidateUsername(e.NewTextValue, false);
        }

        private void UsernameEntry_Unfocused(object sender, FocusEventArgs e)
        {
            var entry = sender as Entry;
            vm.ValidateUsername(entry.Text, true);
        }

        private void EmailEntry_TextChanged(object sender, TextChangedEventArgs e)
        {
            vm.ValidateEmail(e.NewTextValue, false);
        }

        private void EmailEntry_Unfocused(object sender, FocusEventArgs e)
        {

            var entry = sender as Entry;
            vm.ValidateEmail(entry.Text, true);
        }

        private void PasswordEntry_TextChanged(object sender, TextChangedEventArgs e)
        {
            vm.ValidatePassword(e.NewTextValue);
            // Confirmation is rechecked here because whether it matches depends on the password
            // too.
            vm.ValidateConfirmPassword();
        }

        private void ConfirmPasswordEntry_TextChanged(object sender, TextChangedEventArgs e)
        {
            vm.ValidateConfirmPassword();
        }
    }
}
