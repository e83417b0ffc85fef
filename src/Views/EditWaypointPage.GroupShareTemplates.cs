/*
 * Builds the row templates for two group lists on the waypoint edit page: one where tapping a
 * group name raises GroupShare_Tapped, and one showing a shared group with a Stop Sharing button
 * above a gray separator. Both bind the row's own data item as the parameter, so the page handlers
 * get the group object itself.
 */
using CommunityToolkit.Maui.Core;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Graphics;

namespace BrideZa.Views;

public partial class EditWaypointPage : ContentPage
{
    // Item template for the group share list: a row per group, tapped to share with it.
    private DataTemplate CreateGroupShareTemplate()
    {
        // The factory runs once per realized row, so each row gets its own recognizer and handler
        // subscription.
        return new DataTemplate(() =>
        {
            var groupTap = new TapGestureRecognizer();
            groupTap.Tapped += GroupShare_Tapped;
            // "." binds the whole row item rather than one of its properties.
            groupTap.SetBinding(TapGestureRecognizer.CommandParameterProperty, ".");
            var groupNameLabel = new Label { Padding = 10 };
            groupNameLabel.SetBinding(Label.TextProperty, "GroupName");
            groupNameLabel.GestureRecognizers.Add(groupTap);
            return groupNameLabel;
        });
    }

    private DataTemplate CreateSharedGroupTemplate()
    {
        return new DataTemplate(() =>
        {
            var groupNameLabel = new Label();
            var stopSharingButton = new Button();
            var header = new StackLayout();
            var separator = new BoxView();
            var row = new StackLayout();

            header.Orientation = StackOrientation.Horizontal;

            groupNameLabel.SetBinding(Label.TextProperty, "GroupName");
            groupNameLabel.VerticalOptions = LayoutOptions.CenterAndExpand;
            header.Children.Add(groupNameLabel);

            stopSharingButton.Text = "Stop Sharing";
            stopSharingButton.Clicked += StopSharingButton_Clicked;
            // The button carries its row item, so StopSharingButton_Clicked can read the group
            // from the sender's CommandParameter.
            stopSharingButton.SetBinding(Button.CommandParameterProperty, ".");
            stopSharingButton.HorizontalOptions = LayoutOptions.EndAndExpand;
            header.Children.Add(stopSharingButton);

            row.Children.Add(header);

            separator.HeightRequest = 1.0;
            separator.Color = Colors.Gray;
            // Tablets inset the separator 100 on each side and phones 30; any other idiom keeps
            // zero margin, so the separator spans the full width.
            if (DeviceInfo.Idiom == DeviceIdiom.Tablet)
                separator.Margin = new Thickness(100, 0);
            else if (DeviceInfo.Idiom == DeviceIdiom.Phone)
                separator.Margin = new Thickness(30, 0);
            row.Children.Add(separator);

            return row;
        });
    }
}
