/*
 * Builds the whole map-list page in code. The page is an AbsoluteLayout with a main grid and, on
 * top of it, a full-page filter overlay. The main grid holds a search bar and a scrolling area
 * with the downloads status frame and the grouped map list. Views get their data through bindings
 * to the page's BindingContext, and their events go to this class's handlers. The template
 * factories build one row per item each time a list asks for one. They reach the view model
 * through the NewMapPage field and the converters through the page Resources, so both must be set
 * first, which InitializeComponent does.
 */
#nullable disable
using BrideZa.ViewModels;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;
using Syncfusion.Maui.ListView;
using Syncfusion.Maui.Sliders;

namespace BrideZa.Views;

public partial class NewItemPage : ContentPage
{
	// The named views InitializeComponent below assigns, as a XAML page would declare them.
	private NewItemPage NewMapPage;
	private SearchBar searchBar;
	private ScrollView DownloadingScrollView;
	/// <summary>
	/// Starts hidden; nothing in this layout ever shows it.
	/// </summary>
	private Frame StatusSection;
	/// <summary>
	/// Starts running and visible, sharing one grid cell with NoResultsContainer and MapListView.
	/// </summary>
	private ActivityIndicator LoadingIndicator;
	private StackLayout NoResultsContainer;
	private Label NoResultsLabel;
	private Button NoItemsRefreshButton;
	private SfListView MapListView;
	/// <summary>
	/// The full-page filter overlay. It starts hidden, and the Filter toolbar item and the "×"
	/// button both raise FilterMenu_Clicked.
	/// </summary>
	private ContentView popupMenuView;
	private StackLayout PopupStackLayout;
	private Picker districtPicker;
	private Grid timePeriodGrid;
	private DatePicker fromDatePicker;
	private DatePicker toDatePicker;
	private Label tideRangeValueLabel;
	private SfRangeSlider tideRangeSlider;
	private Label availableRangeLabel;

	/// <summary>
	/// Builds the view tree in a fixed order. It sets Resources before any template can run and
	/// assigns Content last. Each child added later draws above the earlier ones. So in the list
	/// grid MapListView covers the indicator and the no-results panel, and popupMenuView covers
	/// mainGrid. Both of those use proportional bounds (0,0,1,1) with all flags set, so each fills
	/// the page.
	/// </summary>
	[global::System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(NewMapPage))]
	[global::System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(searchBar))]
	[global::System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(DownloadingScrollView))]
	[global::System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(StatusSection))]
	[global::System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(LoadingIndicator))]
	[global::System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(NoResultsContainer))]
	[global::System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(NoResultsLabel))]
	[global::System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(NoItemsRefreshButton))]
	[global::System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(MapListView))]
	[global::System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(popupMenuView))]
	[global::System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(PopupStackLayout))]
	[global::System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(districtPicker))]
	[global::System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(timePeriodGrid))]
	[global::System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(fromDatePicker))]
	[global::System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(toDatePicker))]
	[global::System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(tideRangeValueLabel))]
	[global::System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(tideRangeSlider))]
	[global::System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(availableRangeLabel))]
	private void InitializeComponent()
	{
		NewMapPage = this;

		Resources = new ResourceDictionary
		{
			{ "DateToBool", new DateToBoolConverter() },
			{ "ImageConverter", new ImageLoadConverter() },
			{ "ExpanderBoolConverter", new ExpanderBoolConverter() }
		};
		SetValue(global::Microsoft.Maui.Controls.PlatformConfiguration.iOSSpecific.Page.UseSafeAreaProperty, true);
		HideSoftInputOnTapped = true;
		if (Application.Current != null && Application.Current.Resources.TryGetValue("PageBackgroundColor", out var pageBackgroundColor))
			SetValue(VisualElement.BackgroundColorProperty, pageBackgroundColor);
		Title = "Available Maps";

		var localMapItem = new ToolbarItem { Text = "Local Map" };
		localMapItem.Clicked += LocalMapButtonClicked;
		ToolbarItems.Add(localMapItem);

		var filterItem = new ToolbarItem { IconImageSource = ImageSource.FromFile("filter.png") };
		filterItem.Clicked += FilterMenu_Clicked;
		filterItem.Text = "Filter";
		ToolbarItems.Add(filterItem);

		var refreshItem = new ToolbarItem { IconImageSource = ImageSource.FromFile("download.png") };
		refreshItem.SetBinding(MenuItem.CommandProperty, new Binding("RefreshAndDownloadCommand"));
		refreshItem.Text = "Refresh";
		ToolbarItems.Add(refreshItem);

		var rootLayout = new AbsoluteLayout();

		var mainGrid = new Grid
		{
			RowDefinitions = new RowDefinitionCollection(new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Star)),
			RowSpacing = 0.0,
			Padding = new Thickness(0.0, 3.0),
			Margin = new Thickness(5.0)
		};
		AbsoluteLayout.SetLayoutBounds(mainGrid, new Rect(0.0, 0.0, 1.0, 1.0));
		AbsoluteLayout.SetLayoutFlags(mainGrid, AbsoluteLayoutFlags.All);

		searchBar = new SearchBar
		{
			Placeholder = "Search maps",
			IsSpellCheckEnabled = false,
			BackgroundColor = Colors.Black,
			TextColor = Colors.WhiteSmoke,
			PlaceholderColor = Colors.WhiteSmoke,
			CancelButtonColor = Colors.WhiteSmoke
		};
		Grid.SetRow(searchBar, 0);
		searchBar.TextChanged += SearchBar_TextChanged;
		searchBar.Margin = new Thickness(0.0, 0.0, 0.0, 8.0);
		mainGrid.Children.Add(searchBar);

		DownloadingScrollView = new ScrollView();
		Grid.SetRow(DownloadingScrollView, 1);

		var contentLayout = new StackLayout { Spacing = 8.0 };

		StatusSection = new Frame
		{
			BackgroundColor = new Color(0.13333334f, 0.13333334f, 0.13333334f, 1f),
			BorderColor = Colors.Gray,
			CornerRadius = 8f,
			Padding = new Thickness(2.0, 5.0),
			IsVisible = false,
			Margin = new Thickness(2.0, 0.0, 2.0, 8.0)
		};
		var statusEventsLayout = new StackLayout
		{
			Spacing = 4.0,
			Margin = new Thickness(5.0)
		};
		var statusEventsTitle = new Label
		{
			Text = "Downloads (please leave app open)",
			FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label)),
			TextColor = Colors.White,
			HorizontalOptions = LayoutOptions.Center
		};
		statusEventsLayout.Children.Add(statusEventsTitle);
		var statusEventsList = new ListView(ListViewCachingStrategy.RecycleElement);
		statusEventsList.SetBinding(ListView.ItemsSourceProperty, new Binding("StatusEvents"));
		statusEventsList.HeightRequest = 100.0;
		statusEventsList.SelectionMode = ListViewSelectionMode.None;
		statusEventsList.BackgroundColor = Colors.Black;
		statusEventsList.ItemTemplate = new DataTemplate(CreateStatusEventView);
		statusEventsLayout.Children.Add(statusEventsList);
		StatusSection.Content = statusEventsLayout;
		contentLayout.Children.Add(StatusSection);

		var listContainer = new Grid();

		LoadingIndicator = new ActivityIndicator
		{
			IsRunning = true,
			IsVisible = true,
			HorizontalOptions = LayoutOptions.Center,
			VerticalOptions = LayoutOptions.Center,
			Color = Colors.WhiteSmoke
		};
		listContainer.Children.Add(LoadingIndicator);

		NoResultsContainer = new StackLayout
		{
			VerticalOptions = LayoutOptions.Center,
			HorizontalOptions = LayoutOptions.Center
		};
		NoResultsLabel = new Label
		{
			Text = "No maps found matching your search",
			HorizontalOptions = LayoutOptions.Center,
			VerticalOptions = LayoutOptions.Center,
			TextColor = Colors.Gray,
			IsVisible = false
		};
		NoResultsContainer.Children.Add(NoResultsLabel);
		NoItemsRefreshButton = new Button { Text = "Refresh and Download Maps" };
		NoItemsRefreshButton.Clicked += RefreshButton_Clicked;
		NoItemsRefreshButton.BackgroundColor = new Color(0.20392157f, 0.59607846f, 0.85882354f, 1f);
		NoItemsRefreshButton.TextColor = Colors.White;
		NoItemsRefreshButton.CornerRadius = 8;
		NoItemsRefreshButton.HorizontalOptions = LayoutOptions.Center;
		NoItemsRefreshButton.Margin = new Thickness(0.0, 20.0, 0.0, 0.0);
		NoItemsRefreshButton.IsVisible = false;
		NoResultsContainer.Children.Add(NoItemsRefreshButton);
		listContainer.Children.Add(NoResultsContainer);

		MapListView = new SfListView();
		MapListView.SetBinding(SfListView.ItemsSourceProperty, new Binding("AvailableMapsList"));
		MapListView.ItemSize = 200.0;
		MapListView.SelectionMode = Syncfusion.Maui.ListView.SelectionMode.Multiple;
		MapListView.HeightRequest = 2000.0;
		MapListView.IsStickyGroupHeader = true;
		MapListView.AllowGroupExpandCollapse = true;
		MapListView.AutoFitMode = Syncfusion.Maui.ListView.AutoFitMode.DynamicHeight;
		MapListView.Loaded += ListView_Loaded;
		var mapDataSource = new global::Syncfusion.Maui.DataSource.DataSource();
		mapDataSource.GroupDescriptors.Add(new global::Syncfusion.Maui.DataSource.GroupDescriptor { PropertyName = "Grouping" });
		MapListView.DataSource = mapDataSource;
		MapListView.GroupHeaderTemplate = new DataTemplate(CreateMapGroupHeaderView);
		MapListView.ItemTemplate = new DataTemplate(CreateMapItemView);
		listContainer.Children.Add(MapListView);

		contentLayout.Children.Add(listContainer);
		DownloadingScrollView.Content = contentLayout;
		mainGrid.Children.Add(DownloadingScrollView);
		rootLayout.Children.Add(mainGrid);

		popupMenuView = new ContentView
		{
			BackgroundColor = new Color(0.5019608f, 0.5019608f, 0.5019608f, 0.7529412f),
			Padding = new Thickness(10.0, 15.0),
			IsVisible = false
		};
		AbsoluteLayout.SetLayoutBounds(popupMenuView, new Rect(0.0, 0.0, 1.0, 1.0));
		AbsoluteLayout.SetLayoutFlags(popupMenuView, AbsoluteLayoutFlags.All);

		var popupFrame = new Frame
		{
			VerticalOptions = LayoutOptions.Center,
			HorizontalOptions = LayoutOptions.CenterAndExpand,
			BackgroundColor = Colors.DarkSlateGray,
			CornerRadius = 5f,
			BorderColor = Colors.Black,
			Padding = new Thickness(0.0),
			MaximumWidthRequest = 500.0
		};
		var popupScroll = new ScrollView
		{
			VerticalOptions = LayoutOptions.Start,
			HorizontalOptions = LayoutOptions.FillAndExpand,
			MaximumHeightRequest = 700.0
		};
		PopupStackLayout = new StackLayout
		{
			Orientation = StackOrientation.Vertical,
			Padding = new Thickness(15.0)
		};

		var filterHeaderGrid = new Grid
		{
			ColumnDefinitions = new ColumnDefinitionCollection(new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto))
		};
		var filterTitleLabel = new Label
		{
			Text = "Filter Maps",
			FontSize = Device.GetNamedSize(NamedSize.Large, typeof(Label)),
			TextColor = Colors.White,
			HorizontalOptions = LayoutOptions.Start,
			Margin = new Thickness(0.0, 0.0, 0.0, 15.0)
		};
		Grid.SetColumn(filterTitleLabel, 0);
		filterHeaderGrid.Children.Add(filterTitleLabel);
		var closeFilterButton = new Button
		{
			Text = "×",
			FontSize = Device.GetNamedSize(NamedSize.Large, typeof(Button)),
			FontAttributes = FontAttributes.Bold
		};
		Grid.SetColumn(closeFilterButton, 1);
		closeFilterButton.Clicked += FilterMenu_Clicked;
		closeFilterButton.BackgroundColor = Colors.Transparent;
		closeFilterButton.TextColor = Colors.White;
		closeFilterButton.Padding = new Thickness(5.0);
		closeFilterButton.HorizontalOptions = LayoutOptions.End;
		closeFilterButton.VerticalOptions = LayoutOptions.Start;
		filterHeaderGrid.Children.Add(closeFilterButton);
		PopupStackLayout.Children.Add(filterHeaderGrid);

		var districtLabel = new Label
		{
			Text = "District",
			FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
			TextColor = Colors.White,
			Margin = new Thickness(0.0, 5.0, 0.0, 5.0)
		};
		PopupStackLayout.Children.Add(districtLabel);

		districtPicker = new Picker
		{
			Title = "Select District",
			TitleColor = Colors.Gray,
			TextColor = Colors.White,
			BackgroundColor = new Color(0.2509804f, 0.2509804f, 0.2509804f, 1f),
			Margin = new Thickness(0.0, 0.0, 0.0, 15.0)
		};
		districtPicker.SetBinding(Picker.ItemsSourceProperty, new Binding("DistrictOptions"));
		districtPicker.SelectedIndexChanged += DistrictPicker_SelectedIndexChanged;
		PopupStackLayout.Children.Add(districtPicker);

		var timePeriodLabel = new Label
		{
			Text = "Time Period",
			FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
			TextColor = Colors.White,
			Margin = new Thickness(0.0, 5.0, 0.0, 5.0)
		};
		PopupStackLayout.Children.Add(timePeriodLabel);

		timePeriodGrid = new Grid
		{
			ColumnDefinitions = new ColumnDefinitionCollection(new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Star)),
			ColumnSpacing = 10.0,
			RowDefinitions = new RowDefinitionCollection(new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Auto)),
			RowSpacing = 10.0
		};

		var sixMonthsButton = new Button
		{
			Text = "Last 6 Months",
			BackgroundColor = new Color(0.3137255f, 0.3137255f, 0.3137255f, 1f),
			TextColor = Colors.White,
			BorderColor = Colors.Gray,
			BorderWidth = 1.0,
			CornerRadius = 5,
			Margin = new Thickness(0.0, 0.0, 0.0, 0.0)
		};
		Grid.SetRow(sixMonthsButton, 0);
		Grid.SetColumn(sixMonthsButton, 0);
		sixMonthsButton.Clicked += TimePeriod_6Months_Clicked;
		timePeriodGrid.Children.Add(sixMonthsButton);

		var oneYearButton = new Button
		{
			Text = "Last Year",
			BackgroundColor = new Color(0.3137255f, 0.3137255f, 0.3137255f, 1f),
			TextColor = Colors.White,
			BorderColor = Colors.Gray,
			BorderWidth = 1.0,
			CornerRadius = 5,
			Margin = new Thickness(0.0, 0.0, 0.0, 0.0)
		};
		Grid.SetRow(oneYearButton, 0);
		Grid.SetColumn(oneYearButton, 1);
		oneYearButton.Clicked += TimePeriod_1Year_Clicked;
		timePeriodGrid.Children.Add(oneYearButton);

		var twoYearsButton = new Button
		{
			Text = "Last 2 Years",
			BackgroundColor = new Color(0.3137255f, 0.3137255f, 0.3137255f, 1f),
			TextColor = Colors.White,
			BorderColor = Colors.Gray,
			BorderWidth = 1.0,
			CornerRadius = 5,
			Margin = new Thickness(0.0, 0.0, 0.0, 0.0)
		};
		Grid.SetRow(twoYearsButton, 1);
		Grid.SetColumn(twoYearsButton, 0);
		twoYearsButton.Clicked += TimePeriod_2Years_Clicked;
		timePeriodGrid.Children.Add(twoYearsButton);

		var fiveYearsButton = new Button
		{
			Text = "Last 5 Years",
			BackgroundColor = new Color(0.3137255f, 0.3137255f, 0.3137255f, 1f),
			TextColor = Colors.White,
			BorderColor = Colors.Gray,
			BorderWidth = 1.0,
			CornerRadius = 5,
			Margin = new Thickness(0.0, 0.0, 0.0, 0.0)
		};
		Grid.SetRow(fiveYearsButton, 1);
		Grid.SetColumn(fiveYearsButton, 1);
		fiveYearsButton.Clicked += TimePeriod_5Years_Clicked;
		timePeriodGrid.Children.Add(fiveYearsButton);
		PopupStackLayout.Children.Add(timePeriodGrid);

		var customRangeLabel = new Label
		{
			Text = "Custom Date Range",
			FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
			TextColor = Colors.White,
			Margin = new Thickness(0.0, 15.0, 0.0, 5.0)
		};
		PopupStackLayout.Children.Add(customRangeLabel);

		var dateRangeGrid = new Grid
		{
			ColumnDefinitions = new ColumnDefinitionCollection(new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Star)),
			ColumnSpacing = 10.0
		};

		var fromDateLayout = new StackLayout();
		Grid.SetColumn(fromDateLayout, 0);
		var fromDateLabel = new Label
		{
			Text = "From Date",
			TextColor = Colors.LightGray,
			FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label))
		};
		fromDateLayout.Children.Add(fromDateLabel);
		fromDatePicker = new DatePicker
		{
			Format = "dd/MM/yyyy",
			TextColor = Colors.White,
			BackgroundColor = new Color(0.2509804f, 0.2509804f, 0.2509804f, 1f),
			Date = new global::System.DateTime(1800, 1, 1),
			MinimumDate = new global::System.DateTime(1800, 1, 1)
		};
		fromDatePicker.DateSelected += DatePicker_DateSelected;
		fromDateLayout.Children.Add(fromDatePicker);
		dateRangeGrid.Children.Add(fromDateLayout);

		var toDateLayout = new StackLayout();
		Grid.SetColumn(toDateLayout, 1);
		var toDateLabel = new Label
		{
			Text = "To Date",
			TextColor = Colors.LightGray,
			FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label))
		};
		toDateLayout.Children.Add(toDateLabel);
		toDatePicker = new DatePicker
		{
			Format = "dd/MM/yyyy",
			TextColor = Colors.White,
			BackgroundColor = new Color(0.2509804f, 0.2509804f, 0.2509804f, 1f)
		};
		toDatePicker.DateSelected += DatePicker_DateSelected;
		toDateLayout.Children.Add(toDatePicker);
		dateRangeGrid.Children.Add(toDateLayout);
		PopupStackLayout.Children.Add(dateRangeGrid);

		var tideRangeLabel = new Label
		{
			Text = "Tide Height Range",
			FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
			TextColor = Colors.White,
			Margin = new Thickness(0.0, 15.0, 0.0, 5.0)
		};
		PopupStackLayout.Children.Add(tideRangeLabel);

		var tideRangeGrid = new Grid
		{
			RowDefinitions = new RowDefinitionCollection(new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Auto)),
			ColumnDefinitions = new ColumnDefinitionCollection(new ColumnDefinition(GridLength.Star))
		};

		tideRangeValueLabel = new Label
		{
			Text = "Range: 0.0 ft - 10.0 ft",
			TextColor = Colors.White,
			Margin = new Thickness(0.0, 0.0, 0.0, 10.0)
		};
		Grid.SetRow(tideRangeValueLabel, 0);
		tideRangeGrid.Children.Add(tideRangeValueLabel);

		tideRangeSlider = new SfRangeSlider();
		Grid.SetRow(tideRangeSlider, 1);
		tideRangeSlider.SetBinding(SfRangeSlider.MinimumProperty, new Binding("MinAvailableTideHeight"));
		tideRangeSlider.SetBinding(SfRangeSlider.MaximumProperty, new Binding("MaxAvailableTideHeight"));
		tideRangeSlider.SetBinding(SfRangeSlider.RangeStartProperty, new Binding("MinTideHeightFilter", BindingMode.TwoWay));
		tideRangeSlider.SetBinding(SfRangeSlider.RangeEndProperty, new Binding("MaxTideHeightFilter", BindingMode.TwoWay));
		tideRangeSlider.ShowLabels = false;
		tideRangeSlider.ShowTicks = false;
		tideRangeSlider.ValueChanged += TideRangeSlider_OnValueChanged;
		tideRangeGrid.Children.Add(tideRangeSlider);
		PopupStackLayout.Children.Add(tideRangeGrid);

		var tideRangeFrame = new Frame
		{
			BackgroundColor = new Color(0.2509804f, 0.2509804f, 0.2509804f, 1f),
			Padding = new Thickness(10.0, 5.0),
			Margin = new Thickness(0.0, 10.0, 0.0, 15.0),
			CornerRadius = 3f
		};
		availableRangeLabel = new Label
		{
			Text = "Available range: 0.0 m - 10.0 m",
			TextColor = Colors.LightGray,
			HorizontalOptions = LayoutOptions.CenterAndExpand,
			FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label))
		};
		tideRangeFrame.Content = availableRangeLabel;
		PopupStackLayout.Children.Add(tideRangeFrame);

		var applyFiltersButton = new Button { Text = "Apply Filters" };
		applyFiltersButton.Clicked += ApplyFilters_Clicked;
		applyFiltersButton.BackgroundColor = Colors.LightSeaGreen;
		applyFiltersButton.TextColor = Colors.White;
		applyFiltersButton.CornerRadius = 5;
		applyFiltersButton.Margin = new Thickness(0.0, 10.0, 0.0, 5.0);
		applyFiltersButton.Padding = new Thickness(0.0, 10.0);
		PopupStackLayout.Children.Add(applyFiltersButton);

		var resetFiltersButton = new Button { Text = "Reset Filters" };
		resetFiltersButton.Clicked += ResetFilters_Clicked;
		resetFiltersButton.BackgroundColor = new Color(0.3764706f, 0.3764706f, 0.3764706f, 1f);
		resetFiltersButton.TextColor = Colors.White;
		resetFiltersButton.CornerRadius = 5;
		resetFiltersButton.Margin = new Thickness(0.0, 5.0, 0.0, 0.0);
		resetFiltersButton.Padding = new Thickness(0.0, 10.0);
		PopupStackLayout.Children.Add(resetFiltersButton);

		popupScroll.Content = PopupStackLayout;
		popupFrame.Content = popupScroll;
		popupMenuView.Content = popupFrame;
		rootLayout.Children.Add(popupMenuView);
		Content = rootLayout;
	}

	/// <summary>
	/// One row of the downloads list (a ListView row, so a Cell): the map's name, its percent
	/// and speed. A tap hands the row to the view model's TapCommand, which offers to stop it.
	/// </summary>
	private object CreateStatusEventView()
	{
		// Tail truncation keeps the name on one line, so the star column can't push out the two
		// auto columns.
		var nameLabel = new Label
		{
			TextColor = Colors.WhiteSmoke,
			FontSize = 14,
			LineBreakMode = LineBreakMode.TailTruncation
		};
		nameLabel.SetBinding(Label.TextProperty, "Name");

		var percentLabel = new Label { TextColor = Colors.LightGray, FontSize = 12 };
		// The "P0" format multiplies by 100 with no decimals, so 0.42 shows as about "42%". The
		// spacing depends on culture.
		percentLabel.SetBinding(Label.TextProperty, new Binding("Percent", stringFormat: "{0:P0}"));

		var speedLabel = new Label { TextColor = Colors.LightGray, FontSize = 12 };
		// One decimal place, so 2.37 shows as "2.4 MB/s".
		speedLabel.SetBinding(Label.TextProperty, new Binding("TransferSpeed", stringFormat: "{0:F1} MB/s"));

		// The star column gives the name whatever width the auto-sized percent and speed columns
		// leave.
		var grid = new Grid
		{
			ColumnDefinitions =
			{
				new ColumnDefinition(GridLength.Star),
				new ColumnDefinition(GridLength.Auto),
				new ColumnDefinition(GridLength.Auto)
			},
			ColumnSpacing = 8,
			Padding = new Thickness(5, 2)
		};
		grid.Add(nameLabel, 0);
		grid.Add(percentLabel, 1);
		grid.Add(speedLabel, 2);

		var tap = new TapGestureRecognizer();
		// The source is the page, not the row, because the row's BindingContext is the status
		// event. The path through the page's BindingContext reaches the view model's TapCommand.
		tap.SetBinding(TapGestureRecognizer.CommandProperty, new Binding("BindingContext.TapCommand", source: NewMapPage));
		// "." passes the row's own status event as the command parameter.
		tap.SetBinding(TapGestureRecognizer.CommandParameterProperty, ".");
		grid.GestureRecognizers.Add(tap);

		// A ListView ItemTemplate must produce a Cell, so the grid is wrapped in a ViewCell.
		return new ViewCell { View = grid };
	}

	/// <summary>
	/// The list's group header is the view of MapGroupHeaderCell's cell.
	/// </summary>
	private object CreateMapGroupHeaderView() => ((ViewCell)new MapGroupHeaderCell().LoadDataTemplate()).View;

	/// <summary>
	/// One available map: name and Download button, description, district, date and size,
	/// the Recommended/Downloaded/New badges, and a preview image hidden in the
	/// "previewSection" layout that TogglePreview_Clicked finds from the card's Frame.
	/// </summary>
	private object CreateMapItemView()
	{
		var nameLabel = new Label
		{
			TextColor = Colors.WhiteSmoke,
			FontAttributes = FontAttributes.Bold,
			FontSize = 18,
			VerticalTextAlignment = TextAlignment.Center,
			VerticalOptions = LayoutOptions.Center,
			LineBreakMode = LineBreakMode.TailTruncation
		};
		nameLabel.SetBinding(Label.TextProperty, "Name");

		var downloadButton = new Button
		{
			Text = "Download",
			BackgroundColor = Color.FromArgb("#3498db"),
			TextColor = Colors.White,
			FontAttributes = FontAttributes.Bold,
			CornerRadius = 8,
			HeightRequest = 40,
			Margin = new Thickness(0, 8, 0, 0),
			HorizontalOptions = LayoutOptions.End
		};
		// Uses the same page-sourced path as the status row, so every card calls the one
		// view-model command and passes its own map item (next line).
		downloadButton.SetBinding(Button.CommandProperty, new Binding("BindingContext.DownloadMapClicked", source: NewMapPage));
		downloadButton.SetBinding(Button.CommandParameterProperty, ".");

		// The name takes the star width, and the button sits in the right-hand auto column.
		var header = new Grid
		{
			ColumnDefinitions =
			{
				new ColumnDefinition(GridLength.Star),
				new ColumnDefinition(GridLength.Auto),
				new ColumnDefinition(GridLength.Auto)
			},
			Margin = new Thickness(5, 0)
		};
		header.Add(nameLabel, 0);
		header.Add(downloadButton, 2);

		var descriptionLabel = new Label
		{
			LineBreakMode = LineBreakMode.WordWrap,
			TextColor = Colors.LightGray,
			FontSize = 14,
			Margin = new Thickness(5, 0)
		};
		descriptionLabel.SetBinding(Label.TextProperty, "Description");

		var details = new Grid
		{
			ColumnDefinitions =
			{
				new ColumnDefinition(GridLength.Auto),
				new ColumnDefinition(GridLength.Star),
				new ColumnDefinition(GridLength.Auto)
			},
			Margin = new Thickness(5, 0)
		};
		details.Add(CreateCaptionedValue("District:", new Binding("District")), 0);
		// Day/month/year order, the same format the filter's date pickers use.
		var date = CreateCaptionedValue("Date:", new Binding("ImageCreationDateTime", stringFormat: "{0:dd/MM/yyyy}"));
		date.HorizontalOptions = LayoutOptions.Center;
		details.Add(date, 1);
		var sizeLabel = new Label
		{
			FontSize = 12,
			TextColor = Colors.LightGray,
			VerticalOptions = LayoutOptions.Center,
			HorizontalOptions = LayoutOptions.End
		};
		// The "N2" format gives two decimals with group separators, so 1234.5 shows as "1,234.50
		// MB" in an English culture.
		sizeLabel.SetBinding(Label.TextProperty, new Binding("Size", stringFormat: "{0:N2} MB"));
		details.Add(sizeLabel, 2);

		var badges = new StackLayout { Orientation = StackOrientation.Horizontal, Margin = new Thickness(5, 0) };
		// Each badge shows only while its bound value is true.
		badges.Children.Add(CreateBadge("Recommended", Color.FromArgb("#FFD700"), new Binding("RecommendedDownload")));
		badges.Children.Add(CreateBadge("Downloaded", Color.FromArgb("#4CAF50"), new Binding("Downloaded")));
		// The converter is read from the page Resources on every card build. The `as` cast yields
		// null if that entry isn't an IValueConverter.
		badges.Children.Add(CreateBadge("New", Color.FromArgb("#FF5555"),
			new Binding("DownloadedTime", converter: Resources["DateToBool"] as IValueConverter)));

		// Tablets get a 400×300 box and other idioms 200×200.
		var previewImage = new Image
		{
			Aspect = Aspect.AspectFit,
			HorizontalOptions = LayoutOptions.Center,
			WidthRequest = DeviceInfo.Idiom == DeviceIdiom.Tablet ? 400 : 200,
			HeightRequest = DeviceInfo.Idiom == DeviceIdiom.Tablet ? 300 : 200,
			Margin = new Thickness(0, 8)
		};
		// The converter receives both the key and the "LargePreview_" prefix.
		previewImage.SetBinding(Image.SourceProperty, new Binding("LargeImagePreviewS3Key",
			converter: Resources["ImageConverter"] as IValueConverter, converterParameter: "LargePreview_"));
		var imageTap = new TapGestureRecognizer();
		// No Command is bound, so this parameter only reaches Image_Tapped through the event
		// arguments. Key "abc" gives "LargePreview_abc".
		imageTap.SetBinding(TapGestureRecognizer.CommandParameterProperty, new Binding("LargeImagePreviewS3Key", stringFormat: "LargePreview_{0}"));
		imageTap.Tapped += Image_Tapped;
		previewImage.GestureRecognizers.Add(imageTap);

		// Hidden until toggled. The StyleId string is the marker the lookup matches, so it can't
		// be renamed alone.
		var previewSection = new StackLayout { StyleId = "previewSection", IsVisible = false, Margin = new Thickness(5, 0) };
		previewSection.Children.Add(previewImage);

		var previewButton = new Button
		{
			Text = "Show Preview",
			FontSize = 12,
			HorizontalOptions = LayoutOptions.Center,
			BackgroundColor = Colors.Transparent,
			TextColor = Colors.LightGray
		};
		previewButton.Clicked += TogglePreview_Clicked;

		// The order of the children is the vertical order, so the preview opens just above its
		// button.
		var card = new StackLayout { Spacing = 8 };
		card.Children.Add(header);
		card.Children.Add(descriptionLabel);
		card.Children.Add(details);
		card.Children.Add(badges);
		card.Children.Add(previewSection);
		card.Children.Add(previewButton);

		// Returned bare rather than in a ViewCell, since SfListView templates take plain views.
		// With DynamicHeight the card's measured height, not ItemSize, sets the row height.
		return new Frame
		{
			BackgroundColor = Colors.DarkSlateGray,
			CornerRadius = 8,
			Margin = new Thickness(2, 4),
			Padding = 3,
			Content = card
		};
	}

	/// <summary>
	/// A caption in light gray followed by a value label bound to the given binding. It reads no
	/// page state, so it is static.
	/// </summary>
	private static StackLayout CreateCaptionedValue(string caption, Binding value)
	{
		var valueLabel = new Label
		{
			FontSize = 12,
			TextColor = Colors.White,
			VerticalOptions = LayoutOptions.Center,
			Margin = new Thickness(5, 0, 0, 0)
		};
		valueLabel.SetBinding(Label.TextProperty, value);
		var layout = new StackLayout { Orientation = StackOrientation.Horizontal };
		layout.Children.Add(new Label { Text = caption, FontSize = 12, TextColor = Colors.LightGray, VerticalOptions = LayoutOptions.Center });
		layout.Children.Add(valueLabel);
		return layout;
	}

	/// <summary>
	/// A small label with fixed text and colour. Its visibility follows the binding, so the bound
	/// value should be a bool or be converted to one.
	/// </summary>
	private static Label CreateBadge(string text, Color color, Binding isVisible)
	{
		var badge = new Label
		{
			Text = text,
			FontSize = 12,
			TextColor = color,
			BackgroundColor = Color.FromArgb("#333333"),
			Padding = new Thickness(6, 2),
			Margin = new Thickness(2, 0, 0, 2)
		};
		badge.SetBinding(VisualElement.IsVisibleProperty, isVisible);
		return badge;
	}
}
