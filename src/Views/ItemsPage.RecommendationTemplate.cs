/*
 * Builds the item template for a list on the items page: each item becomes a dark rounded card
 * with its bound Name and Description on the left and an Apply button on the right. The button's
 * command parameter is bound to the whole item, and its Clicked event goes to
 * ConfigureRecommendation_Clicked.
 */
namespace BrideZa.Views;

using System.Net.Sockets;
using System.Text.Json;
using BrideZa.Models;
using BrideZa.ViewModels;
using CommunityToolkit.Maui.Alerts;
using CommunityToolkit.Maui.Core;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Networking;
using UnitsNet;
using UnitsNet.Units;

public partial class ItemsPage : ContentPage
{
    /// <summary>
    /// The factory runs each time a card is created, so every card gets its own controls and
    /// handler subscription, and the bindings resolve against that card's item.
    /// </summary>
    private DataTemplate LoadDataTemplate() => new(() =>
    {
        var nameLabel = new Label
        {
            TextDecorations = TextDecorations.Underline,
            TextColor = Colors.White,
            FontAttributes = FontAttributes.Bold
        };
        nameLabel.SetBinding(Label.TextProperty, "Name");

        // MaxLines with TailTruncation cuts long descriptions off after three lines with an
        // ellipsis, which keeps card heights bounded.
        var descriptionLabel = new Label
        {
            TextColor = Colors.LightGray,
            MaxLines = 3,
            LineBreakMode = LineBreakMode.TailTruncation
        };
        descriptionLabel.SetBinding(Label.TextProperty, "Description");

        var details = new VerticalStackLayout
        {
            VerticalOptions = LayoutOptions.Center,
            Children =
            {
                nameLabel,
                descriptionLabel
            }
        };

        // The width is 80 on phones and 110 on any other idiom.
        var button = new Button
        {
            Text = "Apply",
            Margin = new Thickness(5, 0, 0, 0),
            HorizontalOptions = LayoutOptions.End,
            VerticalOptions = LayoutOptions.Center,
            WidthRequest = DeviceInfo.Idiom == DeviceIdiom.Phone ? 80 : 110,
            BackgroundColor = Colors.DarkSlateGray,
            TextColor = Colors.White
        };
        // The "." path binds to the binding context itself, so the parameter is the item object
        // rather than one of its properties.
        button.SetBinding(Button.CommandParameterProperty, ".");
        button.Clicked += ConfigureRecommendation_Clicked;

        // The Star column gives the details whatever width is left after the Auto column has sized
        // to the button, so long text wraps instead of pushing the button off the card.
        var grid = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = GridLength.Star },
                new ColumnDefinition { Width = GridLength.Auto }
            }
        };
        grid.Add(details, 0);
        grid.Add(button, 1);

        // The bottom margin of 10 puts space between one card and the next.
        return new Frame
        {
            BackgroundColor = Color.FromRgb(64, 64, 64),
            Padding = 10,
            Margin = new Thickness(0, 0, 0, 10),
            CornerRadius = 3,
            BorderColor = Colors.Gray,
            Content = grid
        };
    });
}
