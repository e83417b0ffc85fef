/*
 * Shows the terms of use as a fixed, scrollable block of text, using the app's PageBackgroundColor
 * resource when one is defined.
 */
namespace BrideZa.Views.Modals;

/// <summary>
/// The terms of use, opened from the welcome page and popup.
/// </summary>
public class TermsPage : ContentPage
{
    public TermsPage()
    {
        Title = "Terms of Use";
        if (Application.Current != null && Application.Current.Resources.TryGetValue("PageBackgroundColor", out var pageBackground))
            BackgroundColor = (Color)pageBackground;

        // The ScrollView lets the whole text be read on screens too short to show it at once.
        Content = new ScrollView
        {
            Content = new Label
            {
                Padding = 10,
                Text = "Personal Responsibility\n\nDo not rely on this app as your primary source of navigation.\nThe user and vessel operator is responsible for using official government charts and good judgment for safe navigation."
            }
        };
    }
}
