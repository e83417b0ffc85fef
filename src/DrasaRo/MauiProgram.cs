using BrideZa;
using BrideZa.Persistence;
using BrideZa.Services;
using BrideZa.Services.AWSServices;
using BrideZa.ViewModels;
using BrideZa.Views;
using BrideZa.Views.Modals;
using CommunityToolkit.Maui;
using Microsoft.Maui.Handlers;
using Plugin.InAppBilling;
using Shiny;
using SkiaSharp.Views.Maui.Controls.Hosting;
using Syncfusion.Maui.Core.Hosting;

namespace DrasaRo;

/// <summary>
/// The main class for the application
/// </summary>
public static class MauiProgram
{
    /// <summary>
    /// Main function that runs at application start
    /// </summary>
    /// <returns>The built application</returns>
    public static MauiApp CreateMauiApp()
    {
        var builder = MauiApp.CreateBuilder();
        builder
            .UseMauiApp<App>()
            .UseMauiCommunityToolkit()
            .ConfigureSyncfusionCore()
            .UseSkiaSharp()
            .UseShiny()
            .ConfigureFonts(fonts =>
            {
                fonts.AddFont("OpenSans-Regular.ttf", "OpenSansRegular");
                fonts.AddFont("OpenSans-Semibold.ttf", "OpenSansSemibold");
            });

#if ANDROID
        Mapsui.UI.Maui.MapControl.UseGPU = false;
#endif

        //Register Services
        builder.Services.AddSingleton<ISQLiteDb, SQLiteDb>();
        builder.Services.AddSingleton<ISQLiteDatastore, SQLiteMapDatastore>();
        builder.Services.AddSingleton<IWebServicesService, WebServicesService>();
        builder.Services.AddSingleton<IAccountWebServicesInterface, AccountWebServices>();
        builder.Services.AddSingleton<ITideServices, TideAPI>();
        builder.Services.AddTransient<IAWSInterface, AWSAPI>();
        builder.Services.AddGps<DrasaRo.Delegates.BackgroundGPSDelegate>(); 
        builder.Services.AddSingleton<DrasaRo.Delegates.BackgroundGPSDelegate>();
        builder.Services.AddSingleton<WeatherInterface, WeatherAPI>();
        builder.Services.AddSingleton<BillingCheck>(sp => new BillingCheck(sp.GetRequiredService<ISQLiteDatastore>()));
        builder.Services.AddSingleton<IDownloadManagerService, DownloadManagerService>();
        builder.Services.AddSingleton<LocationToolsClass>();
        builder.Services.AddSingleton<LocalNetworkServices>();
        DependencyService.Register<IDownloader, Downloader>();
        // Register the view models
        builder.Services.AddSingleton<MapViewModel>(sp => new MapViewModel(sp.GetRequiredService<ISQLiteDatastore>()));
        builder.Services.AddSingleton<ItemsViewModel>(sp => new ItemsViewModel(sp.GetRequiredService<ISQLiteDatastore>(), sp.GetRequiredService<IAWSInterface>()));
        builder.Services.AddSingleton<LogListViewModel>();
        builder.Services.AddSingleton<AccountToolingViewModal>(sp => new AccountToolingViewModal(sp.GetRequiredService<ISQLiteDatastore>(), sp.GetRequiredService<IAWSInterface>(), sp.GetRequiredService<IAccountWebServicesInterface>(), sp.GetRequiredService<DrasaRo.Delegates.BackgroundGPSDelegate>()));

        // Register the view pages
        builder.Services.AddSingleton<MapPage>(sp => new MapPage(sp.GetRequiredService<ISQLiteDatastore>()));
        builder.Services.AddSingleton<ItemsPage>(sp => new ItemsPage(sp.GetRequiredService<ISQLiteDatastore>(), sp.GetRequiredService<IAWSInterface>(), sp.GetRequiredService<IDownloadManagerService>()));
        builder.Services.AddSingleton<LogList>();
        builder.Services.AddSingleton<AccountTooling>(sp => new AccountTooling(sp.GetRequiredService<ISQLiteDatastore>(), sp.GetRequiredService<IAWSInterface>(), sp.GetRequiredService<IAccountWebServicesInterface>(), sp.GetRequiredService<DrasaRo.Delegates.BackgroundGPSDelegate>()));

        //Register Pages
        builder.Services.AddTransient<NewItemPage>();
        builder.Services.AddTransient<AboutPage>();
        builder.Services.AddTransient<BoundaryListPage>();
        builder.Services.AddTransient<SettingsPage>(sp => new SettingsPage(sp.GetRequiredService<ISQLiteDatastore>()));
        builder.Services.AddTransient<NewItemPage>(sp => new NewItemPage(sp.GetRequiredService<ISQLiteDatastore>(), sp.GetRequiredService<IAWSInterface>()));

        // Register the view models
        builder.Services.AddTransient<NewItemViewModel>();
        builder.Services.AddTransient<BoundaryList>();
        builder.Services.AddTransient<SettingsViewModel>(sp => new SettingsViewModel(sp.GetRequiredService<ISQLiteDatastore>()));
        builder.Services.AddTransient<NewItemViewModel>(sp => new NewItemViewModel(sp.GetRequiredService<ISQLiteDatastore>(), sp.GetRequiredService<IAWSInterface>()));

        //Register Modals
        builder.Services.AddTransient<PopupMapModal>();
        builder.Services.AddTransient<AISFilterModal>();

        // Add platform-specific handler configuration
        Microsoft.Maui.Handlers.ScrollViewHandler.Mapper.AppendToMapping("FixScrolling", (handler, view) =>
        {
#if ANDROID
            handler.PlatformView.NestedScrollingEnabled = true;
#endif
        });

        return builder.Build();
    }
}
