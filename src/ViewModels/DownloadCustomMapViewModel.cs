/*
 * Collects a name, description and URL for a custom map, checks that all three are filled in,
 * stores a map record and starts a download through a downloader taken from DependencyService. The
 * result comes back as an event. DownloadCustomMap subscribes OnFileDownloaded just before
 * starting. For "CustomMap" downloads the handler unsubscribes itself, then either refreshes the
 * local maps and goes back two pages, or shows an error. FindLocalFile is another way in: the user
 * picks a file, and LoadLocalFile copies it into the documents "BrideZa" folder and records it as
 * a map.
 */
using BrideZa.Models;

namespace BrideZa.ViewModels
{
    public class DownloadCustomMapViewModel : BaseViewModel
    {
        /// <summary>
        /// Reference to the local file selected by the user (applicable in Android/iOS only)
        /// </summary>
        FileResult? fileResult;
        /// <summary>
        /// Get the file download helper from the dependency service
        /// </summary>
        IDownloader FileDownloader = DependencyService.Get<IDownloader>();
        private string _name;
        private string _url;
        private string _description;

        public Command LoadMapCommand { get; }
        public Command SelectFile { get; }

        public string Name { get { return _name; } set { _name = value; OnPropertyChanged(nameof(Name)); } }
        public string URL { get { return _url; } set { _url = value; OnPropertyChanged(nameof(URL)); } }
        public string Description { get { return _description; } set { _description = value; OnPropertyChanged(nameof(Description)); } }

        public DownloadCustomMapViewModel()
        {
            try
            {
                Title = "Custom Overlay";
                LoadMapCommand = new Command(DownloadCustomMap);
                Name = "";
                Description = "";
                // Name and Description start empty, so IsValidData rejects a download until the
                // user types both; the URL is prefilled from the app constants.
                URL = App.ConstantsVar.CustomMapURL;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                // If setup throws, the page is popped one level; the navigation is queued on the
                // main thread.
                MainThread.BeginInvokeOnMainThread(async () =>
                {
                    await Shell.Current.GoToAsync("..");
                });
            }

        }

        /// <summary>
        /// Returns true only when all three fields hold non-whitespace text. Otherwise it shows an
        /// alert without awaiting it and returns false, so DownloadCustomMap stops before any store
        /// write or download.
        /// </summary>
        bool IsValidData()
        {
            if (string.IsNullOrWhiteSpace(Description) || string.IsNullOrWhiteSpace(Name) || string.IsNullOrWhiteSpace(URL))
            {
                _ = Application.Current.MainPage.DisplayAlert("Info", "Please fill ensure all fields are filled in", "Close");
                return false;
            }
            else
            {
                return true;
            }
        }

        /// <summary>
        /// Only headers containing "CustomMap" lead to an unsubscribe, an alert or navigation.
        /// Because the handler removes itself, each DownloadCustomMap call gets at most one handled
        /// completion.
        /// </summary>
        private async void OnFileDownloaded(object sender, DownloadEventArgs e)
        {
            if (e.Header.Contains("CustomMap"))
            {
                FileDownloader.OnFileDownloaded -= OnFileDownloaded;
            }
            if (e.FileSaved)
            {
                try
                {
                    if (e.Header.Contains("CustomMap"))
                    {
                        // Local maps are rechecked before the success alert. Navigation then goes
                        // "../..", two pages back.
                        SqlDataStore.CheckLocalMaps();
                        MainThread.BeginInvokeOnMainThread(async () =>
                        {
                            await Application.Current.MainPage.DisplayAlert("Map Downloader", "File Saved Successfully", "Ok");
                        });
                        MainThread.BeginInvokeOnMainThread(async () =>
                        {
                            await Shell.Current.GoToAsync("../..");
                        });


                    }

                }
                catch (Exception ex)
                {

                }

            }
            else
            {
                if (e.Header.Contains("CustomMap"))
                {
                    MainThread.BeginInvokeOnMainThread(async () =>
                    {
                        await Application.Current.MainPage.DisplayAlert("Map Error", "Error while saving the file. Please check the source and try again.", "Ok");
                    });
                }
            }




        }

        private async void DownloadCustomMap()
        {
            if (IsValidData() == false)
            {
                return;
            }
            // The record and download come only after the user dismisses this alert. With
            // ConfigureAwait(false), the steps after it may run off the UI thread.
            await Application.Current.MainPage.DisplayAlert("Map Loader", "Downloading new map.", "Close").ConfigureAwait(false);
            MBTileMaps tileMaps = new MBTileMaps()
            {
                FileName = URL.Split('/')[URL.Split('/').Length - 1],
                Description = Description,
                Name = Name,
                Downloaded = true,
                Size = "NA",
                URL = URL,
                LoadOnMap = false
            };
            // The record is written before the download begins, already marked Downloaded with
            // Size "NA".
            await SqlDataStore.AddMap(tileMaps);
            // Removing before adding keeps exactly one subscription if the command runs again
            // before a completion arrives; removing a handler that isn't attached does nothing.
            FileDownloader.OnFileDownloaded -= OnFileDownloaded;
            FileDownloader.OnFileDownloaded += OnFileDownloaded;
            // The third argument is the header that OnFileDownloaded checks for "CustomMap".
            FileDownloader.DownloadFile(URL, "BrideZa", "CustomMap");
        }

        /// <summary>
        /// Calls the FilePicker API and allows the user to select a file (OS-dependent support)
        /// </summary>
        public async Task FindLocalFile()
        {
            try
            {
                // A null result, such as when nothing is picked, makes LoadLocalFile return ""
                // without copying or recording anything.
                var result = await FilePicker.PickAsync();
                // The returned path is not used here.
                await LoadLocalFile(result);

            }
            catch (FeatureNotSupportedException fnsEx)
            {
                // Feature is not supported on the device
            }
            catch (PermissionException pEx)
            {
                // Permissions not granted
            }
            catch (Exception ex)
            {
                // Unable to pick the file
                Console.WriteLine($"FILEPICKER THREW: {ex.Message}");
            }
        }

        /// <summary>
        /// Load a local file
        /// </summary>
        /// <param name="file">A <see cref="FileResult"/> to a loaded/opened local file that will be copied to the local app data directory</param>
        /// <returns></returns>
        async Task<string> LoadLocalFile(FileResult file)
        {
            if (file == null)
            {
                file = null;
                return "";
            }
            string pathHere = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "BrideZa");
            string newFile = Path.Combine(pathHere, file.FileName);
            // The file goes where the maps are read (the "BrideZa" folder, made if missing); a file
            // with the same name is replaced. A record lists it as DownloadCustomMap's does.
            Directory.CreateDirectory(pathHere);
            // The target is created or truncated to empty first. The copy then overwrites it
            // because overwrite is true.
            File.Create(newFile).Dispose();
            File.Copy(file.FullPath, newFile, true);
            // A picked file is recorded with its file name as both FileName and Name, and with no
            // source URL.
            await SqlDataStore.AddMap(new MBTileMaps { FileName = file.FileName, Name = file.FileName, Description = "Local file", Downloaded = true, Size = "NA", URL = "N/A", LoadOnMap = false });
            await Task.Delay(2000);
            return newFile;
        }
    }
}
