/*
 * A MAUI content page whose constructor only builds the layout defined in its XAML.
 */
using System.Net.Mail;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Mapsui.Projections;
using Mapsui;
using Mapsui.Tiling.Layers;
using Mapsui.Layers;
using Mapsui.Styles;
using BruTile;
using BruTile.Wmts;
using Mapsui.UI.Maui;

using BrideZa.Services;


using NetTopologySuite.Geometries;

namespace BrideZa.Views;

public partial class NewBoundaryPage : ContentPage
{
	public NewBoundaryPage()
	{
		// Creates the controls declared in XAML; named elements stay unassigned until this call
		// runs.
		InitializeComponent();
	}
}
