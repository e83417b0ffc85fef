/*
 * A modal page for changing the count of a Catch that arrives through Shell query parameters; it
 * publishes the new count with WeakReferenceMessenger and then navigates back.
 * ApplyQueryAttributes has to run first, because it sets catchItem and the starting count. The
 * increment, decrement and typed-amount handlers change CurrentCount and set valueChanged. The
 * save paths write the count onto catchItem and send CatchCountUpdatedMessage before closing,
 * while the discard paths only close. CurrentCount and CustomAmountText are kept in step so both
 * show the same number.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using CommunityToolkit.Mvvm.Messaging;
using System.Collections.Generic;
using System;
using System.Threading.Tasks;
using Microsoft.Maui.ApplicationModel;
using System.Web;
using Newtonsoft.Json;
using BrideZa.Models;

namespace BrideZa.Views.Modals;

public partial class CounterPopupPage : ContentPage, IQueryAttributable
{
    /// <summary>
    /// Baseline count from navigation, which Cancel and Close compare against CurrentCount to
    /// decide whether to ask about saving.
    /// </summary>
    private int initialCount;
    private string catchGuid;
    private Catch catchItem;
    /// <summary>
    /// Set by any edit and never cleared, so stepping from 5 to 6 and back to 5 leaves it true.
    /// </summary>
    private bool valueChanged = false;
    private string customAmountText;
    
    /// <summary>
    /// An auto-property raises no change event, so every place that sets it calls OnPropertyChanged
    /// for it.
    /// </summary>
    public int CurrentCount { get; private set; }
    
    public string CustomAmountText
    {
        get => customAmountText;
        set
        {
            customAmountText = value;
            OnPropertyChanged();
        }
    }
    
    public string Title { get; private set; } = "Adjust Count";
    
    public CounterPopupPage()
    {
        InitializeComponent();
        // The page is its own binding source, so XAML bindings to CurrentCount, CustomAmountText
        // and Title resolve against these properties.
        BindingContext = this;
    }
    
    protected override void OnAppearing()
    {
        base.OnAppearing();
        
        Focus();
        
        // Ensure the entry field is focused for typing
        MainThread.BeginInvokeOnMainThread(() => {
            if (CustomAmountEntry != null)
            {
                CustomAmountEntry.Focus();
            }
        });
    }
    
    /// <summary>
    /// Returning true consumes the back press, so the page leaves only through ClosePopup.
    /// </summary>
    protected override bool OnBackButtonPressed()
    {
        if (valueChanged)
        {
            // Unlike Cancel and Close, this path saves without asking whenever any edit happened,
            // even if the count is back at its start.
            SaveAndClose();
        }
        else
        {
            ClosePopup();
        }
        return true;
    }
    
    public void ApplyQueryAttributes(IDictionary<string, object> query)
    {
        try
        {
            // Get catch item and initial count from navigation parameters
            if (query.ContainsKey("catchItem") && query.ContainsKey("initialCount"))
            {
                // catchItem arrives as URL-encoded JSON, so it is decoded before deserializing (as
                // data, so the '+' of a date's offset stays); a non-string value makes the cast
                // throw, which the catch below absorbs.
                string catchItemJson = Uri.UnescapeDataString((string)query["catchItem"]);
                catchItem = JsonConvert.DeserializeObject<Catch>(catchItemJson);
                
                // If initialCount does not parse, the counts stay at 0 while the catch item and
                // title are still set.
                if (int.TryParse((string)query["initialCount"], out int count))
                {
                    initialCount = count;
                    CurrentCount = count;
                    CustomAmountText = count.ToString();
                    OnPropertyChanged(nameof(CurrentCount));
                }
                
                catchGuid = catchItem?.GUID;
                // For Type "Fish" and Name "Bass" this gives "Adjust Fish Count - Bass".
                Title = $"Adjust {catchItem?.Type} Count";
                
                if (!string.IsNullOrEmpty(catchItem?.Name))
                {
                    Title += $" - {catchItem.Name}";
                }
                
                OnPropertyChanged(nameof(Title));
            }
        }
        catch (Exception)
        {
        }
    }
    
    private void IncrementButton_Clicked(object sender, EventArgs e)
    {
        CurrentCount++;
        valueChanged = true;
        OnPropertyChanged(nameof(CurrentCount));
        
        // Update the custom amount text to match
        CustomAmountText = CurrentCount.ToString();
    }
    
    private void DecrementButton_Clicked(object sender, EventArgs e)
    {
        // Count 0 is the floor, and at 0 a press changes nothing, including valueChanged.
        if (CurrentCount > 0)
        {
            CurrentCount--;
            valueChanged = true;
            OnPropertyChanged(nameof(CurrentCount));
            
            // Update the custom amount text to match
            CustomAmountText = CurrentCount.ToString();
        }
    }
    
    private void ApplyCustomAmount_Clicked(object sender, EventArgs e)
    {
        // Only non-negative integers are accepted, so "-3" or "12a" reset the entry to
        // CurrentCount and show an alert; entering the current value marks nothing as changed.
        if (int.TryParse(CustomAmountText, out int value) && value >= 0)
        {
            if (CurrentCount != value)
            {
                CurrentCount = value;
                valueChanged = true;
                OnPropertyChanged(nameof(CurrentCount));
            }
        }
        else
        {
            // Reset to current count if invalid
            CustomAmountText = CurrentCount.ToString();
            DisplayAlert("Invalid Amount", "Please enter a valid non-negative number", "OK");
        }
    }
    
    private async void SaveButton_Clicked(object sender, EventArgs e)
    {
        await SaveAndClose();
    }
    
    private async Task SaveAndClose()
    {
        try
        {
            // catchItem is null when the parameters were missing or failed to deserialize; the
            // popup then stays open after the alert.
            if (catchItem == null)
            {
                await DisplayAlert("Error", "Unable to save changes", "OK");
                return;
            }

            // Update the count in the catch item
            catchItem.Count = CurrentCount;
            
            // Send a message that the catch has been updated
            WeakReferenceMessenger.Default.Send(new CatchCountUpdatedMessage(catchItem));
            
            // Close the popup
            await ClosePopup();
        }
        catch (Exception ex)
        {
            await DisplayAlert("Error", "Failed to save changes", "OK");
        }
    }
    
    private async void CancelButton_Clicked(object sender, EventArgs e)
    {
        // The prompt appears only if the count really differs from the start; choosing Discard
        // falls through and closes without sending any message.
        if (valueChanged && initialCount != CurrentCount)
        {
            bool result = await DisplayAlert(
                "Unsaved Changes", 
                "You've changed the quantity. Do you want to save these changes?", 
                "Save", 
                "Discard");
                
            if (result)
            {
                await SaveAndClose();
                return;
            }
        }
        
        await ClosePopup();
    }
    
    private async void CloseButton_Clicked(object sender, EventArgs e)
    {
        // Same flow as CancelButton_Clicked.
        if (valueChanged && initialCount != CurrentCount)
        {
            bool result = await DisplayAlert(
                "Unsaved Changes", 
                "You've changed the quantity. Do you want to save these changes?", 
                "Save", 
                "Discard");
                
            if (result)
            {
                await SaveAndClose();
                return;
            }
        }
        
        await ClosePopup();
    }
    
    private async Task ClosePopup()
    {
        try
        {
            // A modally pushed page is popped from the modal stack; otherwise Shell navigates back
            // one level with "..".
            if (Navigation.ModalStack.Count > 0)
            {
                await Navigation.PopModalAsync();
            }
            else
            {
                await Shell.Current.GoToAsync("..");
            }
        }
        catch (Exception ex)
        {
            // Fallback
            try 
            {
                // If popping throws, Shell back navigation is tried once; if that also fails the
                // error is swallowed and the page stays open.
                await Shell.Current.GoToAsync("..");
            }
            catch 
            {
                // Last resort if navigation fails
            }
        }
    }
}
