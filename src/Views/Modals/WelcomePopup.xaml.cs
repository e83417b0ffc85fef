/*
 * Shows a modal popup that gates the app behind a subscription: shortly after construction it
 * closes itself if the stored settings already hold a valid subscription, and it starts a maps
 * download. The purchase and restore handlers use the billingBusy flag to turn away taps while a
 * billing call is pending. They show a spinning indicator and, on a non-null result, persist the
 * returned settings and close. Other taps close the popup and navigate to the terms or sign-in
 * pages.
 */
using Microsoft.Extensions.DependencyInjection;
using BrideZa.Services;

namespace BrideZa.Views.Modals;

public partial class WelcomePopup
{
    public ISQLiteDatastore SqlDataStore { get; } = Application.Current.Handler.MauiContext.Services.GetService<ISQLiteDatastore>();


    private bool loadingIndicatorRunning;
    private bool billingBusy;

    public WelcomePopup()
    {
        InitializeComponent();

        FrameBackground.BackgroundColor = new Color(200, 200, 200, .5f);
        Size = new Size(500, 1000);
        CanBeDismissedByTappingOutsideOfPopup = false;

        // The unlock check and download are queued on the main thread after a 100 ms delay, so
        // Close runs after the constructor has returned.
        MainThread.BeginInvokeOnMainThread(async () =>
        {
            await Task.Delay(100);
            CheckUnlock();
            App.GlobalAWSService.DownloadMapsJson();

        });
    }

    async void RestorePurchases_Clicked(object sender, EventArgs e)
    {
        if (billingBusy) { loadingIndicatorRunning = false; return; }
        billingBusy = true;
        StartLoading();

        var restoreSuccess = await App.billingCheck.RestorePurchases();
        if (restoreSuccess != null)
        {
            await DisplayAlert("Restore Success", $"Thank you for your purchase.", "Ok");
            await Task.Delay(500);
            // Restore replaces App.AppSettings before saving, so later reads such as CheckUnlock's
            // IsSubValid see the restored subscription.
            App.AppSettings = restoreSuccess;
            await SqlDataStore.UpdateSetting(restoreSuccess);
            await Task.Delay(500);
            Close();
        }
        else
        {
            loadingIndicatorRunning = false;
            LoadingIndicator.IsVisible = false;
            billingBusy = false;
        }
    }

    async void PurchaseSub_Clicked(object sender, EventArgs e)
    {
        if (billingBusy) { loadingIndicatorRunning = false; return; }
        billingBusy = true;
        StartLoading();

        var success = await App.billingCheck.PurchaseSubscription();
        if (success != null)
        {
            await DisplayAlert("Success", $"Thank you for your purchase.", "Ok");
            await Task.Delay(500);
            await SqlDataStore.UpdateSetting(success);
            await Task.Delay(500);
            Close();
        }
        else
        {
            loadingIndicatorRunning = false;
            LoadingIndicator.IsVisible = false;
            billingBusy = false;
        }
    }

    /// <summary>
    /// Each pass spins 0 to 360 degrees over 2000 ms, then resets Rotation to 0 so the next
    /// RotateTo animates a full turn again. The flag is checked only between turns, so clearing it
    /// stops the spinner after its current turn.
    /// </summary>
    async void StartLoading()
    {
        loadingIndicatorRunning = true;
        LoadingIndicator.IsVisible = true;
        while (loadingIndicatorRunning)
        {
            await LoadingIndicator.RotateTo(360, 2000);
            LoadingIndicator.Rotation = 0;
        }
    }

    async void TapGestureRecognizer_Tapped(object sender, EventArgs e)
    {
        Close();

        await Shell.Current.GoToAsync("TermsPage");
    }

    async void CheckUnlock()
    {
        if (App.AppSettings.IsSubValid)
        {
            Close();
        }
    }

    int infoButtonClicked;

    async void HiddenInfoButton_Clicked(object sender, EventArgs e)
    {
        // The counter is checked before it is incremented, so taps one to seven see 0 to 6 and the
        // message first appears on the eighth tap.
        if (infoButtonClicked > 6) //hard to find on purpose
        {
            await DisplayAlert("Hidden Button", App.HiddenMessage, "Ok");
        }

        infoButtonClicked++;
    }

    //go to login page
    async void EnterUnlockCode_Clicked(object sender, EventArgs e)
    {
        Close();

        await Shell.Current.GoToAsync("SignIn");

    }

    /// <summary>
    /// Alerts go through the main page, and a null cancel selects the single-button overload.
    /// </summary>
    Task DisplayAlert(string title, string message, string accept, string cancel = null)
    {
        if (cancel == null)
        {
            return Application.Current.MainPage.DisplayAlert(title, message, accept);
        }

        return Application.Current.MainPage.DisplayAlert(title, message, accept, cancel);
    }
}
