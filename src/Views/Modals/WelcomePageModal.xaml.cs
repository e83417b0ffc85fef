/*
 * Shows a subscription page that lets the user buy or restore a subscription, read the terms, or
 * go to a sign-in page for an unlock code. The purchase and restore handlers share one flow: a
 * busy flag blocks overlapping billing calls, a spinner loop runs until a flag stops it, and a
 * non-null billing result is saved through the SQLite datastore before the page pops back. Each
 * time the page appears, a user whose subscription is already valid is sent straight back.
 */
using BrideZa.Services;

namespace BrideZa.Views.Modals;

public partial class WelcomePageModal : ContentPage
{
    /// <summary>
    /// Resolved once, when the page is built, from the app's MAUI service container; it is used
    /// only to save a purchase or restore result through UpdateSetting.
    /// </summary>
    public ISQLiteDatastore SqlDataStore { get; } = Application.Current.Handler.MauiContext.Services.GetService<ISQLiteDatastore>();
    /// <summary>
    /// Loop condition for StartLoading; setting it to false ends the spinning after the current
    /// 2-second turn.
    /// </summary>
    private bool loadingIndicatorRunning = false;
    /// <summary>
    /// Set before each billing call and cleared only when the call returns null, so after a success
    /// any further taps return early.
    /// </summary>
    private bool billingBusy = false;
    /// <summary>
    /// Counts taps on the hidden info button; the check runs before the increment, so the counts 0
    /// to 6 fail and the alert first shows on the eighth tap.
    /// </summary>
    private int infoButtonClicked = 0;

    public WelcomePageModal()
    {
        InitializeComponent();
        FrameBackground.BackgroundColor = new Color(200, 200, 200, 0.5f);
    }
    protected override bool OnBackButtonPressed()
    {
        // Returning true consumes the back press so the page stays open, and the flag records that
        // the user tried to leave.
        App.PurchaseBypassedBackButton = true;
        return true;
    }
    private async void RestorePurchases_Clicked(object sender, EventArgs e)
    {
        if (billingBusy)
        {
            loadingIndicatorRunning = false;
            return;
        }
        billingBusy = true;
        StartLoading();
        var restoreSuccess = await App.billingCheck.RestorePurchases();
        // A non-null result is saved with UpdateSetting, and then the page navigates back with
        // "..".
        if (restoreSuccess != null)
        {
            DisplayAlert("Restore Success", "Thank you for your purchase.", "Ok");
            await Task.Delay(500);
            await SqlDataStore.UpdateSetting(restoreSuccess);
            await Task.Delay(500);
            ForceNavigationVisible();
            await Shell.Current.GoToAsync("..");
        }
        else
        {
            loadingIndicatorRunning = false;
            LoadingIndicator.IsVisible = false;
            billingBusy = false;
        }
    }
    private async void PurchaseSub_Clicked(object sender, EventArgs e)
    {
        if (billingBusy)
        {
            loadingIndicatorRunning = false;
            return;
        }
        billingBusy = true;
        StartLoading();
        var success = await App.billingCheck.PurchaseSubscription();
        if (success != null)
        {
            DisplayAlert("Success", "Thank you for your purchase.", "Ok");
            await Task.Delay(500);
            await SqlDataStore.UpdateSetting(success);
            await Task.Delay(500);
            ForceNavigationVisible();
            await Shell.Current.GoToAsync("..");
        }
        else
        {
            loadingIndicatorRunning = false;
            LoadingIndicator.IsVisible = false;
            billingBusy = false;
        }
    }
    /// <summary>
    /// Each RotateTo turns the indicator to 360 degrees over 2000 ms, then Rotation resets to 0 so
    /// that the next call turns it again.
    /// </summary>
    private async void StartLoading()
    {
        loadingIndicatorRunning = true;
        LoadingIndicator.IsVisible = true;
        while (loadingIndicatorRunning)
        {
            await LoadingIndicator.RotateTo(360, 2000);
            LoadingIndicator.Rotation = 0;
        }
    }
    private async void TapGestureRecognizer_Tapped(object sender, EventArgs e)
    {
        await Shell.Current.GoToAsync("./TermsPage");
    }
    protected override void OnAppearing()
    {
        base.OnAppearing();
        // Runs on every appearance, so a user whose subscription is already valid never stays on
        // this page.
        CheckUnlock();
        App.GlobalAWSService.DownloadMapsJson();
    }
    protected override void OnNavigatingFrom(NavigatingFromEventArgs args)
    {
        base.OnNavigatingFrom(args);
        // Turns the tab bar back on when the user leaves this page.
        Shell.SetTabBarIsVisible(this, true);
    }
    private async void CheckUnlock()
    {
        if (App.AppSettings.IsSubValid)
        {
            ForceNavigationVisible();
            await Shell.Current.GoToAsync("..");
        }
    }
    private void ForceNavigationVisible()
    {
    }
    private async void HiddenInfoButton_Clicked(object sender, EventArgs e)
    {
        if (infoButtonClicked > 6)
        {
            await DisplayAlert("Hidden Button", App.HiddenMessage, "Ok");
            ForceNavigationVisible();
        }
        infoButtonClicked += 1;
    }
    private async void EnterUnlockCode_Clicked(object sender, EventArgs e)
    {
        await Shell.Current.GoToAsync($"./SignIn");
    }
}
