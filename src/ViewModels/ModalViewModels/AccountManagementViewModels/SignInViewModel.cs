/*
 * Backs the sign-in screen: it holds the bound username, password, visibility and loading state,
 * and fills them from saved settings and secure storage as soon as it is constructed. SignInAsync
 * authenticates against a Cognito user pool with SRP and answers new-password and SMS MFA
 * challenges through prompts. It then writes the session tokens to SecureStorage and
 * App.AppSettings, applies user attributes such as the prepaid expiry, saves the settings and
 * starts location sharing. ForgotPassword and ForgotPasswordConfirm drive the reset-code flow.
 * Each of these methods replaces the shared user field, and settings stays null until the
 * constructor's unawaited LoadSettings finishes.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Input;

using Amazon;
using Amazon.CognitoIdentityProvider;
using Amazon.CognitoIdentityProvider.Model;
using Amazon.Extensions.CognitoAuthentication;
using Amazon.Runtime;

using Microsoft.Maui.Storage;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Primitives;

using BrideZa.Views;
using BrideZa.Models;
using BrideZa.ViewModels;
using BrideZa.ViewModels.ModalViewModels.AccountManagementViewModels;
using Shiny.Locations;




namespace BrideZa.ViewModels.ModalViewModels.AccountManagementViewModels
{
    public class SignInViewModel : BaseViewModel
    {
        private bool isLoading;
        private bool hidePassword = true;
        private string password;
        private string username;
        private string email;
        /// <summary>
        /// Each SignInAsync, ForgotPassword and ForgotPasswordConfirm call replaces this.
        /// RefreshSignIn replaces it only when a non-null user comes back. SignInAsync reads its
        /// SessionTokens after authentication succeeds.
        /// </summary>
        private CognitoUser user;
        /// <summary>
        /// Holds the settings row loaded by LoadSettings. It is null until that async load
        /// completes, which is why the SavePassword accessors check for null.
        /// </summary>
        private Settings _settings;
        private bool _ForgotPasswordEnabled;

        /// <summary>
        /// HidePassword and ShowPassword are two views of the single hidePassword field. Each
        /// setter raises change notifications for both properties and for ShowPasswordIcon, so
        /// every binding updates together.
        /// </summary>
        public bool HidePassword
        {
            get => hidePassword;
            set
            {
                hidePassword = value;
                OnPropertyChanged(nameof(HidePassword));
                OnPropertyChanged(nameof(ShowPassword));
                OnPropertyChanged(nameof(ShowPasswordIcon));
            }
        }

        public bool ShowPassword
        {
            get => !hidePassword;
            set
            {
                hidePassword = !value;
                OnPropertyChanged(nameof(ShowPassword));
                OnPropertyChanged(nameof(HidePassword));
                OnPropertyChanged(nameof(ShowPasswordIcon));
            }
        }

        /// <summary>
        /// IsNotLoading is computed from this value, so this setter also raises its change
        /// notification.
        /// </summary>
        public bool IsLoading
        {
            get => isLoading;
            set
            {
                isLoading = value;
                OnPropertyChanged(nameof(IsLoading));
                OnPropertyChanged(nameof(IsNotLoading));
            }
        }

        public bool IsNotLoading => !IsLoading;

        /// <summary>
        /// Follows ShowPassword: visible text gives "eye_open.png" and hidden text gives
        /// "eye_closed.png". It has no backing field and is refreshed only by the notifications
        /// raised from the two visibility setters.
        /// </summary>
        public string ShowPasswordIcon
        {
            get
            {
                if(ShowPassword)
                    return "eye_open.png";
                else
                    return "eye_closed.png";
            }
        }

        public ICommand TogglePasswordVisibilityCommand { get; }

        public string Password
        {
            get { return password; }
            set
            {
                password = value;
                OnPropertyChanged(nameof(Password));
            }
        }

        public string Username
        {
            get { return username; }
            set
            {
                username = value;
                OnPropertyChanged(nameof(Username));
            }
        }

        public string Email
        {
            get { return email; }
            set
            {
                email = value;
                OnPropertyChanged(nameof(Email));
            }
        }

        public Settings settings
        {
            get => _settings;
            set
            {
                _settings = value;
                OnPropertyChanged(nameof(settings));
            }
        }

        /// <summary>
        /// Reads false while settings is still null. The setter ignores writes in that state and
        /// when the value is unchanged, so only a real toggle notifies the UI and starts a database
        /// write.
        /// </summary>
        public bool SavePassword
        {
            get => settings?.SavePassword ?? false;
            set
            {
                if(settings != null && settings.SavePassword != value)
                {
                    settings.SavePassword = value;
                    OnPropertyChanged(nameof(SavePassword));
                    // Save to database immediately when user toggles the switch
                    _ = SavePasswordSettingAsync(value);
                }
            }
        }

        public bool ForgotPasswordEnabled
        {
            get => _ForgotPasswordEnabled;
            set
            {
                _ForgotPasswordEnabled = value;
                OnPropertyChanged(nameof(ForgotPasswordEnabled));
            }
        }

        /// <summary>
        /// LoadSettings is async void and is not awaited, so the constructor returns before
        /// settings, Username and Password are filled. Those values reach the view later through
        /// property-change notifications.
        /// </summary>
        public SignInViewModel()
        {

            TogglePasswordVisibilityCommand = new Command(() =>
            {
                ShowPassword = !ShowPassword;
            });

            LoadSettings();
        }

        public async void LoadSettings()
        {
            // Always loads the settings row with id 1.
            settings = await SqlDataStore.GetSetting(1);
            
            // Initialize settings if null
            if(settings == null)
            {
                // A fresh Settings with SavePassword off is created and written back. The rest of
                // this method and the SavePassword accessors then work with a non-null object.
                settings = new Settings { SavePassword = false };
                await SqlDataStore.UpdateSetting(settings);
            }
            
            // Load SavePassword state
            OnPropertyChanged(nameof(SavePassword));
            
            // Load username
            if(!String.IsNullOrEmpty(settings?.Username))
            {
                // Username precedence: the name stored in settings wins. Otherwise the
                // "user_UserID" key that SignInAsync writes to SecureStorage is used. If neither
                // has a value, Username stays unset.
                Username = settings.Username;
            }
            else
            {
                string username_id = await Microsoft.Maui.Storage.SecureStorage.GetAsync("user_UserID");
                if(!string.IsNullOrEmpty(username_id))
                {
                    Username = username_id;
                }
            }
            
            // Load password only if SavePassword is enabled
            if(settings?.SavePassword == true)
            {
                // Reads the key SignInAsync writes when remember-me is on. It holds an empty
                // string when remember-me was off at sign-in, or after SavePasswordSettingAsync
                // cleared it.
                var LocalPassword = await Microsoft.Maui.Storage.SecureStorage.GetAsync("user.Password");

                if(!string.IsNullOrEmpty(LocalPassword))
                {
                    Password = LocalPassword;
                }
            }
            else
            {
                // Clear password field if SavePassword is false
                Password = string.Empty;
            }
        }

        /// <summary>
        /// Copies the flag into both the local settings and App.AppSettings, then persists one of
        /// them. When the flag is turned off, it also overwrites the stored password with an empty
        /// string and blanks the bound field, so LoadSettings will not restore it.
        /// </summary>
        private async Task SavePasswordSettingAsync(bool savePassword)
        {
            try
            {
                if(settings != null)
                {
                    settings.SavePassword = savePassword;
                }
                if(App.AppSettings != null)
                {
                    App.AppSettings.SavePassword = savePassword;
                }
                // The local settings take precedence. App.AppSettings is written here only when
                // settings is null.
                await SqlDataStore.UpdateSetting(settings ?? App.AppSettings);
                
                // If SavePassword is disabled, clear the stored password
                if(!savePassword)
                {
                    await SecureStorage.SetAsync("user.Password", string.Empty);
                    Password = string.Empty; // Clear from UI too
                }
            }
            catch(Exception)
            {
            }
        }

        /// <summary>
        /// Returns true only after authentication, token storage, attribute handling and the
        /// settings save all succeed. The expected Cognito failures each show an alert or return
        /// false directly, and anything else reaches the outer catch.
        /// </summary>
        public async Task<bool> SignInAsync()
        {
            IsLoading = true;
            try
            {
                // Stays "N/A" unless the user's attributes include "sub", and is stored under that
                // value if the attribute is absent.
                var UserSub = "N/A";

                // A new client, pool and user are built on every call from the app's AWS
                // credentials and the ConstantsVar pool and client values, always in us-west-2.
                IAmazonCognitoIdentityProvider provider = new AmazonCognitoIdentityProviderClient(App.GlobalAWSService.getCredentials(),RegionEndpoint.USWest2);
                CognitoUserPool userPool = new CognitoUserPool(App.ConstantsVar.userPoolID, App.ConstantsVar.clientID, provider, App.ConstantsVar.clientSecret);
                user = new CognitoUser(Username,App.ConstantsVar.clientID,userPool,provider,App.ConstantsVar.clientSecret);
            
                // SRP authentication proves the password through a challenge-response exchange
                // rather than sending it in the request.
                InitiateSrpAuthRequest authRequest = new InitiateSrpAuthRequest()
                {
                    Password = Password
                };

                try 
                {
                    AuthFlowResponse authResponse = await user.StartWithSrpAuthAsync(authRequest).ConfigureAwait(false);

                    // Each pass answers one challenge and loops until tokens arrive. For example,
                    // NEW_PASSWORD_REQUIRED followed by SMS_MFA gives two prompts and two
                    // responses before AuthenticationResult is set.
                    while (authResponse.AuthenticationResult == null)
                    {
                        if (authResponse.ChallengeName == ChallengeNameType.NEW_PASSWORD_REQUIRED)
                        {
                            // The earlier ConfigureAwait(false) can resume this code off the UI
                            // thread, so the prompt is marshalled to the main thread. A cancelled
                            // prompt passes a null password to Cognito.
                            var NewPassword = await MainThread.InvokeOnMainThreadAsync(() => Application.Current.MainPage.DisplayPromptAsync("Password Reset", "Password change is required to sign in. \n\nPlease enter a new password that is at least 8 characters long."));

                            authResponse = await user.RespondToNewPasswordRequiredAsync(new RespondToNewPasswordRequiredRequest() 
                            { 
                                SessionID = authResponse.SessionID,
                                NewPassword = NewPassword
                            });
                        }
                        else if (authResponse.ChallengeName == ChallengeNameType.SMS_MFA)
                        {
                            var VerificationCode = await MainThread.InvokeOnMainThreadAsync(() => Application.Current.MainPage.DisplayPromptAsync("MFA Code", "MFA code is required to sign in. \n\nPlease enter the MFA Code sent to your device."));

                            authResponse = await user.RespondToSmsMfaAuthAsync(new RespondToSmsMfaRequest()
                            {
                                SessionID = authResponse.SessionID,
                                MfaCode = VerificationCode
                            }).ConfigureAwait(false);
                        }
                        else
                        {
                            // Any other challenge leaves the loop with AuthenticationResult still
                            // null.
                            break;
                        }
                    }

                    // After such a break, this dereference throws. The exception is not one of the
                    // specific types below, so the generic handler returns false without an alert.
                    var accessToken = authResponse.AuthenticationResult.AccessToken;

                    user.GetCognitoAWSCredentials("us-west-2:00000000-0000-0000-0000-000000000000", RegionEndpoint.USWest2);

                    // Fetches the user's attributes only to pick up the "sub" value.
                    var attributeResponse = await user.GetUserDetailsAsync();
            
                    foreach (var attribute in attributeResponse.UserAttributes)
                    {
                        if(attribute.Name == "sub")
                        {
                            UserSub = attribute.Value;
                        }
                    }
                }
                catch (PasswordResetRequiredException)
                {     
                    // Rethrowing skips the other handlers here and lands in the outermost catch.
                    // That catch shows the generic sign-in failure alert and returns false.
                    IsLoading = false;
                    throw;
                }
                catch (NotAuthorizedException)
                {
                    // The alert is queued on the main thread without waiting, so the method
                    // returns false while the alert is still showing.
                    MainThread.BeginInvokeOnMainThread(async () =>
                    {
                        await Application.Current.MainPage.DisplayAlert("Error","Authentication Failed", "Ok");
                    });
                    IsLoading = false;
                    return false;
                }
                catch (UserNotConfirmedException)
                {
                    // The question is asked after the method has already returned false. Choosing
                    // Yes resends the confirmation code for the user object built in this call.
                    MainThread.BeginInvokeOnMainThread(async () =>
                    {
                        if(await Application.Current.MainPage.DisplayAlert("Account not confirmed", "Please confirm your account via the link sent to your email during sign up.\n\nWould you like to resend the confirmation email?", "Yes", "No"))
                        {
                            await user.ResendConfirmationCodeAsync();
                        }
                    });
                    IsLoading = false;
                    return false;

                }
                catch (TooManyFailedAttemptsException)
                {
                    // Unlike the other handlers, this alert is awaited, so the method returns only
                    // after the user dismisses it.
                    await Application.Current.MainPage.DisplayAlert("Error","Too many failed attempts. Please try again later.", "Ok");
                    IsLoading = false;
                    return false;
                }
                catch (Exception ex)
                {
                    // Unknown exception
                    IsLoading = false;
                    // Any other authentication failure returns false without telling the user.
                    return false;
                }

                try
                {
                
                    // Token times are stored as DateTime tick counts converted to strings. The
                    // same values are mirrored into App.AppSettings below.
                    await Microsoft.Maui.Storage.SecureStorage.SetAsync("user_refresh_token", user.SessionTokens.RefreshToken);
                    await Microsoft.Maui.Storage.SecureStorage.SetAsync("user_token", user.SessionTokens.AccessToken);
                    await Microsoft.Maui.Storage.SecureStorage.SetAsync("user_token_issuedtime", user.SessionTokens.IssuedTime.Ticks.ToString());
                    await Microsoft.Maui.Storage.SecureStorage.SetAsync("user_token_expiration", user.SessionTokens.ExpirationTime.Ticks.ToString());
                    await Microsoft.Maui.Storage.SecureStorage.SetAsync("user.SessionTokens.IdToken", user.SessionTokens.IdToken);
                    await Microsoft.Maui.Storage.SecureStorage.SetAsync("user_UserID", user.UserID);
                    await Microsoft.Maui.Storage.SecureStorage.SetAsync("user_sub", UserSub);
                    await Microsoft.Maui.Storage.SecureStorage.SetAsync("username", user.Username);

                    // These App.AppSettings values are persisted only by the UpdateSetting call
                    // after the attribute loop, so a failure between here and there leaves them in
                    // memory only.
                    App.AppSettings.user_refresh_token = user.SessionTokens.RefreshToken;
                    App.AppSettings.user_token = user.SessionTokens.AccessToken;
                    App.AppSettings.user_token_issuedtime = user.SessionTokens.IssuedTime.Ticks.ToString();
                    App.AppSettings.user_token_expiration = user.SessionTokens.ExpirationTime.Ticks.ToString();
                    App.AppSettings.IdToken = user.SessionTokens.IdToken;
                    App.AppSettings.user_UserID = user.UserID;
                    App.AppSettings.user_sub = UserSub;
                    App.AppSettings.username_secure = user.Username;
                    // Writing the name into settings as well means the next LoadSettings fills
                    // Username from settings first.
                    App.AppSettings.Username = settings.Username = user.Username;
                    App.AppSettings.UserSub = settings.UserSub = UserSub;

                    // Remember-me decides whether the plain password is kept in SecureStorage.
                    // When it is off, an empty string overwrites any earlier value.
                    var rememberMe = SavePassword;
                    App.AppSettings.SavePassword = rememberMe;
                    if(rememberMe)
                    {
                        await SecureStorage.SetAsync("user.Password", Password);
                    }
                    else
                    {
                        await SecureStorage.SetAsync("user.Password", String.Empty);
                    }
               
                    App.AccountWebService.SaveUserInfo();
                }
                catch(Exception ex)
                {
                    // Any storage failure is logged with the full exception text. The alert below
                    // is started without awaiting, and sign-in reports failure.
                    App.ApplicationLogHandler?.Invoke(this, new ApplicationLogEntry()
                    {
                        Message = ex.ToString(),
                        Name = "Failed to connect websocket",
                    });
                    _ = Application.Current.MainPage.DisplayAlert("Error","Unable to securely store credentials. Please check device app permissions.", "Ok");
                    IsLoading = false;
                    return false;
                }

                // A second attribute fetch, this time used for purchase, email and prepaid-expiry
                // handling.
                var userDetailResponse = await user.GetUserDetailsAsync();

                foreach (var keyValue in userDetailResponse.UserAttributes)
                {
                    // "BrideZaYear" rewrites the stored user id and "PrePaid" stores a "true"
                    // flag. Other values are ignored.
                    if(keyValue.Name == "custom:PurchaseType")
                    {
                        if(keyValue.Value == "BrideZaYear")
                        {
                            await Microsoft.Maui.Storage.SecureStorage.SetAsync("user_UserID", user.UserID);
                        }
                        else if(keyValue.Value == "PrePaid")
                        {
                            await Microsoft.Maui.Storage.SecureStorage.SetAsync("PrePaid", "true");
                        }
                        
                    }
                    else if(keyValue.Name == "sub")
                    {
                        // The same sub value is also kept under a separate "user_subID" key.
                        await Microsoft.Maui.Storage.SecureStorage.SetAsync("user_subID", keyValue.Value);
                        
                    }
                    else if(keyValue.Name == "Email" || keyValue.Name == "email")
                    {
                        App.AppSettings.Email = keyValue.Value;
                    }
                    else if(keyValue.Name == "custom:UnlockedToTicks")
                    {
                        // The raw string is stored first. It is then parsed as a DateTime tick
                        // count, and a non-numeric value throws into the outer catch, making the
                        // whole sign-in return false.
                        await Microsoft.Maui.Storage.SecureStorage.SetAsync("PrePaidTillTicks", keyValue.Value);
                    
                        var UnixTimeStampParse = long.Parse(keyValue.Value);
                        var datetime = new DateTime(UnixTimeStampParse);
                
                        // Only a future expiry marks the prepaid subscription valid and schedules
                        // the next check five days from now. A past expiry leaves the subscription
                        // fields as they were.
                        if(datetime > DateTime.UtcNow)
                        {
                            App.AppSettings.HasPurchasedSub = true;
                            App.AppSettings.SubscriptionType = "PrePaid";
                            App.AppSettings.IsSubValid = true;
                            App.AppSettings.SignInError = false;
                            App.AppSettings.SubExpirationDate = datetime;
                            App.AppSettings.NextSubscriptionCheck = DateTime.Now.AddDays(5);
                        }
                    }
                }

                // Persists all the App.AppSettings changes made above in one write.
                await SqlDataStore.UpdateSetting(App.AppSettings);

                // Location sharing is started only on the successful sign-in path.
                App.StartLocationShare();

                return true;
            }
            catch(Exception ex)
            {
                // Catches everything not handled inside, including rethrown password-reset errors
                // and failures while processing attributes. The error alert is queued on the main
                // thread and the method returns false.
                IsLoading = false;
                MainThread.BeginInvokeOnMainThread(async () =>
                {
                    await Application.Current.MainPage.DisplayAlert("Error","Sign in failed. Please check your credentials and try again.", "Ok");
                });
                return false;
            }
        }

        /// <summary>
        /// Asks Cognito to send a reset code to the user named by Username. It returns false on any
        /// exception and resets IsLoading in the finally block on every path.
        /// </summary>
        public async Task<bool> ForgotPassword()
        {
            IsLoading = true;
            
            try
            {
                IAmazonCognitoIdentityProvider provider = new AmazonCognitoIdentityProviderClient(App.GlobalAWSService.getCredentials(), RegionEndpoint.USWest2);
                CognitoUserPool userPool = new CognitoUserPool(App.ConstantsVar.userPoolID, App.ConstantsVar.clientID, provider, App.ConstantsVar.clientSecret);
                user = new CognitoUser(Username,App.ConstantsVar.clientID,userPool,provider,App.ConstantsVar.clientSecret);

                await user.ForgotPasswordAsync();

                return true;
            }
            catch (Exception ex)
            {
                return false;
            }
            finally
            {
                IsLoading = false;
            }
        }

        /// <summary>
        /// Completes the reset with the emailed code and the new password. Success is reported by
        /// the exact string "success". Each recognised Cognito exception maps to a user-facing
        /// message, and anything else gives a generic one.
        /// </summary>
        public async Task<string> ForgotPasswordConfirm(string ForgotPasswordCode, string newPassword)
        {
            IsLoading = true;

            try
            {
                IAmazonCognitoIdentityProvider provider = new AmazonCognitoIdentityProviderClient(App.GlobalAWSService.getCredentials(), RegionEndpoint.USWest2);
                CognitoUserPool userPool = new CognitoUserPool(App.ConstantsVar.userPoolID, App.ConstantsVar.clientID, provider, App.ConstantsVar.clientSecret);
                user = new CognitoUser(Username,App.ConstantsVar.clientID,userPool,provider,App.ConstantsVar.clientSecret);

                await user.ConfirmForgotPasswordAsync(ForgotPasswordCode, newPassword);

                return "success";
            }
            catch (CodeMismatchException)
            {
                return "Code did not match. Please try again";
            }
            catch (ExpiredCodeException)
            {
                return "Your code has expired. Please try again";
            }
            catch (InvalidPasswordException)
            {
                return "Your new password was not accepted. Please try again";
            }
            catch (LimitExceededException)
            {
                return "Your attempts have been rate limitted. Please try again later";
            }
            catch (TooManyFailedAttemptsException)
            {
                return "Your failed attempts have been rate limitted. Please try again later";
            }
            catch (TooManyRequestsException)
            {
                return "Your requests have been rate limitted. Please try again later";
            }
            catch (UserNotConfirmedException)
            {
                return "Your hasn't been confirmed yet. Please confirm your account email";
            }
            catch (UserNotFoundException)
            {
                return "User not found";
            }
            catch (Exception ex)
            {
                return "Unknown failure. Please try again";
            }
            finally
            {
                IsLoading = false;
            }
        }

        /// <summary>
        /// Delegates to the global AWS service with the "SignInRefresh" tag. It keeps the returned
        /// user only when it is non-null, and the finally block clears IsLoading even if the
        /// refresh throws.
        /// </summary>
        public async void RefreshSignIn()
        {
            IsLoading = true;
            try
            {
                var RefreshUser = await App.GlobalAWSService.RefreshSignIn("SignInRefresh");

                if(RefreshUser != null)
                {
                    user = RefreshUser;
                }
            }
            finally
            {
                IsLoading = false;
            }
        }

    }
}
