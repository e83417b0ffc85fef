/*
 * Shows the welcome popup when App.AppSettings.IsSubValid is false, posting the work to the main
 * thread and keeping one popup at a time. The static field is set before showing and cleared by
 * the popup's Closed handler, so calls made while it is open return early.
 */
using BrideZa.Views.Modals;
using CommunityToolkit.Maui.Views;
using Microsoft.Maui.ApplicationModel;

namespace BrideZa.Services;

public static class PopupService
{
    /// <summary>
    /// Holds the popup shown, until it closes.
    /// </summary>
    private static WelcomePopup welcomePopup;
    public static void ShowWelcomePopup()
    {
        MainThread.BeginInvokeOnMainThread(() =>
        {
            if (welcomePopup != null)
                return;
            welcomePopup = new WelcomePopup();
            welcomePopup.Closed += (s, e) => welcomePopup = null;
            if (Application.Current?.MainPage != null)
            {
                Application.Current.MainPage.ShowPopup(welcomePopup);
            }
        });
    }
    public static void CheckAndShowWelcomePopup()
    {
        if (!App.AppSettings.IsSubValid)
        {
            ShowWelcomePopup();
        }
    }
    
    
}
