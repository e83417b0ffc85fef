/*
 * Lets the user edit a whitelist of AIS targets keyed by MMSI, alongside a list of targets seen
 * recently in App.SeenAISTargets that are not yet on it. The allowed list is copied from the
 * settings into an observable collection bound to one view, and the seen list is rebuilt into
 * another. Each add, remove or clear changes the allowed collection first, then SaveChanges pushes
 * it to both settings objects and the datastore, the seen list is refreshed, and the count labels
 * are updated last.
 */
using BrideZa.Models;
using BrideZa.Services;
using System.Collections.ObjectModel;

namespace BrideZa.Views.Modals;

public partial class AISFilterModal : ContentPage
{
    private Settings _settings;
    private ObservableCollection<AISTarget> _allowedTargets;
    private ObservableCollection<AISTarget> _seenTargets;
    private ISQLiteDatastore _datastore;

    public AISFilterModal(Settings settings, ISQLiteDatastore datastore)
    {
        InitializeComponent();
        
        _settings = settings;
        _datastore = datastore;
        // A copy of the settings list, so the collection can change without touching the settings
        // until SaveChanges writes it back.
        _allowedTargets = new ObservableCollection<AISTarget>(_settings.AllowedAISDestinations);
        _seenTargets = new ObservableCollection<AISTarget>();
        
        AllowedTargetsCollectionView.ItemsSource = _allowedTargets;
        SeenTargetsCollectionView.ItemsSource = _seenTargets;
        
        LoadSeenTargets();
        UpdateCounts();
    }

    private void LoadSeenTargets()
    {
        // Rebuilt from scratch each call, so a target removed from the allowed list can show up
        // again here.
        _seenTargets.Clear();
        
        // Get seen AIS targets from memory, excluding ones already in allowed list
        var allowedMMSIs = _allowedTargets.Select(t => t.MMSI).ToList();
        
        // Limit seen targets to recent ones (last 50) and not already in allowed list
        var recentSeenTargets = App.SeenAISTargets
            .Where(t => !allowedMMSIs.Contains(t.MMSI))
            .OrderByDescending(t => t.LastUpdated)
            .Take(50);
            
        foreach (var target in recentSeenTargets)
        {
            _seenTargets.Add(target);
        }
    }

    /// <summary>
    /// Must run after every change to either collection, because the labels are plain text and are
    /// not bound to the counts.
    /// </summary>
    private void UpdateCounts()
    {
        AllowedCountLabel.Text = $"{_allowedTargets.Count} targets";
        SeenCountLabel.Text = $"{_seenTargets.Count} targets";
    }

    private async void AddMMSI_Clicked(object sender, EventArgs e)
    {
        try
        {
            var mmsi = NewMMSIEntry.Text?.Trim();
            // Trimming first means input such as "  1234567 " becomes "1234567", which is seven
            // characters and passes the length check below.
            if (string.IsNullOrEmpty(mmsi))
            {
                await DisplayAlert("Error", "Please enter an MMSI number", "OK");
                return;
            }

            // Validate MMSI format (6-9 digits)
            if (!int.TryParse(mmsi, out _) || mmsi.Length < 6 || mmsi.Length > 9)
            {
                await DisplayAlert("Error", "MMSI must be a 6-9 digit number", "OK");
                return;
            }

            // Check if already exists
            if (_allowedTargets.Any(t => t.MMSI == mmsi))
            {
                await DisplayAlert("Error", "This MMSI is already in the allowed list", "OK");
                return;
            }

            // Add to allowed list
            var newTarget = new AISTarget
            {
                MMSI = mmsi,
                Name = "Manual Entry",
                Source = "User Added"
            };
            
            _allowedTargets.Add(newTarget);
            SaveChanges();
            // Reloading here drops the new MMSI from the seen list if a matching target was there.
            LoadSeenTargets();
            UpdateCounts();
            
            // Clear entry
            NewMMSIEntry.Text = string.Empty;
            
            await DisplayAlert("Success", $"MMSI {mmsi} added to allowed list", "OK");
        }
        catch (Exception ex)
        {
            await DisplayAlert("Error", $"Failed to add MMSI: {ex.Message}", "OK");
        }
    }

    private async void RemoveAllowed_Clicked(object sender, EventArgs e)
    {
        try
        {
            if (sender is Button button && button.CommandParameter is AISTarget target)
            {
                var confirm = await DisplayAlert("Confirm", $"Remove MMSI {target.MMSI} from allowed list?", "Yes", "No");
                if (confirm)
                {
                    // Removes by reference, using the item bound to the row's button.
                    _allowedTargets.Remove(target);
                    SaveChanges();
                    LoadSeenTargets();
                    UpdateCounts();
                }
            }
        }
        catch (Exception ex)
        {
            await DisplayAlert("Error", $"Failed to remove MMSI: {ex.Message}", "OK");
        }
    }

    private async void AllowSeen_Clicked(object sender, EventArgs e)
    {
        try
        {
            if (sender is Button button && button.CommandParameter is AISTarget target)
            {
                // Check if already in allowed list
                if (_allowedTargets.Any(t => t.MMSI == target.MMSI))
                {
                    await DisplayAlert("Error", "This MMSI is already in the allowed list", "OK");
                    return;
                }

                // Add to allowed list
                _allowedTargets.Add(new AISTarget
                {
                    MMSI = target.MMSI,
                    Name = target.Name,
                    Source = "Added from Seen"
                });
                
                // The seen target is removed directly rather than by reloading, so the other seen
                // entries keep their places.
                _seenTargets.Remove(target);
                SaveChanges();
                UpdateCounts();
            }
        }
        catch (Exception ex)
        {
            await DisplayAlert("Error", $"Failed to allow MMSI: {ex.Message}", "OK");
        }
    }

    private async void ClearAll_Clicked(object sender, EventArgs e)
    {
        try
        {
            // After confirmation the allowed list becomes empty, and the seen list is reloaded
            // unfiltered, up to 50 entries.
            var confirm = await DisplayAlert("Confirm", "Remove all allowed AIS targets? This will show all AIS vessels.", "Yes", "No");
            if (confirm)
            {
                _allowedTargets.Clear();
                SaveChanges();
                LoadSeenTargets();
                UpdateCounts();
            }
        }
        catch (Exception ex)
        {
            await DisplayAlert("Error", $"Failed to clear targets: {ex.Message}", "OK");
        }
    }

    private void SaveChanges()
    {
        try
        {
            // The flag is set first, so it is raised even if the datastore write below fails.
            App.AISFilterUpdated = true;
            // ToList gives a new list, and both the page's settings and App.AppSettings point to
            // that same list.
            App.AppSettings.AllowedAISDestinations = _settings.AllowedAISDestinations = _allowedTargets.ToList();
            _datastore.UpdateSetting(_settings);
        }
        catch (Exception)
        {
            // If save fails, at least keep changes in memory
        }
    }

    private async void Close_Clicked(object sender, EventArgs e)
    {
        // Closes the page with PopAsync.
        await Navigation.PopAsync();
    }
}
