/*
 * Pages through the tutorial entries from the view model one at a time, showing each entry's image
 * and name. imageIndex holds the current position, and two flags decide whether the Previous and
 * Next handlers act. A button's text turns grey when its handler is switched off. Exit goes back
 * one level through Shell navigation.
 */
using BrideZa.ViewModels;

namespace BrideZa.Views;

public partial class TutorialModal : ContentPage
{
    // The view model for the tutorial page
    private TutorialPageViewModel vm;
    /// <summary>
    /// Starts at 0, so the first entry shows when the page opens.
    /// </summary>
    int imageIndex;
    /// <summary>
    /// previousButtonEnabled starts false because the page opens on the first entry.
    /// </summary>
    bool nextButtonEnabled, previousButtonEnabled;


    public TutorialModal()
    {
        nextButtonEnabled = true;
        InitializeComponent();
        BindingContext = vm = new TutorialPageViewModel();
        // Reads index 0, so TutorialList needs at least one entry here.
        ImageItem.Source = vm.TutorialList[imageIndex].ImagePath;
        ImageLabel.Text = vm.TutorialList[imageIndex].Name;
        PreviousButton.TextColor = Colors.Gray;
    }

    private async void Exit_Button_Clicked(System.Object sender, System.EventArgs e)
    {
        await Shell.Current.GoToAsync("..");
    }

    private void Previous_Clicked_1(System.Object sender, System.EventArgs e)
    {
        try
        {
            if (previousButtonEnabled)
            {
                if (imageIndex > 0)
                {
                    --imageIndex;
                    nextButtonEnabled = true;
                    NextButton.TextColor = Colors.WhiteSmoke;
                }
                // Checked after the decrement, so reaching the first entry greys out Previous.
                if (imageIndex == 0)
                {
                    previousButtonEnabled = false;
                    PreviousButton.TextColor = Colors.Gray;
                }
                ImageLabel.Text = vm.TutorialList[imageIndex].Name;
                ImageItem.Source = vm.TutorialList[imageIndex].ImagePath;
            }
        }
        catch (Exception) { }
    }

    private void Next_Clicked_2(System.Object sender, System.EventArgs e)
    {
        try
        {
            if (nextButtonEnabled)
            {
                // Steps forward while at least two entries lie ahead; otherwise it jumps to the
                // last entry and switches Next off. With 4 entries, index 2 fails 2 < 2, so the
                // index becomes 3.
                if (imageIndex < vm.TutorialList.Count - 2)
                {
                    ++imageIndex;
                    previousButtonEnabled = true;
                    PreviousButton.TextColor = Colors.WhiteSmoke;
                }
                else
                {
                    imageIndex = vm.TutorialList.Count - 1;
                    nextButtonEnabled = false;
                    NextButton.TextColor = Colors.Gray;
                }
                ImageLabel.Text = vm.TutorialList[imageIndex].Name;
                ImageItem.Source = vm.TutorialList[imageIndex].ImagePath;

            }
        }
        catch (Exception) { }
    }
}
