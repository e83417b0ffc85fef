/*
 * Backs a sign-up form. It holds the username, email and two password entries, works out a
 * message, colour and visibility for each field plus a password strength meter, and registers the
 * account with an Amazon Cognito user pool. Each change to the four input properties recomputes
 * IsFormValid through ValidateForm. The per-field ValidateUsername, ValidateEmail,
 * ValidatePassword and ValidateConfirmPassword methods only update display properties and must be
 * called separately. SignUpAsync reads the same Username, Password and email state and reports its
 * outcome through alerts on the current main page and its boolean result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Amazon;
using Amazon.CognitoIdentityProvider;
using Amazon.CognitoIdentityProvider.Model;
using Amazon.Extensions.CognitoAuthentication;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace BrideZa.ViewModels.ModalViewModels.AccountManagementViewModels
{
    /// <summary>
    /// Relies on BaseViewModel for OnPropertyChanged. Every setter here assigns its field and
    /// raises the notification without comparing old and new values, so assigning the same value
    /// still notifies bindings.
    /// </summary>
    public class SignUpViewModel : BaseViewModel
    {
        /// <summary>
        /// Inputs start as empty strings rather than null; until a setter runs, IsFormValid keeps
        /// its default of false.
        /// </summary>
        private string username = string.Empty;
        private string email = string.Empty;
        private string password = string.Empty;
        private string password2 = string.Empty;
        /// <summary>
        /// True means the password entries are masked; PasswordToggleIcon is derived from it.
        /// </summary>
        private bool hidePassword = true;

        /// <summary>
        /// Display state for the inline validation labels and the strength meter; within this class
        /// it is written only by the Validate methods and the Set...Validation helpers.
        /// </summary>
        private bool _showUsernameValidation;
        private bool _showEmailValidation;
        private bool _showPasswordValidation;
        private bool _showConfirmPasswordValidation;
        private bool _showPasswordStrength;
        private string _usernameValidationMessage = string.Empty;
        private string _emailValidationMessage = string.Empty;
        private string _passwordValidationMessage = string.Empty;
        private string _confirmPasswordValidationMessage = string.Empty;
        private Color _usernameValidationColor = Colors.Gray;
        private Color _emailValidationColor = Colors.Gray;
        private Color _passwordValidationColor = Colors.Gray;
        private Color _confirmPasswordValidationColor = Colors.Gray;
        /// <summary>
        /// A fraction from 0 to 1 for the meter; ValidatePassword only ever assigns 0, 0.3, 0.5,
        /// 0.7 or 1.0.
        /// </summary>
        private double _passwordStrength = 0;
        private Color _passwordStrengthColor = Colors.Red;
        private string _passwordStrengthText = string.Empty;
        private bool _isLoading = false;
        private CognitoUser user;

        public string Username
        {
            get => username;
            set
            {
                username = value;
                OnPropertyChanged(nameof(Username));
                // Only IsFormValid is recomputed here; the username message, colour and visibility
                // change only when ValidateUsername is called.
                ValidateForm();
            }
        }

        public string Email
        {
            get => email;
            set
            {
                email = value;
                OnPropertyChanged(nameof(Email));
                ValidateForm();
            }
        }

        public string Password
        {
            get => password;
            set
            {
                password = value;
                OnPropertyChanged(nameof(Password));
                ValidateForm();
            }
        }

        public string Password2
        {
            get => password2;
            set
            {
                password2 = value;
                OnPropertyChanged(nameof(Password2));
                // Changing either password refreshes the match test inside IsFormValid, but
                // ConfirmPasswordValidationMessage keeps its old text until
                // ValidateConfirmPassword runs.
                ValidateForm();
            }
        }

        public bool HidePassword
        {
            get => hidePassword;
            set
            {
                hidePassword = value;
                OnPropertyChanged(nameof(HidePassword));
                // PasswordToggleIcon has no setter of its own, so its change has to be raised here
                // for the icon binding to refresh.
                OnPropertyChanged(nameof(PasswordToggleIcon));
            }
        }

        public bool IsLoading
        {
            get => _isLoading;
            set
            {
                _isLoading = value;
                OnPropertyChanged(nameof(IsLoading));
                // SignUpButtonText is computed from IsLoading, so its notification is raised
                // alongside it.
                OnPropertyChanged(nameof(SignUpButtonText));
            }
        }

        /// <summary>
        /// An eye while the text is masked and a covered-eyes face while it is visible; the first
        /// string pairs the eye with an emoji variation selector.
        /// </summary>
        public string PasswordToggleIcon => HidePassword ? "👁\uFE0F" : "🙈";

        public string SignUpButtonText => IsLoading ? "Creating Account..." : "Create Account";

        public bool ShowUsernameValidation
        {
            get => _showUsernameValidation;
            set
            {
                _showUsernameValidation = value;
                OnPropertyChanged(nameof(ShowUsernameValidation));
            }
        }

        public bool ShowEmailValidation
        {
            get => _showEmailValidation;
            set
            {
                _showEmailValidation = value;
                OnPropertyChanged(nameof(ShowEmailValidation));
            }
        }

        public bool ShowPasswordValidation
        {
            get => _showPasswordValidation;
            set
            {
                _showPasswordValidation = value;
                OnPropertyChanged(nameof(ShowPasswordValidation));
            }
        }

        public bool ShowConfirmPasswordValidation
        {
            get => _showConfirmPasswordValidation;
            set
            {
                _showConfirmPasswordValidation = value;
                OnPropertyChanged(nameof(ShowConfirmPasswordValidation));
            }
        }

        public bool ShowPasswordStrength
        {
            get => _showPasswordStrength;
            set
            {
                _showPasswordStrength = value;
                OnPropertyChanged(nameof(ShowPasswordStrength));
            }
        }

        public string UsernameValidationMessage
        {
            get => _usernameValidationMessage;
            set
            {
                _usernameValidationMessage = value;
                OnPropertyChanged(nameof(UsernameValidationMessage));
            }
        }

        public string EmailValidationMessage
        {
            get => _emailValidationMessage;
            set
            {
                _emailValidationMessage = value;
                OnPropertyChanged(nameof(EmailValidationMessage));
            }
        }

        public string PasswordValidationMessage
        {
            get => _passwordValidationMessage;
            set
            {
                _passwordValidationMessage = value;
                OnPropertyChanged(nameof(PasswordValidationMessage));
            }
        }

        public string ConfirmPasswordValidationMessage
        {
            get => _confirmPasswordValidationMessage;
            set
            {
                _confirmPasswordValidationMessage = value;
                OnPropertyChanged(nameof(ConfirmPasswordValidationMessage));
            }
        }

        public Color UsernameValidationColor
        {
            get => _usernameValidationColor;
            set
            {
                _usernameValidationColor = value;
                OnPropertyChanged(nameof(UsernameValidationColor));
            }
        }

        public Color EmailValidationColor
        {
            get => _emailValidationColor;
            set
            {
                _emailValidationColor = value;
                OnPropertyChanged(nameof(EmailValidationColor));
            }
        }

        public Color PasswordValidationColor
        {
            get => _passwordValidationColor;
            set
            {
                _passwordValidationColor = value;
                OnPropertyChanged(nameof(PasswordValidationColor));
            }
        }

        public Color ConfirmPasswordValidationColor
        {
            get => _confirmPasswordValidationColor;
            set
            {
                _confirmPasswordValidationColor = value;
                OnPropertyChanged(nameof(ConfirmPasswordValidationColor));
            }
        }

        public double PasswordStrength
        {
            get => _passwordStrength;
            set
            {
                _passwordStrength = value;
                OnPropertyChanged(nameof(PasswordStrength));
            }
        }

        public Color PasswordStrengthColor
        {
            get => _passwordStrengthColor;
            set
            {
                _passwordStrengthColor = value;
                OnPropertyChanged(nameof(PasswordStrengthColor));
            }
        }

        public string PasswordStrengthText
        {
            get => _passwordStrengthText;
            set
            {
                _passwordStrengthText = value;
                OnPropertyChanged(nameof(PasswordStrengthText));
            }
        }

        /// <summary>
        /// Combined result of every ValidateForm check; nothing else in this class assigns it.
        /// </summary>
        private bool _isFormValid;
        public bool IsFormValid
        {
            get => _isFormValid;
            set
            {
                _isFormValid = value;
                OnPropertyChanged(nameof(IsFormValid));
            }
        }

        public SignUpViewModel()
        {

        }

        /// <summary>
        /// Green marks a passing check and red a failing one; visibility is set separately by the
        /// caller through ShowUsernameValidation.
        /// </summary>
        public void SetUsernameValidation(bool isValid, string message)
        {
            UsernameValidationMessage = message;
            UsernameValidationColor = isValid ? Colors.Green : Colors.Red;
        }

        /// <summary>
        /// Rules are checked in order and the first failure wins. For example, "ab" stops at the
        /// length rule, while "a b c" passes length but fails the character pattern. showValidation
        /// only governs the empty and passing cases; a failed rule always shows its message.
        /// </summary>
        public void ValidateUsername(string username, bool showValidation = false)
        {
            if (string.IsNullOrEmpty(username))
            {
                SetUsernameValidation(false, "Username is required");
                ShowUsernameValidation = showValidation;
                return;
            }

            if (username.Length < 3)
            {
                SetUsernameValidation(false, "Username must be at least 3 characters");
                ShowUsernameValidation = true;
                return;
            }

            // Exactly 30 characters is accepted; 31 or more is rejected.
            if (username.Length > 30)
            {
                SetUsernameValidation(false, "Username must be less than 30 characters");
                ShowUsernameValidation = true;
                return;
            }

            // The pattern admits only ASCII letters, digits and underscore, so an accented letter,
            // space or hyphen fails.
            if (!Regex.IsMatch(username, @"^[a-zA-Z0-9_]+$"))
            {
                SetUsernameValidation(false, "Username can only contain letters, numbers, and underscores");
                ShowUsernameValidation = true;
                return;
            }

            SetUsernameValidation(true, "Username looks good!");
            ShowUsernameValidation = showValidation;
        }

        /// <summary>
        /// Follows the same shape as ValidateUsername: empty input and a valid address follow
        /// showValidation, while an invalid address is always shown.
        /// </summary>
        public void ValidateEmail(string email, bool showValidation = false)
        {
            if (string.IsNullOrEmpty(email))
            {
                SetEmailValidation(false, "Email is required");
                ShowEmailValidation = showValidation;
                return;
            }

            if (!IsValidEmail(email))
            {
                SetEmailValidation(false, "Please enter a valid email address");
                ShowEmailValidation = true;
                return;
            }

            SetEmailValidation(true, "Email looks good!");
            ShowEmailValidation = showValidation;
        }

        /// <summary>
        /// Unlike the username and email checks, the password message is only made visible in the
        /// too-short case. The strength meter is visible for any non-empty input.
        /// </summary>
        public void ValidatePassword(string password)
        {
            ShowPasswordStrength = !string.IsNullOrEmpty(password);

            if (string.IsNullOrEmpty(password))
            {
                SetPasswordValidation(false, "Password is required");
                ShowPasswordValidation = false;
                // On empty input only the strength value is reset. The colour and text keep their
                // last values, but ShowPasswordStrength already hides the meter.
                PasswordStrength = 0;
                return;
            }

            if (password.Length < 8)
            {
                SetPasswordValidation(false, "Password must be at least 8 characters long");
                ShowPasswordValidation = true;
                PasswordStrength = 0.3;
                PasswordStrengthColor = Colors.Red;
                PasswordStrengthText = "Too Short";
                return;
            }

            // From here the password has at least 8 characters. The message turns green but stays
            // hidden.
            SetPasswordValidation(true, "Password length is good!");
            ShowPasswordValidation = false;

            // Calculate strength
            if (password.Length >= 12)
            {
                // Tiers depend on length alone: 8–9 characters give 0.5 Fair, 10–11 give 0.7 Good,
                // and 12 or more give 1.0 Strong. An 11-character password therefore lands on
                // Good.
                PasswordStrength = 1.0;
                PasswordStrengthColor = Colors.Green;
                PasswordStrengthText = "Strong";
            }
            else if (password.Length >= 10)
            {
                PasswordStrength = 0.7;
                PasswordStrengthColor = Colors.Orange;
                PasswordStrengthText = "Good";
            }
            else
            {
                PasswordStrength = 0.5;
                PasswordStrengthColor = Colors.Yellow;
                PasswordStrengthText = "Fair";
            }
        }

        /// <summary>
        /// Reads the Password and Password2 properties directly instead of taking an argument. Only
        /// a mismatch is shown; the empty and matching states update the text and colour but keep
        /// the label hidden.
        /// </summary>
        public void ValidateConfirmPassword()
        {

            if (string.IsNullOrEmpty(Password2))
            {
                SetConfirmPasswordValidation(false, "Please confirm your password");
                ShowConfirmPasswordValidation = false;
                return;
            }

            // The comparison is ordinal and case-sensitive, so "Secret1" and "secret1" count as
            // different.
            if (Password != Password2)
            {
                SetConfirmPasswordValidation(false, "Passwords do not match");
                ShowConfirmPasswordValidation = true;
                return;
            }

            SetConfirmPasswordValidation(true, "Passwords match!");
            ShowConfirmPasswordValidation = false;
        }

        /// <summary>
        /// Recomputes the whole flag from current values on every input change. Only a minimum
        /// username length of 3 is tested here, not the character pattern or the 30-character
        /// limit. The password needs 8 characters and equality with Password2; its strength tier
        /// plays no part.
        /// </summary>
        private void ValidateForm()
        {
            // The null and empty tests come first, so short-circuiting stops before
            // Password.Length or Username.Length could be read on a null value.
            IsFormValid = !string.IsNullOrEmpty(Username) &&
                         !string.IsNullOrEmpty(Email) &&
                         !string.IsNullOrEmpty(Password) &&
                         !string.IsNullOrEmpty(Password2) &&
                         IsValidEmail(Email) &&
                         Password.Length >= 8 &&
                         Password == Password2 &&
                         Username.Length >= 3;
        }

        #region Helper Methods

        private void SetEmailValidation(bool isValid, string message)
        {
            EmailValidationMessage = message;
            EmailValidationColor = isValid ? Colors.Green : Colors.Red;
        }

        private void SetPasswordValidation(bool isValid, string message)
        {
            PasswordValidationMessage = message;
            PasswordValidationColor = isValid ? Colors.Green : Colors.Red;
        }

        private void SetConfirmPasswordValidation(bool isValid, string message)
        {
            ConfirmPasswordValidationMessage = message;
            ConfirmPasswordValidationColor = isValid ? Colors.Green : Colors.Red;
        }

        private bool IsValidEmail(string email)
        {
            string trimmedEmail = email?.Trim();
            if (string.IsNullOrEmpty(trimmedEmail) || trimmedEmail.EndsWith("."))
            {
                return false;
            }
            // MailAddress throws on text it cannot parse; every exception is caught and treated as
            // invalid.
            try
            {
                var addr = new System.Net.Mail.MailAddress(email);
                return addr.Address == trimmedEmail;
            }
            catch
            {
                return false;
            }
        }
        #endregion

        /// <summary>
        /// Creates a Cognito user from Username, Password and the email field, and returns true
        /// only when the pool's SignUpAsync completes without throwing. A new client and user pool
        /// object are built on each call, using App.GlobalAWSService credentials, the pool id,
        /// client id and client secret from App.ConstantsVar, and the US West 2 region. It neither
        /// sets IsLoading nor checks IsFormValid itself.
        /// </summary>
        public async Task<bool> SignUpAsync()
        {
            const string CONFIRM_EMAIL = "Confirm Email";
            const string CONFIRM_EMAIL_MESSAGE = $"Before logging in. Please open the link sent to your email to confirm your account.";
            var provider = new AmazonCognitoIdentityProviderClient(App.GlobalAWSService.getCredentials(), RegionEndpoint.USWest2);

            var userPool = new CognitoUserPool(App.ConstantsVar.userPoolID, App.ConstantsVar.clientID, provider, App.ConstantsVar.clientSecret);

            var clientMetadata = new Dictionary<String, String>();
            // custom:PurchaseType starts as "None" for every new account. The email attribute
            // comes from the backing field, which holds the same value as Email.
            var userAttrs = new Dictionary<String, String>
            {
                { "custom:PurchaseType", "None" },
                { "email", email },
            };

            // The two recognised Cognito exceptions are only recorded here; their alerts are shown
            // by the switch after the try block.
            Exception ex = null;
            int type = 0; // 0 = no exception, 1 = UsernameExists, 2 = InvalidParameter
            try
            {
                await userPool.SignUpAsync(Username, Password, userAttrs, clientMetadata);
            }
            catch (UsernameExistsException e)
            {
                ex = e;
                type = 1;
            }
            catch (InvalidParameterException e)
            {
                ex = e;
                type = 2;
            }
            catch (Exception ex2)
            {
                // Any other failure is classified by searching the exception's full text for
                // "Email Exists". The alert is started without being awaited, so false returns
                // while it is still open.
                if (ex2.ToString().Contains("Email Exists"))
                {
                    var _ = Application.Current.MainPage.DisplayAlert("Error", "Email address exists.", "Ok");
                } else
                {
                    var _ = Application.Current.MainPage.DisplayAlert("Error", "Unknown error.", "Ok");
                }
                return false;
            }

            // Types 1 and 2 await their alerts before returning false, so the caller resumes only
            // after the user dismisses them.
            switch (type)
            {
                case 1:
                    await Application.Current.MainPage.DisplayAlert("Error", "Username Exists. Please choose another. Or sign into your account.", "Ok");
                    return false;
                case 2:
                    var exception = (InvalidParameterException)ex;
                    // Every InvalidParameterException from Cognito gets this single message,
                    // whatever parameter was rejected.
                    await Application.Current.MainPage.DisplayAlert("Error", "Email exists or is invalid.", "Ok");
                    return false;
                default:
                    // On success the alert is not awaited, so true reaches the caller while the
                    // message telling the user to confirm through the emailed link is still
                    // showing.
                    var _ = Application.Current.MainPage.DisplayAlert(CONFIRM_EMAIL, CONFIRM_EMAIL_MESSAGE, "Ok");
                    return true;
            }
        }
    }
}
