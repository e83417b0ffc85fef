/*
 * Supplies an observable entry for each waypoint icon choice and a template that shows it as a
 * tappable 50x50 image over a "Current" label. The label appears only while the entry's Selected
 * is true, and each tap hands the bound entry itself to Icon_Tapped.
 */
namespace BrideZa.Views;

// ViewModel ----------------------------------------------------------------------------------- //
public class WaypointEntryViewModel : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
{
    private Image _iconImage;
    public Image IconImage { get => _iconImage; set => SetProperty(ref _iconImage, value); }


    private string _iconSource;
    public string IconSource { get => _iconSource; set => SetProperty(ref _iconSource, value); }


    private bool _selected;
    /// <summary>
    /// SetProperty raises change notification, so toggling this shows or hides the template's
    /// "Current" label without rebuilding the item.
    /// </summary>
    public bool Selected { get => _selected; set => SetProperty(ref _selected, value); }
}
// --------------------------------------------------------------------------------------------- //


public partial class EditWaypointPage : ContentPage
{
    // Item template for the waypoint icon choices
    private DataTemplate CreateIconTemplate()
    {
        // The factory runs for each item the view creates, so every item gets its own recognizer
        // and its own Tapped subscription.
        return new DataTemplate(() =>
        {
            var iconTap = new TapGestureRecognizer();
            iconTap.Tapped += Icon_Tapped;
            // The "." path binds to the whole entry, so the handler's parameter is the entry
            // rather than one of its properties.
            iconTap.SetBinding(TapGestureRecognizer.CommandParameterProperty, ".");

            var iconImage = new Image
            {
                Aspect = Aspect.AspectFit,
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                WidthRequest = 50,
                HeightRequest = 50
            };
            iconImage.SetBinding(Image.SourceProperty, "IconSource");

            var currentLabel = new Label
            {
                Text = "Current",
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                TextColor = Colors.DarkRed
            };
            currentLabel.SetBinding(VisualElement.IsVisibleProperty, "Selected");

            var iconStack = new StackLayout
            {
                Orientation = StackOrientation.Vertical,
                WidthRequest = 100
            };
            // Attaching the gesture to this stack lets taps on either the image or the label
            // select the icon.
            iconStack.GestureRecognizers.Add(iconTap);
            iconStack.Children.Add(iconImage);
            iconStack.Children.Add(currentLabel);

            var rootStack = new StackLayout();
            rootStack.Children.Add(iconStack);
            return rootStack;
        });
    }
}
