/*
 * Manages the app's single in-app subscription: buying it, restoring it from the platform store,
 * and deciding whether the app counts as subscribed. All state lives in the shared App.AppSettings
 * object, which is loaded once from datastore row 1 and saved back after each change.
 * CheckPurchases is the entry point. It either restores an earlier purchase or starts a new one
 * once the stored NextSubscriptionCheck date has passed. PurchaseSubscription and RestorePurchases
 * each take the same one-slot semaphore, connect to the store, update the settings and finish
 * through SetPro. SetPro pushes the next check date forward by SubscriptionCheckPeriod days.
 */
using System;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Web;
using Plugin.InAppBilling;
using BrideZa.Models;
using Microsoft.Extensions.Logging;
using BrideZa.Services;
using Connectivity = Microsoft.Maui.Networking.Connectivity;
using MainThread = Microsoft.Maui.ApplicationModel.MainThread;
using DeviceInfo = Microsoft.Maui.Devices.DeviceInfo;
using System.Threading;
using System.Text.Json;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Networking;

namespace BrideZa
{
    public class BillingCheck
    {
        /// <summary>
        /// Store product ID used both to buy and to pick matching restored purchases. It stays null
        /// on platforms the constructor does not recognise.
        /// </summary>
        public string productIdSub;

        public ISQLiteDatastore datastore;

        /// <summary>
        /// Lets only one billing flow run at a time. SemaphoreSlim is not reentrant, so any method
        /// holding it must release it before calling another method here that also waits on it.
        /// </summary>
        private readonly SemaphoreSlim _billingLock = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Read at the moment of each purchase or restore, so changing it only affects expiry dates
        /// computed afterwards.
        /// </summary>
        public double SubscriptionDays = 365; // sets subscription as 365 days after purchase
        public double SubscriptionCheckPeriod = 365 ; // if purchase, check every 365 days for renewal



        /// <summary>
        /// Settings loading is started without being awaited. A caller that needs App.AppSettings
        /// right away still goes through LoadSettings in each public method.
        /// </summary>
        public BillingCheck(ISQLiteDatastore _datastore)
        {
            datastore = _datastore;
            Task.Run(async () =>
            {
                await LoadSettings().ConfigureAwait(false);

            });


            // On any platform other than the two listed, productIdSub is left unset, an alert is
            // queued in the background, and construction simply ends.
            switch (Device.RuntimePlatform)
            {
                case "iOS":
                    productIdSub = "01";
                    break;
                case "Android":
                    productIdSub = "brideza01";
                    break;

                default:
                    Task.Run(async () =>
                    {
                        await NotSupported().ConfigureAwait(false);

                    });
                    return;
            }

        }

        /// <summary>
        /// Caches the settings in the static App.AppSettings. Later calls return at once, so the
        /// database row is read only while the cache is null.
        /// </summary>
        private async Task LoadSettings()
        {
            if (App.AppSettings != null)
            {
                return;
            }

            App.AppSettings = await datastore.GetSetting(1).ConfigureAwait(false);

        }

        private async Task NotSupported()
        {

            await MainThread.InvokeOnMainThreadAsync(async () =>
            {
                await Application.Current.MainPage.DisplayAlert("Error", "Device not supported. \n\nPlease contact support@vendor.example", "Ok");
            });

        }



        /// <summary>
        /// Shows a "Billing started" alert on every call. It returns false only when a restore is
        /// due but the device is offline. Every other path returns true, whatever the result of the
        /// purchase or restore it starts.
        /// </summary>
        public async Task<bool> CheckPurchases()
        {
            await _billingLock.WaitAsync().ConfigureAwait(false);
            // Records whether this method still owns the semaphore, so that the finally block
            // releases it only once. Releasing a SemaphoreSlim past its maximum of 1 throws.
            var lockHeld = true;
            try
            {
                await MainThread.InvokeOnMainThreadAsync(async () =>
                {
                    await Application.Current.MainPage.DisplayAlert("Check", "Billing started", "Ok");
                });
                await LoadSettings().ConfigureAwait(false);



                // NextSubscriptionCheck is compared in local time, matching the local time that
                // SetPro writes. Before that date, nothing happens.
                if (App.AppSettings.NextSubscriptionCheck < DateTime.Now)
                {
                  
                            // A restore is attempted only for a known earlier purchase that is
                            // flagged for rechecking. Any other state falls through to a fresh
                            // purchase.
                            if (App.AppSettings.CheckSubStatus && App.AppSettings.HasPurchasedSub)
                            {
                                if (Connectivity.NetworkAccess == NetworkAccess.Internet)
                                {
                                    App.AppSettings.CheckSubStatus = false;
                                    // Released before RestorePurchases, which waits on the same
                                    // semaphore. Holding it across the call would leave the
                                    // restore waiting forever.
                                    _billingLock.Release();
                                    lockHeld = false;
                                    await RestorePurchases().ConfigureAwait(false);
                                }
                                else
                                {
                                    // Keeps the recheck flag set, so the restore is tried again on
                                    // the next call once the device is online.
                                    App.AppSettings.CheckSubStatus = true;
                                    await MainThread.InvokeOnMainThreadAsync(async () =>
                                    {
                                        await Application.Current.MainPage.DisplayAlert("No internet", "Please check internet connection and try restore purchases again when online.", "OK");
                                    });
                                    return false;
                                }
                            }
                            else
                            {
                                // Released for the same reason as before the restore:
                                // PurchaseSubscription takes the semaphore itself.
                                _billingLock.Release();
                                lockHeld = false;
                                await PurchaseSubscription().ConfigureAwait(false);
                            }



                    return true;

                } else
                {
                    return true;
                }
            } finally
            {
                if (lockHeld)
                {
                    _billingLock.Release();
                }
            }
              
           

        }

        /// <summary>
        /// Expiry is checked against UTC, matching how purchase and restore set SubExpirationDate.
        /// It does not take the billing semaphore.
        /// </summary>
        public async Task<bool> CheckBillingValid()
        {

            await LoadSettings().ConfigureAwait(false);


            // A prepaid subscription is trusted on its stored expiry alone, with no store or
            // server call.
            if (App.AppSettings.SubscriptionType == "PrePaid" && App.AppSettings.SubExpirationDate > DateTime.UtcNow)
            { return true; }



            if (App.AppSettings.HasPurchasedSub && App.AppSettings.SubExpirationDate > DateTime.UtcNow)
            {
                // The remote check is awaited, but its result is not used. The method returns true
                // whether the call completes or throws.
                try { await App.GlobalAWSService.IsSubscriptionValid("Startup check").ConfigureAwait(false); return true; } catch (Exception e) { return true; };
                                          


            }



            // Reached when the expiry date has passed or no subscription is recorded.
            return false;




        }

        /// <summary>
        /// Runs after a successful purchase or restore and assumes App.AppSettings is already
        /// loaded. Any exception is rethrown to the caller's catch block.
        /// </summary>
        private async Task SetPro()
        {

          

            try
            {

           

                            // A "Streets" base map is switched to "Satellite"; any other style is
                            // left as it is.
                            if (App.AppSettings.BaseMapStyle == "Streets")
                            { App.AppSettings.BaseMapStyle = "Satellite"; }


                // Pushes the next CheckPurchases run out by SubscriptionCheckPeriod days from now.
                // For example, with 365, a purchase on 1 March is next checked on 1 March the
                // following year.
                App.AppSettings.NextSubscriptionCheck = DateTime.Now.AddDays(SubscriptionCheckPeriod);
                            await datastore.UpdateSetting(App.AppSettings).ConfigureAwait(false);

                await Task.Delay(500).ConfigureAwait(false);
                            var settings = await datastore.GetSetting(1).ConfigureAwait(false);

                if (settings != null)
                {

                    if (settings.HasPurchasedSub)
                    {
                        var i = settings.SubExpirationDate.Year; // get the data out 

                    }


                }
                   
                     


            }
            catch (Exception e)
            {

                throw;

        }

        }




        /// <summary>
        /// Returns the updated settings when the purchase succeeds, and the current settings
        /// unchanged when the user cancels. It returns null when offline, when the store cannot be
        /// reached, or on any failure.
        /// </summary>
        public async Task<Settings> PurchaseSubscription()
        {
            await _billingLock.WaitAsync().ConfigureAwait(false);
            try
            {
                if (Connectivity.NetworkAccess != NetworkAccess.Internet)
                {
                    await MainThread.InvokeOnMainThreadAsync(async () =>
                    {
                        await Application.Current.MainPage.DisplayAlert("Connectivity Error", "Please check your Internet connection and try again.", "Ok");
                    });
                    return null;
                }

                // Store connection is tried only after the device reports internet access. Either
                // check failing ends the method with an alert, and the finally block still
                // disconnects and releases the lock.
                if (!await CrossInAppBilling.Current.ConnectAsync(true).ConfigureAwait(false))
                {
                    await MainThread.InvokeOnMainThreadAsync(async () =>
                    {
                        await Application.Current.MainPage.DisplayAlert("Connectivity Error", "Please go online to connect to the store.", "Ok");
                    });
                    return null;
                }

                await LoadSettings().ConfigureAwait(false);

                // Settings are loaded before the purchase call, because a successful purchase
                // writes straight into App.AppSettings.
                var purchase = await CrossInAppBilling.Current.PurchaseAsync(productIdSub, ItemType.Subscription).ConfigureAwait(false);
                try
                {
                    if (purchase == null)
                    {
                        await MainThread.InvokeOnMainThreadAsync(async () =>
                        {
                            await Application.Current.MainPage.DisplayAlert("Billing Error", "It appears purchase was not successful. Please try again.", "Ok");
                        });
                        return null;

                    }
                    else if (purchase.State == PurchaseState.Purchased)
                    {
                        // Expiry counts from the moment the purchase is confirmed, not from the
                        // store's transaction date. With 365 days, a purchase on 1 March expires
                        // on 1 March the next year, in UTC.
                        App.AppSettings.SubExpirationDate = DateTime.UtcNow.AddDays(SubscriptionDays); 
                        App.AppSettings.HasPurchasedSub = true;
                        App.AppSettings.CheckSubStatus = true;
                        App.AppSettings.SubValidationToken = purchase.PurchaseToken;
                        App.AppSettings.IsSubValid = true;
                        App.AppSettings.HasTippedSub = true;



                        await datastore.UpdateSetting(App.AppSettings).ConfigureAwait(false);
                        await Task.Delay(500).ConfigureAwait(false);
                        var settings = await datastore.GetSetting(1).ConfigureAwait(false);
                        // SetPro saves the settings again, after setting the next check date.
                        await SetPro().ConfigureAwait(false);

                        // Acknowledge the Android purchase
                        try
                        {
                            // Only Android purchases are finalised here. Any error in doing so is
                            // ignored, so a bought subscription is still returned.
                            if (DeviceInfo.Platform == DevicePlatform.Android)
                            {
                                await CrossInAppBilling.Current.FinalizePurchaseAsync(new[] { purchase.PurchaseToken }).ConfigureAwait(false);
                            }
                        }
                        catch (Exception)
                        {
                        }

                        return App.AppSettings;
                    }
                    else if (purchase.State == PurchaseState.Canceled)
                    {
                        var storeName = "Store";
                        if (DeviceInfo.Platform == DevicePlatform.Android)
                        {
                            storeName = "Play Store";
                        }
                        else if (DeviceInfo.Platform == DevicePlatform.iOS)
                        {
                            storeName = "App Store";
                        }
                        await MainThread.InvokeOnMainThreadAsync(async () =>
                        {
                            await Application.Current.MainPage.DisplayAlert("Purchase Cancelled", "A subscription is required to use this app. A one week trial period is available to test features and can be managed via " + storeName + " settings.", "Exit");
                        });
                        return App.AppSettings;
                    }
                    else
                    {
                        // Purchase states other than purchased or cancelled are turned into a
                        // general billing error. The catch just below handles it and returns null.
                        throw new InAppBillingPurchaseException(PurchaseError.GeneralError);
                    }

                }
                catch (InAppBillingPurchaseException ex)
                {

                    // The full exception text is kept in App.HiddenMessage, while the user sees
                    // only a generic message.
                    App.HiddenMessage = ex.ToString();
                    await MainThread.InvokeOnMainThreadAsync(async () =>
                    {
                        await Application.Current.MainPage.DisplayAlert("Purchase Failed", "A subscription is required to use this app. Please check your internet and billing details and try again.", "Exit");
                    });
                    return null;
                }

            }
            catch (Exception ex)
            {
                App.HiddenMessage = ex.ToString();

                await MainThread.InvokeOnMainThreadAsync(async () =>
                {
                    await Application.Current.MainPage.DisplayAlert("Purchase Failed", "A subscription is required to use this app. Please check your internet and billing details and try again.", "Exit");
                });
                return null;



            }
            finally
            {

                // Runs on every exit path, including the early returns, so the store connection is
                // closed before the semaphore is freed.
                await CrossInAppBilling.Current.DisconnectAsync().ConfigureAwait(false);
                _billingLock.Release();
            }
        }


     
        /// <summary>
        /// Returns the updated settings when a purchase was restored. It returns null when the
        /// store cannot be reached, when no valid purchase is found, or on error.
        /// </summary>
        public async Task<Settings> RestorePurchases()
        {
            await _billingLock.WaitAsync().ConfigureAwait(false);
            try
            {
                if (!await CrossInAppBilling.Current.ConnectAsync(true).ConfigureAwait(false))
                {
                    return null;
                }

                var restored = false;

                var purchases = await CrossInAppBilling.Current.GetPurchasesAsync(ItemType.Subscription).ConfigureAwait(false);
                try
                {
                    InAppBillingPurchase purchase = null;
                    

                    // Among several purchases of the product, the one with the latest transaction
                    // date is used.
                    if (purchases != null && purchases.Any(p => p.ProductId == productIdSub))
                    {
                        purchase = purchases.Where(p => (p.ProductId == productIdSub)).OrderByDescending(p => p.TransactionDateUtc).ToList().First();

                    }
               
                    if (purchase != null)
                    {
                        await LoadSettings().ConfigureAwait(false);

                       
                        // On Android, any matching purchase counts as restored, however old it is.
                        // Elsewhere, the purchase must fall within SubscriptionDays of its
                        // transaction date.
                        if ( DeviceInfo.Platform == DevicePlatform.Android )
                       {
                            restored = true;

                            App.AppSettings.HasTippedSub = true;
                                App.AppSettings.CheckSubStatus = true;
                                App.AppSettings.HasPurchasedSub = true;
                            App.AppSettings.IsSubValid = true;

                            var purchaseDate = purchase.TransactionDateUtc; // give a sub start date
                            // Steps the transaction date forward a month at a time until it is no
                            // longer in the past. For example, a transaction on 10 January checked
                            // on 25 March moves to 10 February, 10 March, then 10 April. Expiry
                            // then becomes 10 April plus SubscriptionDays.
                            while (purchaseDate < DateTime.UtcNow) // check if valid
                            {
                                purchaseDate = purchaseDate.AddMonths(1); // advance by 1 month until in the future
                            }

                            App.AppSettings.SubExpirationDate = purchaseDate.AddDays(SubscriptionDays); // gives 365 day sub



                        try { App.AppSettings.SubValidationToken = purchase.PurchaseToken; } catch (Exception e) { }

                            await datastore.UpdateSetting(App.AppSettings).ConfigureAwait(false);

                       }
                    else if ( purchase.TransactionDateUtc.AddDays(SubscriptionDays) > DateTime.UtcNow) // its valid
                        {
                            restored = true;

                            App.AppSettings.HasTippedSub = true;
                            App.AppSettings.CheckSubStatus = true;
                            App.AppSettings.HasPurchasedSub = true;
                            App.AppSettings.IsSubValid = true;
                      
                            App.AppSettings.SubExpirationDate = purchase.TransactionDateUtc.AddDays(SubscriptionDays); // gives 365 day sub

                            try { App.AppSettings.SubValidationToken = purchase.PurchaseToken; } catch (Exception e) { }

                            await datastore.UpdateSetting(App.AppSettings).ConfigureAwait(false);
                        }




                    // Finalisation is attempted for any matching Android purchase not yet
                    // acknowledged, even when it was not restored. Its failure is only recorded in
                    // App.HiddenMessage.
                    if (DeviceInfo.Platform == DevicePlatform.Android)
                    {
                                    if (!purchase.IsAcknowledged.Value)
                                    {
                                try
                                {
                                        await CrossInAppBilling.Current.FinalizePurchaseAsync(new[] { purchase.PurchaseToken }).ConfigureAwait(false);
                                    }
                                catch (Exception e) { App.HiddenMessage = e.ToString(); }
                                    }

                    }
                    }
                // If no purchase was restored, the method shows an alert and returns null without
                // calling SetPro. In that case the next check date is not moved.
                if (!restored)
                {
                    await MainThread.InvokeOnMainThreadAsync(async () =>
                    {
                        await Application.Current.MainPage.DisplayAlert("Restore Error", "No valid subscription was found. Please consider purchasing one or if you have reached this in error please reach out to:\n\nsupport@vendor.example", "Ok");

                    });
                    return null;
                }
                    await Task.Delay(500).ConfigureAwait(false);
                    var settings = await datastore.GetSetting(1).ConfigureAwait(false);
                     
                   await SetPro().ConfigureAwait(false);

                    return App.AppSettings;



                }


                 catch (Exception ex) 
                {
                    // Catches errors from fetching purchases onwards, including ones rethrown by
                    // SetPro. The exception message is shown to the user.
                    App.HiddenMessage = ex.ToString();
                    await MainThread.InvokeOnMainThreadAsync(async () =>
                    {
                        await Application.Current.MainPage.DisplayAlert("Uh Oh!", "Looks like something has gone wrong, please check connection and restore in the settings.  Code: " + ex.Message, "OK");
                    });
                    return null;

                }
            }
            finally
            {
          

                await CrossInAppBilling.Current.DisconnectAsync().ConfigureAwait(false);
                _billingLock.Release();
            }
        }
        /// <summary>
        /// Frees the semaphore. Any billing method that waits on it afterwards throws
        /// ObjectDisposedException.
        /// </summary>
        public void Dispose()
        {
            _billingLock?.Dispose();
        }
    }



}
