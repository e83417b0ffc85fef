/*
 * Builds the expandable detail panel shown for one map entry on the items page and returns it as a
 * single view tree. CreateExpanderContent returns null when no map is given; otherwise it returns
 * a two-row grid. The top row holds a tappable preview image beside text details and a button. The
 * bottom row holds a numeric layer-priority entry and a transparency slider. Most bindings use
 * relative paths, so they resolve against whatever BindingContext the returned view inherits. The
 * commands bind to the page's vm, and the slider binds directly to the map passed in.
 */
using BrideZa.ViewModels;
using BrideZa.Models;
using BrideZa.Services;
using System.Windows.Input;
using Mapsui;
using Mapsui.Nts;
using Mapsui.Extensions;
using Mapsui.Layers;
using NetTopologySuite.Operation.Union;
using NetTopologySuite.Geometries;
using NetTopologySuite;
using NetTopologySuite.Index.Strtree;
using Encoding = System.Text.Encoding;
using System.Text;
using Mapsui.Providers;
using System.Linq.Expressions;
using NetTopologySuite.IO;
using System.Net.NetworkInformation;

namespace BrideZa.Views;

public partial class ItemsPage : ContentPage
{
    #region Method to Create Expander Content

    /// <summary>
    /// Each element is created fresh on every call, so the caller must insert the returned view
    /// itself; nothing here attaches it to the page.
    /// </summary>
    private View CreateExpanderContent(MBTileMaps map)
    {
        // A null map yields a null view instead of an empty grid, so callers have to handle a null
        // result.
        if (map == null)
            return null;

        // Initialise the main grid
        Grid expanderGrid = new Grid
        {
            RowDefinitions =
            {
                new RowDefinition { Height = GridLength.Auto },
                new RowDefinition { Height = GridLength.Auto }
            },
            Padding = new Thickness(10, 10, 10, 0)
        };

        // Initialise first grid (holds image as well as description)
        Grid firstGrid = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = GridLength.Auto },
                new ColumnDefinition { Width = GridLength.Star }
            },
            RowSpacing = 10
        };

        // Frame for image
        Frame imageFrame = new Frame
        {
            BorderColor = Colors.Gray,
            Padding = 3,
            CornerRadius = 3,
            WidthRequest = 90,
            HeightRequest = 90,
            VerticalOptions = LayoutOptions.Start
        };

        // Image
        Image image = new Image { Aspect = Aspect.AspectFit };
        // The source comes from the inherited context's LargeImagePreviewS3Key, run through the
        // page resource "ImageConverter" with the parameter "LargePreview_". The `as` cast leaves
        // the converter null if that resource is not an IValueConverter.
        image.SetBinding(Image.SourceProperty, new Binding
        {
            Path = "LargeImagePreviewS3Key",
            Converter = Resources["ImageConverter"] as IValueConverter,
            ConverterParameter = "LargePreview_"
        });

        // Initialise tap gesture
        var tap = new TapGestureRecognizer();
        // The command comes from vm rather than from the inherited context, so tapping the image
        // runs vm.ItemTapped.
        tap.SetBinding(TapGestureRecognizer.CommandProperty, new Binding("ItemTapped", source: vm));
        // The "." path passes the inherited binding context itself as the command argument.
        tap.SetBinding(TapGestureRecognizer.CommandParameterProperty, new Binding("."));
        image.GestureRecognizers.Add(tap);

        // The image gets no row or column of its own because it sits inside the frame; only the
        // frame is placed in column 0 of firstGrid.
        imageFrame.Content = image;
        Grid.SetColumn(imageFrame, 0);
        firstGrid.Children.Add(imageFrame);

        // Store description next to image
        VerticalStackLayout infoLayout = new VerticalStackLayout
        {
            Margin = new Thickness(12, 0, 0, 0)
        };

        // Description
        Label description = new Label
        {
            LineBreakMode = LineBreakMode.WordWrap,
            FontSize = 13,
            TextColor = Colors.White,
            Margin = new Thickness(0, 0, 0, 10)
        };
        // A plain string path means the text follows the Description property of the inherited
        // context.
        description.SetBinding(Label.TextProperty, "Description");
        infoLayout.Children.Add(description);

        // District
        HorizontalStackLayout districtLayout = new HorizontalStackLayout();

        // Display part of the district text (District:)
        Label districtLabelTitle = new Label
        {
            Text = "District:",
            FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label)),
            TextColor = Colors.LightGray,
            VerticalOptions = LayoutOptions.Center
        };
        // With no column or row set, the title keeps the default position and stays first in the
        // horizontal stack, ahead of the value.
        districtLayout.Children.Add(districtLabelTitle);

        // Display part of the district text (actual district)
        Label districtValue = new Label
        {
            FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label)),
            TextColor = Colors.White,
            VerticalOptions = LayoutOptions.Center,
            Margin = new Thickness(5, 0, 0, 0)
        };
        // The District value uses the inherited context. Its left margin of 5 keeps a small gap
        // after the "District:" title.
        districtValue.SetBinding(Label.TextProperty, "District");
        districtLayout.Children.Add(districtValue);

        infoLayout.Children.Add(districtLayout);


        // Date
        HorizontalStackLayout dateLayout = new HorizontalStackLayout
        {
            Margin = new Thickness(0, 3, 0, 0)
        };

        // Display part of the date text (Date:)
        Label dateLabelTitle = new Label
        {
            Text = "Date:",
            FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label)),
            TextColor = Colors.LightGray,
            VerticalOptions = LayoutOptions.Center
        };
        dateLayout.Children.Add(dateLabelTitle);

        // Display part of the date text (actual date)
        Label dateValue = new Label
        {
            FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label)),
            TextColor = Colors.White,
            VerticalOptions = LayoutOptions.Center,
            Margin = new Thickness(5, 0, 0, 0)
        };
        // The format shows the day and month padded to two digits and the year in four, separated
        // by slashes, so values always have the same width.
        dateValue.SetBinding(Label.TextProperty, new Binding("ImageCreationDateTime", stringFormat: "{0:dd/MM/yyyy}"));
        dateLayout.Children.Add(dateValue);

        infoLayout.Children.Add(dateLayout);

        // Button
        Button detailsButton = new Button
        {
            Text = "View Details",
            BackgroundColor = Color.FromArgb("#404040"),
            TextColor = Colors.White,
            BorderColor = Colors.Gray,
            BorderWidth = 1,
            CornerRadius = 5,
            Padding = new Thickness(10, 5),
            HorizontalOptions = LayoutOptions.Start,
            Margin = new Thickness(0, 8, 0, 0)
        };
        // Set the command binding
        detailsButton.SetBinding(Button.CommandProperty, new Binding("ItemTapped", source: vm));
        // The button repeats the image tap's command and parameter, so it gives the same result as
        // tapping the preview.
        detailsButton.SetBinding(Button.CommandParameterProperty, new Binding("."));

        // Add button to the info layout
        infoLayout.Children.Add(detailsButton);

        // Column 1 is the Star column, so the text details take all the width left over by the
        // 90-unit image frame.
        Grid.SetColumn(infoLayout, 1);
        firstGrid.Children.Add(infoLayout);

        // Row 0 of expanderGrid is Auto height, so this row grows with the wrapped description
        // text.
        Grid.SetRow(firstGrid, 0);
        expanderGrid.Children.Add(firstGrid);



        // Second frame (holds layer input as well as opacity slider)
        Frame inputFrame = new Frame
        {
            BackgroundColor = Color.FromArgb("#404040"),
            Padding = 8,
            Margin = new Thickness(0, 8, 0, 0),
            BorderColor = Color.FromArgb("#505050"),
            CornerRadius = 3
        };

        // Main layout for map settings
        VerticalStackLayout mapSettings = new VerticalStackLayout
        {
            Spacing = 12
        };

        // Layer Prioritisation
        Grid layerGrid = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = GridLength.Auto },
                new ColumnDefinition { Width = GridLength.Star },
                new ColumnDefinition { Width = GridLength.Auto }
            }
        };

        // With no column set, this label defaults to column 0, the first Auto column of layerGrid.
        Label layerLabel = new Label
        {
            Text = "Layer:",
            VerticalOptions = LayoutOptions.Center,
            TextColor = Colors.White,
            FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label))
        };
        // layerGrid has three columns: title in the left Auto column, help text in the Star
        // column, and the entry pushed to the right Auto column.
        layerGrid.Children.Add(layerLabel);

        // Layer help text component
        Label priorityText = new Label
        {
            Text = "(1 = Highest Priority)",
            VerticalOptions = LayoutOptions.Center,
            TextColor = Colors.LightGray,
            FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label)),
            Margin = new Thickness(5, 0, 0, 0)
        };
        // The help text sits in the Star column, so it takes the space left between the title and
        // the entry.
        Grid.SetColumn(priorityText, 1); // Column 1 for the next position
        layerGrid.Children.Add(priorityText);

        // Layer prioritisation input field
        Entry priorityEntry = new Entry
        {
            Keyboard = Keyboard.Numeric,
            FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Entry)),
            WidthRequest = 50,
            BackgroundColor = Colors.Gray,
            TextColor = Colors.White,
            HorizontalTextAlignment = TextAlignment.Center,
            VerticalOptions = LayoutOptions.Center,
            ReturnCommandParameter = map
        };
        // Priority is read from the inherited context, not from map, even though map is passed as
        // ReturnCommandParameter.
        priorityEntry.SetBinding(Entry.TextProperty, "Priority");
        // Entry_TextChanged runs on every text change. That includes changes made through the
        // binding, not only those the user types.
        priorityEntry.TextChanged += Entry_TextChanged;
        // The entry has a fixed width of 50, and its Auto column sizes to that width at the far
        // right.
        Grid.SetColumn(priorityEntry, 2); // Column 2 for the input at the end
        layerGrid.Children.Add(priorityEntry);

        // mapSettings stacks the priority row above the opacity grid with a spacing of 12.
        mapSettings.Children.Add(layerGrid);

        // Opacity Layout
        Grid opacityGrid = new Grid
        {
            RowDefinitions =
            {
                new RowDefinition { Height = GridLength.Auto },
                new RowDefinition { Height = GridLength.Auto }
            },
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = GridLength.Auto },
                new ColumnDefinition { Width = GridLength.Star }
            }
        };

        // With no row or column set, the label takes row 0, column 0 of opacityGrid, on the same
        // line as the percentage value.
        Label opacityLabel = new Label
        {
            Text = "Transparency:",
            VerticalOptions = LayoutOptions.Center,
            TextColor = Colors.White,
            FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
            Padding = new Thickness(0,0,0,15)
        };
        // The bottom padding of 15 adds space between this title row and the slider row below.
        opacityGrid.Children.Add(opacityLabel);

        // Display opacity as a percentage value
        Label opacityValueLabel = new Label
        {
            HorizontalOptions = LayoutOptions.End,
            VerticalOptions = LayoutOptions.Center,
            TextColor = Colors.White
        };
        // The value text binds to MapOpacity on the inherited context and appends a percent sign,
        // so a value of 40 shows as "40%".
        opacityValueLabel.SetBinding(Label.TextProperty, new Binding("MapOpacity", mode: BindingMode.TwoWay, stringFormat: "{0}%"));
        Grid.SetColumn(opacityValueLabel, 1);
        opacityGrid.Children.Add(opacityValueLabel);

        // The range 1 to 99 means the slider can never make the layer fully hidden or fully
        // opaque.
        Slider opacitySlider = new Slider
        {
            Minimum = 1,
            Maximum = 99,
            Margin = new Thickness(0, 3, 0, 0),
            ThumbColor = Colors.LightSeaGreen,
            MinimumTrackColor = Colors.White,
            MaximumTrackColor = Colors.Gray,
            BindingContext = map
        };
        // Because BindingContext is set to map, the slider reads and writes map.MapOpacity. The
        // other controls use the inherited context instead.
        opacitySlider.SetBinding(Slider.ValueProperty, "MapOpacity");
        // Both handlers are attached. ValueChanged fires on every step while the thumb moves, and
        // DragCompleted fires once when the drag ends.
        opacitySlider.ValueChanged += OpacitySlider_ValueChanged;
        opacitySlider.DragCompleted += Slider_DragCompleted;
        // The slider goes in row 1 and spans both columns, so it runs under the title and the
        // percentage value across the full width.
        Grid.SetRow(opacitySlider, 1);
        Grid.SetColumnSpan(opacitySlider, 2);
        opacityGrid.Children.Add(opacitySlider);

        // The opacity grid is added after the layer grid, which fixes the top-to-bottom order:
        // priority, then transparency.
        mapSettings.Children.Add(opacityGrid);

        // The frame adds a darker background and border around the settings stack.
        inputFrame.Content = mapSettings;

        // Row 1 of expanderGrid is Auto height, so this frame sits directly below the
        // image-and-details row.
        Grid.SetRow(inputFrame, 1);
        expanderGrid.Children.Add(inputFrame);

        // The returned grid has no BindingContext of its own, so its relative bindings only
        // resolve once it is placed under a context that has these properties.
        return expanderGrid;
    }

    #endregion
}
