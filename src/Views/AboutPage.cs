/*
 * Builds a fixed About page in code: the app's name, the version number read from the running
 * assembly's metadata, and a button that navigates to the terms of use.
 */
namespace BrideZa.Views;

/// <summary>
/// The app's name and version, and the way to the terms of use.
/// </summary>
public class AboutPage : ContentPage
{
    public AboutPage()
    {
        Title = "About";
        if (Application.Current != null && Application.Current.Resources.TryGetValue("PageBackgroundColor", out var pageBackground))
            BackgroundColor = (Color)pageBackground;

        var termsButton = new Button { Text = "Terms of Use" };
        // This is a relative Shell route, so it resolves only while "TermsPage" is registered as a
        // route.
        termsButton.Clicked += async (s, e) => await Shell.Current.GoToAsync("TermsPage");

        Content = new StackLayout
        {
            Padding = 10,
            Spacing = 10,
            Children =
            {
                new Label { Text = "BrideZa", FontSize = 24, FontAttributes = FontAttributes.Bold },
                new Label { Text = "Version " + typeof(AboutPage).Assembly.GetName().Version },
                termsButton,
            }
        };
    }
}
