/*
 * Shows a popup listing document categories, each an expandable card whose body lists that
 * category's documents with a View button, and hands the chosen document back to the caller. The
 * constructor builds the whole view tree in code: a header row with a title and Close button sits
 * above a scrolling list bound to the collection passed in, and that list's item template nests a
 * second list bound to each category's DocumentsList. One TaskCompletionSource links the two ways
 * out. A View tap completes it with the tapped document, and the Closed event completes it with
 * null. The task keeps whichever outcome came first. Callers show the popup and await
 * GetResultAsync.
 */
using BrideZa.Models;
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Graphics;

namespace BrideZa.Views.Popups
{
    /// <summary>
    /// The view tree is built entirely in code. Beyond that tree, the only state is the result
    /// source and its guard flag.
    /// </summary>
    public class DocumentStorePopup : BasePopup
    {
        /// <summary>
        /// Held as the outer list's ItemsSource, not copied. Because it is observable, categories
        /// added or removed later appear in the list without rebuilding the popup.
        /// </summary>
        private ObservableCollection<FishingDocContainer> _documentStoreList;
        /// <summary>
        /// Completed at most once, with the document from the first View tap, or null on dismissal.
        /// </summary>
        private TaskCompletionSource<FishingDocument> _tcs;
        /// <summary>
        /// Set by the first View tap so that later taps return early. This matters because
        /// SetResult throws on a source that is already completed, unlike the TrySetResult used on
        /// close.
        /// </summary>
        private bool _isCompleted = false;

        /// <summary>
        /// Takes the caller's category collection and builds the full view tree synchronously. The
        /// result task exists as soon as construction returns.
        /// </summary>
        public DocumentStorePopup(ObservableCollection<FishingDocContainer> documentStoreList)
        {
            // Created before the Closed handler is attached, so that handler always has a source
            // to complete.
            _tcs = new TaskCompletionSource<FishingDocument>();
            // Dismissed without a View tap (Close button or a tap outside), the task completes with null.
            Closed += (s, e) => _tcs.TrySetResult(null);
            _documentStoreList = documentStoreList;

            // The popup takes 90% of the display's width and 80% of its height, e.g. a 1080 x 2400
            // display at density 3 gives 324 x 640.
            Size = new Size(DeviceDisplay.MainDisplayInfo.Width / DeviceDisplay.MainDisplayInfo.Density * 0.9, DeviceDisplay.MainDisplayInfo.Height / DeviceDisplay.MainDisplayInfo.Density * 0.8);

            // Main layout with header and content area
            var mainGrid = new Grid
            {
                RowDefinitions = {
                    new RowDefinition { Height = GridLength.Auto },
                    new RowDefinition { Height = GridLength.Star }
                },
                BackgroundColor = Colors.DarkSlateGray,
                Padding = new Thickness(15)
            };

            // Header with title and close button
            var headerGrid = new Grid
            {
                ColumnDefinitions = { new ColumnDefinition { Width = GridLength.Star }, new ColumnDefinition { Width = GridLength.Auto } },
                Margin = new Thickness(0, 0, 0, 15)
            };

            var titleLabel = new Label
            {
                Text = "Document Store",
                FontSize = 22,
                FontAttributes = FontAttributes.Bold,
                TextColor = Colors.White,
                VerticalOptions = LayoutOptions.Center
            };

            var closeButton = new Button
            {
                Text = "Close",
                BackgroundColor = Colors.Black,
                TextColor = Colors.White,
                Padding = new Thickness(10, 5),
                CornerRadius = 5
            };
            // Close dismisses the popup; its Closed event completes a still pending task with null.
            closeButton.Clicked += (s, e) => ClosePopup();

            // Grid.Add takes the column, then the row. The title fills the star column, and the
            // Close button sizes to its text in the Auto column on the right.
            headerGrid.Add(titleLabel, 0, 0);
            headerGrid.Add(closeButton, 1, 0);
            // The header takes the Auto row. The scroll view later takes the star row, so the list
            // gets all the remaining height.
            mainGrid.Add(headerGrid, 0, 0);

            // Content area with docs
            var contentScrollView = new ScrollView
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Always
            };

            // Spacing only separates children, and categoryList is the only child added to this
            // stack.
            var contentStack = new VerticalStackLayout
            {
                Spacing = 10
            };

            // Categories and documents list
            var categoryList = new CollectionView
            {
                ItemsSource = _documentStoreList,
                SelectionMode = SelectionMode.None,
                ItemSizingStrategy = ItemSizingStrategy.MeasureAllItems,
                BackgroundColor = Colors.Transparent,
                EmptyView = new Label { Text = "No documents available", TextColor = Colors.White, HorizontalOptions = LayoutOptions.Center, VerticalOptions = LayoutOptions.Center, FontSize = 16 },
                ItemTemplate = new DataTemplate(() =>
                {
                    // The template runs for each item view the list realizes. That view's
                    // BindingContext is one FishingDocContainer from the collection, and every
                    // path binding below resolves against it.
                    var categoryContainer = new VerticalStackLayout
                    {
                        Margin = new Thickness(0, 0, 0, 10)
                    };

                    // Starts collapsed, so only the category header shows until the user taps it
                    // to open the document list.
                    var expander = new CommunityToolkit.Maui.Views.Expander
                    {
                        IsExpanded = false
                    };

                    var header = new Frame
                    {
                        BackgroundColor = Colors.Black,
                        Padding = new Thickness(10),
                        CornerRadius = 5,
                        BorderColor = Colors.Gray
                    };

                    var headerContent = new Grid
                    {
                        ColumnDefinitions = { new ColumnDefinition { Width = GridLength.Star }, new ColumnDefinition { Width = GridLength.Auto } },
                        RowDefinitions = { new RowDefinition { Height = GridLength.Auto }, new RowDefinition { Height = GridLength.Auto } }
                    };

                    var nameLocator = new Label
                    {
                        FontSize = 18,
                        FontAttributes = FontAttributes.Bold,
                        TextColor = Colors.White
                    };
                    nameLocator.SetBinding(Label.TextProperty, "Name");

                    // A fixed hint whose text is not bound to the expander's state.
                    var expandLabel = new Label
                    {
                        Text = "Expand",
                        TextColor = Colors.LightBlue,
                        HorizontalOptions = LayoutOptions.End,
                        VerticalOptions = LayoutOptions.Center,
                        FontSize = 14
                    };

                    headerContent.Add(nameLocator, 0, 0);
                    headerContent.Add(expandLabel, 1, 0);

                    var descriptionLocator = new Label
                    {
                        TextColor = Colors.LightGray,
                        Margin = new Thickness(0, 5, 0, 0),
                        MaxLines = 2,
                        LineBreakMode = LineBreakMode.TailTruncation,
                        FontSize = 14
                    };
                    descriptionLocator.SetBinding(Label.TextProperty, "Description");

                    headerContent.Add(descriptionLocator, 0, 1);
                    // Spanning both columns lets the description run under the Expand label
                    // instead of stopping at the edge of the star column.
                    Grid.SetColumnSpan(descriptionLocator, 2);

                    header.Content = headerContent;
                    expander.Header = header;

                    var contentFrame = new Frame
                    {
                        BackgroundColor = Colors.DarkGray,
                        Padding = new Thickness(10),
                        CornerRadius = 0,
                        HasShadow = false,
                        BorderColor = Colors.Transparent
                    };

                    var documentsList = new VerticalStackLayout();

                    var nestedDocList = new CollectionView
                    {
                        SelectionMode = SelectionMode.None,
                        BackgroundColor = Colors.Transparent,
                        EmptyView = new Label { Text = "No documents in this category", TextColor = Colors.White, HorizontalOptions = LayoutOptions.Center, FontSize = 14 },
                        ItemTemplate = new DataTemplate(() =>
                        {
                            // Create document item
                            var documentItem = new Frame
                            {
                                BackgroundColor = Colors.Black,
                                Margin = new Thickness(0, 0, 0, 8),
                                Padding = new Thickness(10),
                                CornerRadius = 5,
                                BorderColor = Colors.DimGray
                            };

                            // The name and the View button share the top row. The description
                            // fills the bottom row beneath both.
                            var itemContent = new Grid
                            {
                                ColumnDefinitions = { new ColumnDefinition { Width = GridLength.Star }, new ColumnDefinition { Width = GridLength.Auto } },
                                RowDefinitions = { new RowDefinition { Height = GridLength.Auto }, new RowDefinition { Height = GridLength.Auto } }
                            };

                            var nameLabel = new Label
                            {
                                VerticalOptions = LayoutOptions.CenterAndExpand,
                                TextColor = Colors.White,
                                FontAttributes = FontAttributes.Bold,
                                FontSize = 16
                            };
                            nameLabel.SetBinding(Label.TextProperty, "Name");

                            // View button
                            var viewButton = new Button
                            {
                                Text = "View",
                                WidthRequest = 80,
                                BackgroundColor = Colors.DarkSlateBlue,
                                TextColor = Colors.White,
                                CornerRadius = 5,
                                Margin = new Thickness(0),
                                VerticalOptions = LayoutOptions.Center,
                                HorizontalOptions = LayoutOptions.End
                            };
                            // Every realized document view subscribes the popup's one handler. The
                            // button's inherited BindingContext decides which document a tap
                            // means; no captured variable does.
                            viewButton.Clicked += OnDocumentViewClicked;

                            // Add to grid
                            itemContent.Add(nameLabel, 0, 0);
                            itemContent.Add(viewButton, 1, 0);

                            var nameDescLabel = new Label
                            {
                                TextColor = Colors.LightGray,
                                Margin = new Thickness(0, 5, 0, 0),
                                MaxLines = 2,
                                LineBreakMode = LineBreakMode.TailTruncation,
                                FontSize = 14
                            };
                            nameDescLabel.SetBinding(Label.TextProperty, "Description");

                            itemContent.Add(nameDescLabel, 0, 1);
                            Grid.SetColumnSpan(nameDescLabel, 2);

                            documentItem.Content = itemContent;
                            return documentItem;
                        })
                    };

                    // Resolved against the outer item's context, so each category shows its own
                    // DocumentsList. Each nested item's context is an element of that list, which
                    // the View handler checks for a FishingDocument.
                    nestedDocList.SetBinding(CollectionView.ItemsSourceProperty, "DocumentsList");

                    // Add to layout
                    documentsList.Add(nestedDocList);
                    contentFrame.Content = documentsList;
                    expander.Content = contentFrame;
                    categoryContainer.Add(expander);

                    return categoryContainer;
                })
            };

            // The MeasureAllItems setting on categoryList measures each category row on its own
            // rather than reusing the first row's height.
            contentStack.Add(categoryList);
            contentScrollView.Content = contentStack;
            // Row 1 is the star row, so the scroll view gets the height left below the header.
            mainGrid.Add(contentScrollView, 0, 1);

            Content = mainGrid;
        }

        /// <summary>
        /// Completes the task with the document behind the tapped button. A tap is ignored if the
        /// sender isn't a Button or its context isn't a FishingDocument, and the flag stays unset,
        /// so a later valid tap can still complete the task.
        /// </summary>
        private void OnDocumentViewClicked(object sender, EventArgs e)
        {
            if (_isCompleted) return;

            if (sender is Button button && button.BindingContext is FishingDocument document)
            {
                // The popup stays open after this. Closing it later calls TrySetResult, which
                // finds the task already done and leaves the document as the result.
                _isCompleted = true;
                _tcs.SetResult(document);
            }
        }

        /// <summary>
        /// Called by the Close button. When dismissed this way, the Closed handler decides the
        /// result.
        /// </summary>
        private void ClosePopup()
        {
            Close();
        }

        /// <summary>
        /// The task completes when a View button is tapped. If the popup is dismissed first, this
        /// task completes with null.
        /// </summary>
        public Task<FishingDocument> GetResultAsync()
        {
            // Each call returns the same task. Callers can await it before or after the popup
            // closes and will see the same outcome.
            return _tcs.Task;
        }
    }
}
