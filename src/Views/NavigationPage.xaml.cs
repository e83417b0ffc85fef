using Mapsui.Layers;
using BrideZa.ViewModels;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Devices;
using Plugin.InAppBilling;
using System.Xml.Serialization;
using Newtonsoft.Json;
using Mapsui.Extensions;
using Amazon.CognitoIdentity;
using Amazon;
using Amazon.Extensions.CognitoAuthentication;
using Amazon.Runtime;
using Microsoft.Maui.Devices.Sensors;
using CommunityToolkit.Maui.Views;
using CommunityToolkit.Mvvm.ComponentModel;
using Shiny.Locations;
using Microsoft.Extensions.Logging;
using System.Linq.Expressions;
using Microsoft.Maui.Storage;

#if ANDROID
using Android;
using Android.App;
using Android.Content;
using AndroidX.Core.Content;
#endif

namespace BrideZa.Views
{
    //*************************************************************************
    public partial class MapPage : ContentPage
    {
        #region template
        DataTemplate LoadDataTemplate()
        {
            var fieldValueTrackDT = 
                new DataTemplate(() =>
                    {
                        StackLayout stack = new StackLayout { Margin = new Thickness(0, 5, 0, 5) };

                        TapGestureRecognizer tapGesture = new TapGestureRecognizer();
                        tapGesture.Tapped += TrackLine_tapped;
                        tapGesture.SetBinding(TapGestureRecognizer.CommandParameterProperty, new Binding("."));

                        Label nameLabel = new Label();
                        nameLabel.SetBinding(Label.TextProperty, new Binding("Name"));

                        Label descriptionLabel = new Label() { HorizontalOptions = LayoutOptions.StartAndExpand };
                        descriptionLabel.SetBinding(Label.TextProperty, new Binding("Description"));

                        StackLayout stackLayout =
                               new StackLayout()
                               {
                                   Padding = new Thickness(5),
                                   Children =
                                   {
                                       new StackLayout()
                                       {
                                           Orientation = StackOrientation.Horizontal,
                                           GestureRecognizers =
                                           {
                                               tapGesture,
                                           },
                                           Children =
                                            {
                                                nameLabel,
                                                descriptionLabel
                                            }
                                       }
                                   }
                               };
                        stack.Children.Add(stackLayout);
                        BoxView lineView = new BoxView
                        {
                            HeightRequest = 1,
                            Color = Colors.Gray,
                            Margin = new OnIdiom<Thickness> { Tablet = new Thickness(100, 0), Phone = new Thickness(30, 0) }
                        };
                        stack.Children.Add(lineView);
                        return stack;
                    });

            return fieldValueTrackDT;
        }

        #endregion template
    }
}
