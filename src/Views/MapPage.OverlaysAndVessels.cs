/*
 * Keeps the map page's layers and pins in step with stored state and live messages.
 * LoadMapOverlays reconciles the downloaded .mbtiles overlays with their LoadOnMap flags, may
 * prompt the user to download maps, and re-adds the polygon layer. CreateLocationMessageLayer
 * turns each location message into a MapPin: shared user positions are matched against the stored
 * groups, and AIS positions update the shared App.SeenAISTargets list. CreateSystemWaypointLayer
 * rebuilds or removes one named waypoint layer, and DelayedLineCheck polls the boundary distance
 * twice a second. Several App flags are shared between these steps; RefreshMapOverlays, for
 * example, decides whether existing overlay layers are torn down first.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Mapsui;
using Mapsui.Layers;
using Mapsui.Styles;
using Mapsui.Tiling.Layers;
using Mapsui.Projections;
using Mapsui.Widgets;
using Mapsui.UI.Maui;
using Mapsui.UI.Maui.Extensions;
using Microsoft.Maui.Networking;
using Brush = Mapsui.Styles.Brush;
using Point = Microsoft.Maui.Graphics.Point;
using Color = Mapsui.Styles.Color;
using BrideZa.Models;
using BrideZa.ViewModels;
using BrideZa.Services;

namespace BrideZa.Views
{

	public partial class MapPage : ContentPage
	{
		/// <summary>
		/// async void, so callers cannot await it. When delayedCheck is true it waits two seconds
		/// and then forces a full refresh by setting App.RefreshMapOverlays.
		/// </summary>
		public async void LoadMapOverlays(bool delayedCheck, bool displayOverlaysMissingError)
		{
			if (delayedCheck) {
				await Task.Delay(2000);
				App.RefreshMapOverlays = true;
			}
			_ = _vm.settings.IsSubValid;
			// Get maps overlays downloaded on the device
			var maps = await _vm.datastore.GetMapsAsync();

			var offlinemapDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "BrideZa");
			maps = maps.OrderByDescending(priority => priority.Priority, new SpecialComparer()); // Allow bottom priority maps to load first

			// Remove Layers if set to refresh
			if (App.RefreshMapOverlays) // Refresh the displayed map overlays
            {
				// During a refresh, every stored map that already has a layer is removed, so the
				// loop below rebuilds it with current settings such as opacity.
				foreach (var map in maps)
				{
					if (CheckLayerhasTag(map.FileName))
					{
						var item = FindMapLayer(map.FileName);
						mapView.Map.Layers.Remove(item);
					}
				}

				try{
					var item = FindMapLayer("DataLabelOverlay");

					if (item != null)
					{
						mapView.Map.Layers?.Remove(item);
					}
				}catch(Exception){
				}

				// The flag is cleared so that a later call without delayedCheck only adds or
				// removes layers that changed, instead of rebuilding all of them.
				App.RefreshMapOverlays = false;
			}


			bool isThereLayerSelected = false;
			foreach (var map in maps)
			{
				try{
					if(map.LoadOnMap == true){
						isThereLayerSelected = true;
						// A map that already has a layer is skipped, so repeated calls never stack
						// duplicate layers for the same file.
						if (CheckLayerhasTag(map.FileName)){
							continue;
						}

						// Only .mbtiles files are turned into layers, and the check ignores case.
						// Any other selected file produces an alert and is left off the map.
						if (map.FileName.ToLower().Contains(".mbtiles"))
						{
							var fileName = Path.GetFullPath(Path.Combine(offlinemapDir, map.FileName));
							var mbtilesLayer = CreateMbTilesLayer1(fileName, map.FileName, "CustomMap", map.MapOpacity);
							mapView.Map.Layers.Add(mbtilesLayer);
							_vm.settings.CurrentOverlay = map.Name;
						}else{
							await DisplayAlert("Unsupported", "Custom map " + map.Name + " is unsupported.", "Ok");
						}
					}else{
						// A map that is no longer marked LoadOnMap has its existing layer taken
						// off the map.
						if (CheckLayerhasTag(map.FileName))
						{
							var layerToShow = FindMapLayer(map.FileName);
							mapView.Map.Layers.Remove(layerToShow);
						}
					}
				}catch(Exception e){
					// The try block covers one map at a time, so a failing file is reported and
					// the loop goes on with the remaining maps.
					StopLoadingMap(map);
					await DisplayAlert("Error", "Could not load " + map.Name + ". Please try downloading the layer again.", "Ok");
				}
			}

			CreateSystemLabelLayer();

			// The prompt appears only if it has not been turned off, no map is selected, the
			// caller asked for it, no liability alert is pending, and billing is valid. Billing is
			// checked last, so its async call runs only when the cheaper checks already pass.
			if(_vm.settings.ShowPushDownloadPageAlert && !isThereLayerSelected && displayOverlaysMissingError && !App.PushLiabilityAlert && await App.billingCheck.CheckBillingValid()){
				var response = await DisplayActionSheet("It doesn't look like there are any local maps to display.\nWould you like to view recommended overlays?", "Not Now", "Don't show again","Download Maps");
				if(response == "Download Maps"){
					App.PushDownloadPage = true;
					App.LoadRecomendationsPopUp = true;
					((AppShell)Application.Current.MainPage).ChangeTab("ImageryTab");
				}else if(response == "Don't show again"){
					_vm.settings.ShowPushDownloadPageAlert = false;
					_vm.datastore.UpdateSetting(_vm.settings);
				}
			}
			
			offlinemapDir = null;

			// Load Boat Basemap Overlay
			try{
				// Removing any existing "Polygons" layer before adding a new one keeps exactly one
				// copy and places it last in the layer list, where Mapsui draws it above the
				// overlays.
				var overlayName = "Polygons";
				if (CheckLayerhasTag(overlayName))
				{
					var item = FindMapLayer(overlayName);
					mapView.Map.Layers.Remove(item);
				}

				mapView.Map.Layers.Add(CustomMapLayers.CreatePolygonLayer());
			}catch(Exception ex){
				Console.WriteLine("Failed to load basemap: \n" + ex);
			}
		}

		private void LocationMsgReceived(object sender, LocationMsgReceivedEventHandler e)
		{
			CreateLocationMessageLayer(e);
		}

		public async void CreateLocationMessageLayer(LocationMsgReceivedEventHandler e)
		{
			try{
				// The raw response is stored as JSON before any parsing, so it is kept even when a
				// later step throws.
				_lastWebsocketRecieved = JsonConvert.SerializeObject(e.LocationResponse);

				Group currentLocationGroup = null;

				// UpdatedTime is read as a count of UTC ticks. For example, a message last updated
				// 20 minutes ago passes the 60-minute cut-off and is flagged red. One updated 3
				// minutes ago gets neither flag, and one older than an hour is dropped.
				var updated_time_stamp = new DateTime(long.Parse(e.LocationResponse.LocationMessageInfo.UpdatedTime), DateTimeKind.Utc);
				var updated_time = updated_time_stamp.ToLocalTime();

				var isRedIcon = false;
				var isYellowIcon = false;

				//Change Icons after length of time
				if (updated_time < DateTime.Now.AddMinutes(-60))
					return;

				if (updated_time < DateTime.Now.AddMinutes(-15))
					isRedIcon = true;
				else if (updated_time < DateTime.Now.AddMinutes(-5))
					isYellowIcon = true;


				string message_tag = "LocationRecievedTag";
				var display_callout = true;
				var message_address = "";
				var message_maxvisible = 7;
				string uniqueIdentifierTmp = "";

				var message_icon = e.LocationResponse.IconName;

				if (e.LocationResponse.LocationType == "UserLocation")
				{
					//Check if it is a location of a group that should be displayed, to display the callout.
					foreach (var group in await _vm.datastore.GetGroups())
					{
						// A group counts only if it is shown on the map and its GUID appears in
						// the message. When several match, the last one wins. A null GUID is
						// replaced by a placeholder so Contains never receives null.
						if (group != null && group.LoadOnMap && e.LocationResponse.GroupGUIDs.Contains(group.GUID ?? "EmptyGUID"))
						{
							currentLocationGroup = group;
						}
					}

					if (currentLocationGroup == null)
					{
						// With no displayed group, one pin is added per group GUID, each with its
						// callout turned off, and the method returns without building the single
						// pin below.
						foreach (var groupGuid in e.LocationResponse.GroupGUIDs)
						{
							MainThread.BeginInvokeOnMainThread(() =>
							{
								var pin = new MapPin();

								pin.Tag = "UserShared:" + e.LocationResponse.UserGUID + "-Group:" + groupGuid;
								pin.UniqueIdentifier = "";
								pin.MaxVisible = 9;
								var location = new Location(double.Parse(e.LocationResponse.LocationMessageInfo.Lat), double.Parse(e.LocationResponse.LocationMessageInfo.Lng));
								var distanceTo = new CoordinateSharp.Distance(new CoordinateSharp.Coordinate(), new CoordinateSharp.Coordinate());
								try{	
									// If the distance to the device cannot be computed, the
									// distance built from two default coordinates is shown
									// instead.
									distanceTo = GetDistanceBetweenPointandDevice(location,App.CurrentPosition);
								}catch(Exception){}
								
								pin.Address = "Distance: " + distanceTo.NauticalMiles.ToString("#.00") + "nm\nknts: " + e.LocationResponse.LocationMessageInfo.Spd;
								pin.Icon = null;
								pin.DisplayCallout = false;


								if (e.LocationResponse.IconName != null && e.LocationResponse.IconName.Contains("BrideZa.Icons"))
								{
									// Icon names that contain the other namespace prefix are
									// rewritten to the embedded resource prefix by keeping the
									// text after the split. A null icon name becomes the default
									// boat icon.
									var r = e.LocationResponse.IconName.Split("BrideZa.Icons.");
									string iconString = r.Last();
									
									e.LocationResponse.IconName = "DrasaRo.Resources.Icons." + iconString;
								}
								else if (e.LocationResponse.IconName == null)
								{
									e.LocationResponse.IconName = "DrasaRo.Resources.Icons.boaticon-outlined.png";
								}
								
								pin.IconImageKey = e.LocationResponse.IconName;
								mapView.Pins.Add(pin);
							});
						}
						return;
					}
					else
					{
						// The tag combines the user, the first group GUID and the update time in
						// UTC ticks, so pins from different updates carry different tags.
						message_tag = $"UserShared:{e.LocationResponse.UserGUID}-Group:{e.LocationResponse.GroupGUIDs[0]}-Updated:{updated_time.ToUniversalTime().Ticks}";

						// The user GUID becomes the pin's unique identifier, and the replacement
						// step below uses it to drop this user's previous pin.
						uniqueIdentifierTmp = e.LocationResponse.UserGUID;
						message_maxvisible = 9;
						var location = new Location(double.Parse(e.LocationResponse.LocationMessageInfo.Lat), double.Parse(e.LocationResponse.LocationMessageInfo.Lng));
						var distanceTo = new CoordinateSharp.Distance(new CoordinateSharp.Coordinate(), new CoordinateSharp.Coordinate());
						try{
							distanceTo = GetDistanceBetweenPointandDevice(location,App.CurrentPosition);
						}catch(Exception){}

						message_address = "Distance: " + distanceTo.NauticalMiles.ToString("#.00") + "nm\nknts: " + e.LocationResponse.LocationMessageInfo.Spd;
						display_callout = currentLocationGroup.DisplayCallout;
					}
				}
				else if (e.LocationResponse.LocationType == "AIS_Update")
				{
					//Handle AIS Update
					lock (App.SeenAISTargets)
					{
						// The lock serialises access to the shared target list. An existing target
						// with the same MMSI is updated in place; otherwise a new entry is added,
						// so each MMSI appears once when every write takes this lock.
						AISTarget target = App.SeenAISTargets.FirstOrDefault(aisTarget => aisTarget.MMSI == e.LocationResponse.MMSI);
						if (target != null)
						{
							target.Latitude = double.Parse(e.LocationResponse.LocationMessageInfo.Lat);
							target.Longitude = double.Parse(e.LocationResponse.LocationMessageInfo.Lng);
							target.LastUpdated = updated_time.ToLocalTime();
						}
						else
						{
							App.SeenAISTargets.Add(new AISTarget
							{
								MMSI = e.LocationResponse.MMSI,
								Latitude = double.Parse(e.LocationResponse.LocationMessageInfo.Lat),
								Longitude = double.Parse(e.LocationResponse.LocationMessageInfo.Lng),
								Name = e.LocationResponse.Vessel,
								LastUpdated = updated_time.ToLocalTime()
							});
						}
					}
					
					// Targets are recorded in the list even when AIS vessels are hidden; only the
					// pin is skipped.
					if (_vm.settings.ShowAISVessels)
					{
						// The allowed-MMSI filter applies only when the allowed list has entries.
						// An empty list lets every target through.
						if (App.AppSettings != null && App.AppSettings.AllowedAISDestinations.Count > 0 && !App.AppSettings.AllowedAISDestinations.Any(d => d.MMSI == e.LocationResponse.MMSI))
						{
							return; //Do not show this AIS target, it is not in the allowed destinations
						}
						
						if(e.LocationResponse.LocationMessageInfo.Hdg == "511")
						{
							//Ship is stationary.
							message_icon = "DrasaRo.Resources.Icons.boaticonstationary.png";
						}else{
							//Ship is moving.
							message_icon = "DrasaRo.Resources.Icons.boaticon-outlined-green.png";
						}

						message_address = "knts: " + e.LocationResponse.LocationMessageInfo.Spd + " Seen: " + updated_time.ToLocalTime().ToShortTimeString();
						message_tag = "MMSI:" + e.LocationResponse.MMSI + "-Group:AIS_Boat-Updated:" + updated_time.Ticks;
						// Because the MMSI is used as the unique identifier, each vessel keeps a
						// single pin that moves with every update.
						uniqueIdentifierTmp = e.LocationResponse.MMSI;
						message_maxvisible = 7; //Means this pin will only be displayed when zoom level is higher than 7
						display_callout = _vm.settings.ShowAISLabels;
					}
					else
					{
						return;
					}
				}
				else if (e.LocationResponse.LocationType == "Plane_Update")
				{
					//Handle ADS-B Update
					return;
				}

				// Ensure pin icon is valid and not default if not - Check pin icon is valid
				Assembly assembly = GetType().GetTypeInfo().Assembly;

				// The chosen icon must exactly match an embedded resource name. If it does not,
				// the default boat icon is used, so a pin never refers to an image that cannot be
				// loaded.
				var testList = assembly.GetManifestResourceNames().ToList();
				bool usedefault_boat = true;
				foreach (var item in testList)
				{
					if (item == message_icon)
					{
						usedefault_boat = false;
						break;
					}
				}

				if (usedefault_boat == true)
				{
					message_icon = "DrasaRo.Resources.Icons.boaticon-outlined.png";
				}

				// Load Image from File and rename for display
				if (message_icon.Contains("BrideZa.Icons"))
				{
					var r = message_icon.Split("BrideZa.Icons.");
					string iconString = r.Last();
					message_icon = "DrasaRo.Resources.Icons." + iconString;
				}
				else if (message_icon == null)
				{
					message_icon = "DrasaRo.Resources.Icons.boaticon-outlined.png";
				}

				var position1 = new Position(double.Parse(e.LocationResponse.LocationMessageInfo.Lat), double.Parse(e.LocationResponse.LocationMessageInfo.Lng));
				// Pins are built and changed on the main thread because mapView.Pins belongs to
				// the UI. The lambda captures the values computed above.
				MainThread.BeginInvokeOnMainThread(() =>
				{
					try
					{
						var pin = new MapPin();
						pin.Position = position1;
						pin.Label = e.LocationResponse.Vessel;
						pin.Tag = message_tag;
						pin.Address = message_address;
						pin.Icon = null;
						pin.DisplayCallout = display_callout;
						pin.UniqueIdentifier = uniqueIdentifierTmp;
						pin.MaxVisible = message_maxvisible;
						pin.IconImageKey = message_icon;
						// The sender's earlier pin is replaced by this update.
						foreach (var old in mapView.Pins.OfType<MapPin>().Where(p => uniqueIdentifierTmp != "" && p.UniqueIdentifier == uniqueIdentifierTmp).ToList())
							mapView.Pins.Remove(old);
						mapView.Pins.Add(pin);
					}catch(Exception){
					}
				});
			}catch(Exception){}
		}

		/// <summary>
		/// The layer is rebuilt from newly created features each time it is enabled. Any existing
		/// layer with the same name is removed first, so at most one copy stays on the map.
		/// </summary>
		public async void CreateSystemWaypointLayer()
		{
			try{
				const string layerName = "SystemWaypointLayer";
				
				if (_vm?.settings != null && _vm.settings.DisplaySystemWaypoints)
				{
					var features = await CreateFeatureWithDefaultStyle();
					var foundLayer = mapView.Map.Layers.FindLayer(layerName).FirstOrDefault();
					if (foundLayer != null)
					{
						mapView.Map.Layers.Remove(foundLayer);
					}
					// The layer's fill and outline are fully transparent and zero width, so the
					// layer adds no visible shape of its own. MaxVisible turns the configured zoom
					// level into a Mapsui resolution, above which the layer is hidden.
					var waypointLayer = new MemoryLayer
					{
						Name = layerName,
						Features = features,
						Opacity = this._layerOpacity,
						Style = new VectorStyle
						{
							Fill = new Mapsui.Styles.Brush(Mapsui.Styles.Color.Transparent),
							Outline =new Mapsui.Styles.Pen
							{
								Color = Mapsui.Styles.Color.Transparent,
								Width = 0
							}
						},
						MaxVisible = App.AppSettings.SystemWaypointZoomLevel.ToMapsuiResolution()
					};
					mapView.Map.Layers.Add(waypointLayer);
				}else{
					var foundLayer = mapView.Map.Layers.FindLayer(layerName).FirstOrDefault();
					if (foundLayer != null)
					{
						mapView?.Map?.Layers?.Remove(foundLayer);
					}
				}
			}catch(Exception){}
		}
		
		/// <summary>
		/// async void and never-ending while checks succeed, so it should be started only once per
		/// page. Starting it again runs two loops side by side.
		/// </summary>
		public async void DelayedLineCheck(){ // Line_Check_Monitor
			while (true)
			{
				try
				{
					// The boundary distance is checked every 500 ms until a check fails.
					// After a failure an alert is shown and the loop stops.
					await Task.Delay(500);
					CheckLineDistance(App.CurrentPosition);
				}
				catch{
					// The alert is raised on the main thread because the exception is caught
					// inside the background loop.
					MainThread.BeginInvokeOnMainThread(() => {
						DisplayAlert("Error", "Failed to get distance to boundary line. Please restart the App to re-enable line monitor.", "Ok");
					});
					break;
				}
			}
		}
	}
}
