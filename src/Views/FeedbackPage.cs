/*
 * Builds the feedback form in code. The editor writes into the view model's Feedback text, and
 * Send awaits the upload's true-or-false result. On true it thanks the user and goes back; on
 * false it reports the failure and stays.
 */
using BrideZa.ViewModels;

namespace BrideZa.Views;

/// <summary>
/// A small form that sends the user's feedback, with device and app details, to the feedback URL.
/// </summary>
public class FeedbackPage : ContentPage
{
    private readonly FeedbackViewModel vm;

    public FeedbackPage()
    {
        BindingContext = vm = new FeedbackViewModel();
        this.SetBinding(TitleProperty, "Title");
        if (Application.Current != null && Application.Current.Resources.TryGetValue("PageBackgroundColor", out var pageBackground))
            BackgroundColor = (Color)pageBackground;

        // The editor grows with its text as lines are typed and never starts shorter than 150
        // units.
        var feedbackEditor = new Editor { Placeholder = "Your feedback", AutoSize = EditorAutoSizeOption.TextChanges, MinimumHeightRequest = 150 };
        feedbackEditor.SetBinding(Editor.TextProperty, "Feedback");

        var sendButton = new Button { Text = "Send" };
        sendButton.Clicked += Send_Clicked;

        Content = new StackLayout { Padding = 10, Children = { feedbackEditor, sendButton } };
    }

    private async void Send_Clicked(object sender, EventArgs e)
    {
        if (await vm.UploadFeedback())
        {
            await DisplayAlert("Feedback", "Thank you for your feedback.", "Ok");
            await Shell.Current.GoToAsync("..");
        }
        else
        {
            // Staying on the page keeps the typed feedback, so Send can simply be pressed again.
            await DisplayAlert("Feedback", "Could not send feedback. Please try again later.", "Ok");
        }
    }
}
