/*
 * Shows a PDF from a caller-supplied stream in a popup sized to most of the screen and reports how
 * the popup was closed. The constructor sizes the popup, builds its content, and hooks the Closed
 * event that completes a task the caller awaits through GetResultAsync. If building the viewer or
 * loading the document throws, an error message with its own close button replaces the viewer. The
 * normal close button yields true, the error close button yields false.
 */
using System;
using System.IO;
using CommunityToolkit.Maui.Views;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Devices;
using Syncfusion.Maui.PdfViewer;
using System.Threading.Tasks;

namespace BrideZa.Views.Popups
{
    public class AnnouncementViewerPopup : Popup
    {
        /// <summary>
        /// Handed straight to the viewer's LoadDocument; this class never disposes it.
        /// </summary>
        private readonly Stream _documentStream;
        /// <summary>
        /// Set inside CreatePdfViewer, which the constructor calls.
        /// </summary>
        private SfPdfViewer _pdfViewer = null!;
        /// <summary>
        /// Bridges the Closed event to an awaitable result.
        /// </summary>
        private readonly TaskCompletionSource<bool> _tcs = new();

        public AnnouncementViewerPopup(Stream documentStream)
        {
            _documentStream = documentStream;
            // For example, a 1080×2400 pixel display at density 2.75 is about 393×873 units,
            // giving a popup of about 373×785.
            Size = new Size(WindowWidth * 0.95, WindowHeight * 0.9);
            Color = Colors.White;

            // Needs _documentStream already set, because the document is loaded during this call.
            CreatePdfViewer();
            // GetResultAsync completes when the popup closes, with the result Close was given.
            Closed += (s, e) => _tcs.TrySetResult(e.Result is true);
        }

        /// <summary>
        /// Divides raw pixels by density to get device-independent units, the units Size expects.
        /// </summary>
        private double WindowWidth => DeviceDisplay.MainDisplayInfo.Width / DeviceDisplay.MainDisplayInfo.Density;
        private double WindowHeight => DeviceDisplay.MainDisplayInfo.Height / DeviceDisplay.MainDisplayInfo.Density;

        private void CreatePdfViewer()
        {
            // Any exception here, including one from LoadDocument, swaps in the fallback layout
            // instead of propagating out of the constructor.
            try
            {
                // Create a close button at the top
                var closeButton = new Button
                {
                    Text = "Close",
                    HorizontalOptions = LayoutOptions.End,
                    Margin = new Thickness(0, 0, 10, 0)
                };

                closeButton.Clicked += (s, e) => 
                {
                    // The Closed handler turns this true into the awaited result.
                    Close(true);
                };
                
                // Create the PDF viewer with minimal options
                _pdfViewer = new SfPdfViewer
                {
                    HorizontalOptions = LayoutOptions.Fill,
                    VerticalOptions = LayoutOptions.Fill
                };

                // Load the document
                _pdfViewer.LoadDocument(_documentStream);
                
                // Layout with button at top and PDF viewer filling the rest
                var container = new Grid
                {
                    RowDefinitions =
                    {
                        new RowDefinition { Height = GridLength.Auto },
                        new RowDefinition { Height = GridLength.Star }
                    }
                };
                
                container.Add(closeButton, 0, 0);
                container.Add(_pdfViewer, 0, 1);
                Grid.SetRowSpan(_pdfViewer, 2);
                
                Content = container;
            }
            catch (Exception ex)
            {
                // Fallback UI if PDF rendering fails
                Content = new VerticalStackLayout
                {
                    Padding = 20,
                    Children = 
                    {
                        new Label { Text = "Error loading PDF", FontSize = 18, HorizontalOptions = LayoutOptions.Center },
                        new Label { Text = ex.Message, FontSize = 14, HorizontalOptions = LayoutOptions.Center, Margin = new Thickness(0, 10, 0, 0) },
                        new Button 
                        { 
                            Text = "Close", 
                            HorizontalOptions = LayoutOptions.Center, 
                            Margin = new Thickness(0, 20, 0, 0),
                            Command = new Command(() => Close(false))
                        }
                    }
                };
            }
        }

        /// <summary>
        /// Resolves true only when Close received true; any other closing gives false.
        /// </summary>
        public Task<bool> GetResultAsync() => _tcs.Task;
    }
}
