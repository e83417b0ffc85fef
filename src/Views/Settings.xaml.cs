/*
 * Builds the settings page in code. InitializeComponent sets the named fields, registers value
 * converters in the page resources, and stacks framed sections of labelled controls inside a
 * scroll view. Most controls bind by path to the page's binding context, mostly to "Items."
 * properties, so nothing shows a value until that context is set. Help buttons carry their topic
 * in CommandParameter and share one click handler. Static factory helpers give rows, entries,
 * switches and dividers a common size and padding.
 */
using System.Text.Json;
using CommunityToolkit.Maui.Views;
using BrideZa.ViewModels;
using BrideZa.Models;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace BrideZa.Views;

public partial class SettingsPage : ContentPage
{
    private SettingsPage SettingsConfigPage;
    private Picker GridPicker;
    private Switch CodeGridSwitch;

    /// <summary>
    /// Must run before the page is shown. StyleId is only assigned when it is null, so a value set
    /// earlier is kept.
    /// </summary>
    private void InitializeComponent()
    {
        SettingsConfigPage = this;
        StyleId ??= "SettingsConfigPage";
        GridPicker = new Picker { StyleId = "GridPicker" };
        CodeGridSwitch = new Switch { StyleId = "CodeGridSwitch" };

        this.SetBinding(TitleProperty, "Title");
        if (Application.Current != null && Application.Current.Resources.TryGetValue("PageBackgroundColor", out var pageBackground))
            BackgroundColor = (Color)pageBackground;
        HideSoftInputOnTapped = true;

        var colorConverter = new StringToColorConverter();
        var inverseBooleanConverter = new InverseBooleanConverter();
        var boolConverter = new BoolConverter();
        Resources.Add("ColorConverter", colorConverter);
        Resources.Add("GetColors", new ColorToString());
        Resources.Add("InverseBooleanConverter", inverseBooleanConverter);
        Resources.Add("BoolConverter", boolConverter);

        var aboutItem = new ToolbarItem { Text = "About" };
        aboutItem.Clicked += AboutButton;
        ToolbarItems.Add(aboutItem);

        var mainLayout = new StackLayout
        {
            Padding = new OnIdiom<Thickness> { Tablet = new Thickness(10, 0, 10, 0), Phone = new Thickness(5, 0, 5, 0) }
        };

        // Heading line
        var headingLinePicker = new Picker { ItemDisplayBinding = new Binding("."), HorizontalOptions = LayoutOptions.EndAndExpand, WidthRequest = 100 };
        headingLinePicker.SetBinding(Picker.ItemsSourceProperty, "HeadingLineTypes");
        headingLinePicker.SetBinding(Picker.SelectedItemProperty, "Items.HeadingLineType");

        var headingColorPicker = new Picker { Title = "Select a color" };
        headingColorPicker.SetBinding(VisualElement.BackgroundColorProperty, "SelectedColor");
        headingColorPicker.SetBinding(Picker.ItemsSourceProperty, "ColorNames");
        headingColorPicker.SetBinding(Picker.SelectedItemProperty, new Binding("HeadingLineSelectedColorName", BindingMode.TwoWay));

        mainLayout.Children.Add(CreateSection(new StackLayout
        {
            Children =
            {
                CreateHeader("Heading Line", "HeadingLineButton"),
                CreateRow("HeadingLineType", headingLinePicker),
                CreateRow("Heading time frame", CreateNumericEntry("Items.HeadingTime")),
                CreateRow("Heading Distance", CreateNumericEntry("Items.HeadingDistance")),
                CreateRow("Average Position Count", CreateNumericEntry("Items.AveragePositionCount")),
                CreateRow("Heading line color", StackOrientation.Horizontal, headingColorPicker)
            }
        }));

        // Navigation
        var rotationSwitch = new Switch();
        rotationSwitch.Toggled += RestartRequired_Switch_OnToggled;
        rotationSwitch.SetBinding(Switch.IsToggledProperty, "Items.AllowMapRotation");

        var sharingFrequencyEntry = new Entry { HorizontalTextAlignment = TextAlignment.End, WidthRequest = 100 };
        sharingFrequencyEntry.SetBinding(Entry.TextProperty, new Binding("Items.SharingFrequency", BindingMode.OneWay));
        sharingFrequencyEntry.TextChanged += SharingFrequency_TextChanged;
        var sharingFrequencyRow = CreateRow("Location Sharing interval in seconds", sharingFrequencyEntry);
        sharingFrequencyRow.Padding = new Thickness(10, 0, 10, 0);

        mainLayout.Children.Add(CreateSection(new StackLayout
        {
            Children =
            {
                CreateHeader("Navigation", "Navigation"),
                CreateRow("Allow screen rotation", rotationSwitch),
                CreateRow("Don't turn off Display", CreateSwitch("Items.AlwaysOnDisplay")),
                CreateRow("Hide Nav bars on phones in landscape orientation", CreateSwitch("Items.HideNavBarsOnPhoneInLandscape")),
                CreateRow("Allow multiple map pins", CreateSwitch("Items.MultiplePinsAllowed")),
                CreateRow("Pin font size", CreateNumericEntry("Items.PinFontSize")),
                CreateRow("Log Pin size", CreateNumericEntry("Items.LogPinScale")),
                CreateRow("Log Pin Transparency", CreateNumericEntry("Items.WaypointTransparency")),
                CreateRow("Waypoint Pin size", CreateNumericEntry("Items.WaypointPinScale")),
                CreateRow("System waypoint max zoom ~5-12", CreateNumericEntry("Items.SystemWaypointZoomLevel")),
                CreateRow("User waypoint max zoom ~5-12", CreateNumericEntry("Items.WaypointZoomLevel")),
                sharingFrequencyRow
            }
        }));

        // Boundary lines
        mainLayout.Children.Add(CreateSection(new StackLayout
        {
            Children =
            {
                CreateHeader("Boundary Lines", "Boundary"),
                CreateColorRow("Standard Boundary Color", "Items.StandardBoundaryColor", colorConverter),
                CreateColorRow("Closest Boundary Color", "Items.ClosestBoundaryColor", colorConverter),
                CreateRow("Boundary Miles to Feet change", CreateNumericEntry("Items.BoundaryDistanceMilestoFt")),
                CreateRow("Boundary line thickness", CreateNumericEntry("Items.BoundaryLineStrokeWidth"))
            }
        }));

        // Boundary alarm
        mainLayout.Children.Add(CreateSection(new StackLayout
        {
            Children =
            {
                CreateHeader("Boundary Alarm", "BoundaryAlarm"),
                CreateRow("Line Alarm", CreateSwitch("Items.LineAlarm")),
                CreateRow("Line Alarm Distance", CreateNumericEntry("Items.LineAlarmDistance")),
                CreateRow("Audio Alarm", CreateSwitch("Items.AudioAlarm"))
            }
        }));

        // Track lines
        var trackLinesSection = CreateSection(new StackLayout
        {
            Children =
            {
                CreateHeader("Track Lines", "TrackLines"),
                CreateRow("Record Track Lines", CreateSwitch("Items.TracklinesEnabled")),
                CreateRow("Track line interval", CreateNumericEntry("Items.TrackLineInterval")),
                CreateRow("Maximum track line positions", CreateNumericEntry("Items.MaximumTrackPoints"))
            }
        });
        trackLinesSection.IsVisible = false;
        mainLayout.Children.Add(trackLinesSection);

        // Map grid
        GridPicker.Title = "Select Grid";
        GridPicker.SetBinding(Picker.ItemsSourceProperty, "GridOptions");
        GridPicker.SelectedIndexChanged += GridPicker_SelectedIndexChanged;
        GridPicker.WidthRequest = 100;

        var gridZoomEntry = new Entry();
        gridZoomEntry.SetBinding(Entry.TextProperty, "Items.GridZoomLevel");
        gridZoomEntry.TextChanged += GridZoomEntry_TextChanged;
        gridZoomEntry.Keyboard = Keyboard.Numeric;
        gridZoomEntry.WidthRequest = 100;

        var gridWidthEntry = new Entry();
        gridWidthEntry.SetBinding(Entry.TextProperty, new Binding("Items.GridWidthMiles", BindingMode.TwoWay));
        gridWidthEntry.Unfocused += GridWidth_Completed;
        gridWidthEntry.Keyboard = Keyboard.Numeric;
        gridWidthEntry.WidthRequest = 100;

        CodeGridSwitch.SetBinding(Switch.IsToggledProperty, new Binding("Items.CodedGrid", BindingMode.TwoWay));
        CodeGridSwitch.Toggled += EnableRefreshGridLines_Toggled;

        var gridCodeEntry = new Entry();
        gridCodeEntry.SetBinding(Entry.TextProperty, new Binding("Items.GridLabelCode", BindingMode.TwoWay));
        gridCodeEntry.Unfocused += GrideCode_Completed;
        gridCodeEntry.Keyboard = Keyboard.Numeric;
        gridCodeEntry.WidthRequest = 100;

        var colorLabelSwitch = new Switch();
        colorLabelSwitch.SetBinding(Switch.IsToggledProperty, "Items.IncludeColorLabelonGrid");
        colorLabelSwitch.Toggled += EnableRefreshGridLines_Toggled;

        var codedGridLayout = new StackLayout
        {
            Children =
            {
                new StackLayout
                {
                    Children =
                    {
                        new StackLayout
                        {
                            Children =
                            {
                                CreateLabel("6 digit code for sharing unique grid layout"),
                                CreateLabel("1st digit is always 0. 2nd and third tied to grid width")
                            }
                        },
                        new StackLayout
                        {
                            VerticalOptions = LayoutOptions.CenterAndExpand,
                            HorizontalOptions = LayoutOptions.EndAndExpand,
                            Padding = new Thickness(5, 5, 10, 5),
                            Children = { gridCodeEntry }
                        }
                    }
                },
                CreateDivider(),
                CreateRow("Display color label on grid", colorLabelSwitch)
            }
        };
        codedGridLayout.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsToggled", converter: boolConverter, source: CodeGridSwitch));

        mainLayout.Children.Add(CreateSection(new StackLayout
        {
            Children =
            {
                CreateHeader("Map Grid", "GridLayout"),
                CreateRow("Selected Grid", GridPicker),
                CreateRow("Hide Grid at Zoom", gridZoomEntry),
                CreateRow("Grid distance in miles", gridWidthEntry),
                CreateDivider(),
                CreateRow("Coded Grid", CodeGridSwitch),
                codedGridLayout
            }
        }));

        // Tides
        var clearTidesHelpButton = new Button
        {
            Text = "Delete local saved tides",
            Margin = new Thickness(0, 0, 5, 0),
            BackgroundColor = Colors.Black,
            TextColor = Colors.WhiteSmoke,
            CommandParameter = "ClearTides",
            VerticalOptions = LayoutOptions.Center
        };
        clearTidesHelpButton.Clicked += HelpButton_Clicked;
        var deleteTidesButton = new Button { Text = "Delete Tides", HorizontalOptions = LayoutOptions.EndAndExpand, WidthRequest = 150 };
        deleteTidesButton.Clicked += ClearLocalTides;

        mainLayout.Children.Add(CreateSection(new StackLayout
        {
            Padding = new Thickness(5),
            Children =
            {
                new StackLayout
                {
                    Orientation = StackOrientation.Horizontal,
                    Children = { clearTidesHelpButton, deleteTidesButton }
                }
            }
        }));

        // NMEA
        var nmeaHostEntry = new Entry { WidthRequest = 100 };
        nmeaHostEntry.SetBinding(Entry.TextProperty, new Binding("Items.NMEAServerHost", BindingMode.TwoWay));

        var nmeaPortEntry = new Entry { Keyboard = Keyboard.Numeric, WidthRequest = 100 };
        nmeaPortEntry.SetBinding(Entry.TextProperty, "Items.NMEAServerPort");

        var nmeaConnectedLabel = new Label { Text = "NMEA Connected" };
        nmeaConnectedLabel.SetBinding(VisualElement.IsVisibleProperty, "IsNMEAConnected");

        var connectButton = new Button { Text = "Connect" };
        connectButton.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsNMEAConnected", converter: inverseBooleanConverter));
        connectButton.Clicked += ConnectToNMEA_OnClicked;

        var depthOffsetPicker = new Picker { WidthRequest = 100 };
        depthOffsetPicker.SetBinding(Picker.ItemsSourceProperty, "DepthSounderOffsets");
        depthOffsetPicker.SetBinding(Picker.SelectedItemProperty, new Binding("Items.DepthSounderOffset", BindingMode.TwoWay));

        mainLayout.Children.Add(CreateSection(new StackLayout
        {
            Children =
            {
                CreateRow("NMEA Server IP Address", nmeaHostEntry),
                CreateRow("NMEA Server Port", nmeaPortEntry),
                nmeaConnectedLabel,
                connectButton,
                CreateRow("Depth Sounder Offset", depthOffsetPicker),
                CreateRow("Depth Data Sharing", CreateSwitch("Items.EnableDepthSharing")),
                CreateRow("AIS Sharing", CreateSwitch("Items.AISSharingEnabled")),
                CreateRow("Enable NMEA Location Updates", CreateSwitch("Items.EnableUseNMEALocation"))
            }
        }));

        // Development
        var feedbackButton = new Button { Text = "Send Feedback", HorizontalOptions = LayoutOptions.CenterAndExpand, WidthRequest = 150 };
        feedbackButton.Clicked += SendFeedback;
        var feedbackRow = new StackLayout
        {
            Orientation = StackOrientation.Horizontal,
            Margin = new Thickness(0, 0, 0, 5),
            Children = { feedbackButton }
        };

        var restoreButton = CreateActionButton("Restore Purchase");
        restoreButton.Clicked += RestorePurchases_Button_Clicked;
        var purchaseButton = CreateActionButton("Purchase");
        purchaseButton.Clicked += PurchaseSubscription_Button_Clicked;
        var welcomeButton = CreateActionButton("Welcome Page");
        welcomeButton.Clicked += WelcomePage_Clicked;

        var copyTokenButton = new Button { Text = "Copy token" };
        copyTokenButton.Clicked += CopyTokenButton_Clicked;
        copyTokenButton.WidthRequest = 200;
        copyTokenButton.HorizontalOptions = LayoutOptions.CenterAndExpand;
        copyTokenButton.Padding = new Thickness(5, 5, 10, 5);

        var qrPageButton = new Button { Text = "Load QR Page" };
        qrPageButton.Clicked += PushQRPage;
        qrPageButton.WidthRequest = 200;
        qrPageButton.HorizontalOptions = LayoutOptions.CenterAndExpand;
        qrPageButton.Padding = new Thickness(5, 5, 10, 5);

        mainLayout.Children.Add(CreateSection(new StackLayout
        {
            Padding = new Thickness(5),
            Children =
            {
                CreateHeader("Development", "Beta"),
                CreateRow("Beta Options Enabled", CreateSwitch("Items.BetaOptions")),
                feedbackRow,
                CreateBetaRow(CreateLabel("Restore subscription"), restoreButton),
                CreateBetaRow(CreateLabel("Purchase subscription"), purchaseButton),
                CreateBetaRow(CreateLabel("Load Welcome Page:"), welcomeButton),
                CreateBetaRow(CreateLabel("Next Subscription Check:"), CreateTimeLabel("Items.NextSubscriptionCheck")),
                CreateBetaRow(CreateLabel("Expiration Date:"), CreateTimeLabel("Items.SubExpirationDate")),
                CreateBetaRow(CreateLabel("UTC Time:"), CreateTimeLabel("UTCTimeNow")),
                CreateBetaRow(copyTokenButton),
                CreateBetaRow(qrPageButton)
            }
        }));

        Content = new ScrollView { Content = mainLayout };
    }

    /// <summary>
    /// Wraps a section in a square dark frame. The one-unit padding leaves a thin border of the
    /// frame colour around the content.
    /// </summary>
    private static Frame CreateSection(View content)
    {
        return new Frame
        {
            BackgroundColor = Colors.DarkSlateGray,
            Padding = new Thickness(1),
            CornerRadius = 0,
            Content = content
        };
    }

    /// <summary>
    /// The help topic goes into the button's CommandParameter, so it travels with the button to the
    /// shared HelpButton_Clicked handler.
    /// </summary>
    private StackLayout CreateHeader(string title, string helpTopic)
    {
        var helpButton = new Button
        {
            Text = "Help",
            Margin = new Thickness(0, 0, 5, 0),
            BackgroundColor = Colors.Black,
            TextColor = Colors.WhiteSmoke,
            CommandParameter = helpTopic,
            VerticalOptions = LayoutOptions.Center
        };
        helpButton.Clicked += HelpButton_Clicked;

        return new StackLayout
        {
            Orientation = StackOrientation.Horizontal,
            Children =
            {
                new Label
                {
                    Text = title,
                    FontSize = Device.GetNamedSize(NamedSize.Title, typeof(Label)),
                    HorizontalOptions = LayoutOptions.CenterAndExpand
                },
                helpButton
            }
        };
    }

    private static Label CreateLabel(string text)
    {
        return new Label { Text = text, Padding = new Thickness(5, 5, 10, 5) };
    }

    /// <summary>
    /// This default overload stacks its single control vertically.
    /// </summary>
    private static StackLayout CreateRow(string text, View control)
    {
        return CreateRow(text, StackOrientation.Vertical, control);
    }

    /// <summary>
    /// Puts the label on the left and pushes the controls right with EndAndExpand. With Horizontal
    /// orientation, several controls sit side by side, as in CreateColorRow.
    /// </summary>
    private static StackLayout CreateRow(string text, StackOrientation valueOrientation, params View[] controls)
    {
        var valueLayout = new StackLayout
        {
            HorizontalOptions = LayoutOptions.EndAndExpand,
            Padding = new Thickness(5, 5, 10, 5),
            Orientation = valueOrientation
        };
        foreach (var control in controls)
            valueLayout.Children.Add(control);

        return new StackLayout
        {
            Orientation = StackOrientation.Horizontal,
            Children = { CreateLabel(text), valueLayout }
        };
    }

    /// <summary>
    /// The swatch and the entry bind to the same path. The entry writes the typed string back
    /// TwoWay, and the swatch re-reads it through the converter to show the colour.
    /// </summary>
    private static StackLayout CreateColorRow(string text, string path, IValueConverter colorConverter)
    {
        var colorSample = new Label { Text = "", WidthRequest = 30 };
        colorSample.SetBinding(VisualElement.BackgroundColorProperty, new Binding(path, converter: colorConverter));

        var colorEntry = new Entry { Keyboard = Keyboard.Default, HorizontalTextAlignment = TextAlignment.End, WidthRequest = 100 };
        colorEntry.SetBinding(Entry.TextProperty, new Binding(path, BindingMode.TwoWay));

        return CreateRow(text, StackOrientation.Horizontal, colorSample, colorEntry);
    }

    /// <summary>
    /// Entry.Text binds TwoWay by default, so edits write straight to the bound property.
    /// </summary>
    private static Entry CreateNumericEntry(string path)
    {
        var entry = new Entry { Keyboard = Keyboard.Numeric, HorizontalTextAlignment = TextAlignment.End, WidthRequest = 100 };
        entry.SetBinding(Entry.TextProperty, path);
        return entry;
    }

    private static Switch CreateSwitch(string path)
    {
        var toggle = new Switch();
        toggle.SetBinding(Switch.IsToggledProperty, path);
        return toggle;
    }

    /// <summary>
    /// Thin grey rule whose side margins are 100 on tablets and 30 on phones.
    /// </summary>
    private static BoxView CreateDivider()
    {
        return new BoxView
        {
            HeightRequest = 1,
            Color = Colors.Gray,
            Margin = new OnIdiom<Thickness> { Tablet = new Thickness(100, 0), Phone = new Thickness(30, 0) }
        };
    }

    private static Button CreateActionButton(string text)
    {
        return new Button { Text = text, HorizontalOptions = LayoutOptions.EndAndExpand, WidthRequest = 150 };
    }

    private static Label CreateTimeLabel(string path)
    {
        var label = new Label { TextColor = Colors.WhiteSmoke, HorizontalOptions = LayoutOptions.EndAndExpand };
        // For example, 14:05:09 on 3 March shows as "3 Mar - 02:05:09", because hh is a 12-hour
        // clock with no AM/PM marker.
        label.SetBinding(Label.TextProperty, new Binding(path, stringFormat: "{0:d MMM - hh:mm:ss}"));
        return label;
    }

    private static StackLayout CreateBetaRow(params View[] views)
    {
        var row = new StackLayout
        {
            Orientation = StackOrientation.Horizontal,
            Margin = new Thickness(0, 0, 0, 5)
        };
        // Each beta row hides itself unless Items.BetaOptions is true, so the Beta Options switch
        // in the same section shows or hides these rows at once.
        row.SetBinding(VisualElement.IsVisibleProperty, "Items.BetaOptions");
        foreach (var view in views)
            row.Children.Add(view);
        return row;
    }
}
