/*
 * Builds the forecast list's item template in code, rendering each item as a vertical stack of
 * four centred labels bound to its datetime, temp, windspeed and icon values, with degree and Mph
 * suffixes added by string formats.
 */
using BrideZa.ViewModels;
using System.Xml.Serialization;
using Microsoft.Maui;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Storage;
using Microsoft.Maui.Controls;
namespace BrideZa.Views;

public partial class WeatherDetail : ContentPage
{
	private static DataTemplate CreateForecastItemTemplate()
	{
		// The factory runs for each created item, so every item gets its own layout and labels.
		return new DataTemplate(() =>
		{
			var layout = new StackLayout();
			layout.Children.Add(CreateCentredLabel(new Binding("datetime")));
			layout.Children.Add(CreateCentredLabel(new Binding("temp", stringFormat: "{0}°")));
			layout.Children.Add(CreateCentredLabel(new Binding("windspeed", stringFormat: "{0} Mph")));
			layout.Children.Add(CreateCentredLabel(new Binding("icon", stringFormat: "{0}")));
			return layout;
		});
	}

	private static Label CreateCentredLabel(BindingBase textBinding)
	{
		var label = new Label();
		label.SetBinding(Label.TextProperty, textBinding);
		label.HorizontalOptions = LayoutOptions.CenterAndExpand;
		return label;
	}
}
