/*
 * Edits one stored map entry chosen by ItemId from the navigation query. Setting ItemId starts an
 * async load that copies the entry's fields into bindable properties. goback writes the edited
 * text, description and visibility back, bounds the opacity and updates the store. The delete
 * command removes the row and its file after confirmation.
 */
using System;
using System.Diagnostics;
using System.IO;
using BrideZa.Models;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;

namespace BrideZa.ViewModels
{
    /// <summary>
    /// Shell sets ItemId from the query key of the same name, and the setter starts the load.
    /// </summary>
    [QueryProperty(nameof(ItemId), nameof(ItemId))]
    public class ItemDetailViewModel : BaseViewModel
    {
        private MBTileMaps _item;
        public MBTileMaps Item
        {
            get
            {
                return _item;
            }
            set
            {
                _item = value;
                OnPropertyChanged("Item");
            }
        }
        int itemId;
        string text;
        string description;
        string filename;
        bool loadOnMap;

        /// <summary>
        /// Filled from Item.LocalId on load; goback does not read it.
        /// </summary>
        public int Id { get; set; }

        public string Text
        {
            get => text;
            set => SetProperty(ref text, value);
        }

        public string Description
        {
            get => description;
            set => SetProperty(ref description, value);
        }

        public string FileName
        {
            get => filename;
            set => SetProperty(ref filename, value);
        }

        public int ItemId
        {
            get
            {
                return itemId;
            }
            set
            {
                itemId = value;
                LoadItemId(value);
            }
        }

        public bool LoadOnMap
        {
            get
            {
                return loadOnMap;
            }
            set
            {
                SetProperty(ref loadOnMap, value);
            }
        }

        /// <summary>
        /// Declared async void, so Item and the copied fields arrive after the ItemId setter
        /// returns. A failed load, including a null map, is only logged.
        /// </summary>
        public async void LoadItemId(int itemId)
        {
            try
            {
                Console.WriteLine("Loading ItemId: " + itemId.ToString());
                Item = await SqlDataStore.GetMap(itemId);

                FileName = Item.FileName;
                Id = Item.LocalId;
                Text = Item.Name;
                LoadOnMap = Item.LoadOnMap;
                Description = Item.Description;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Failed to Load Item : {ex}");
            }
        }

        /// <summary>
        /// Item must have loaded first. Opacity is kept between 1 and 99: 0 becomes 1, 150 becomes
        /// 99, and 50 is left as it is.
        /// </summary>
        public void goback()
        {
            Debug.WriteLine($"updating item called Text:{Text}, Description: {Description}, File: {FileName}, LoadOnMap: {LoadOnMap} ");
            Item.Name = Text;
            Item.Description = Description;
            Item.LoadOnMap = LoadOnMap;

            if (Item.MapOpacity < 1)
            {
                Item.MapOpacity = 1;
            }
            else if (Item.MapOpacity > 99)
            {
                Item.MapOpacity = 99;
            }
            SqlDataStore.UpdateMap(Item);
        }

        /// <summary>
        /// The database row and the file are deleted independently, so a failure in one does not
        /// stop the other. The file is expected under MyDocuments/BrideZa/FileName.
        /// </summary>
        async void DeleteMap()
        {
            // Only the cancel text stops the delete; any other result goes ahead.
            string cancelString = "Cancel";
            string action = await Application.Current.MainPage.DisplayActionSheet("Are you sure you would like to delete this image?", cancelString, "Yes");

            if (action == cancelString) { return; }

            try
            {
                Debug.WriteLine("deleting from Db");
                await SqlDataStore.DeleteMap(Item);
            }
            catch
            {

            }

            try
            {
                Debug.WriteLine("deleting from file system");
                var filename = Path.Combine(
                    Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "BrideZa"),
                        Item.FileName
                    );

                File.Delete(Path.GetFullPath(filename));
            }
            catch
            {

            }

            await Application.Current.MainPage.DisplayAlert("Deleted", "Item has been removed. Please redownload as necessary.", "Ok");

            // Navigation back runs on the main thread after the alert is dismissed.
            MainThread.BeginInvokeOnMainThread(async () =>
            {
                await Shell.Current.GoToAsync("..");
            });
        }

        public System.Windows.Input.ICommand DeleteMapCommand
        {
            // A new Command is created on each read of the property.
            get { return new Command((e) => DeleteMap()); }
        }


        public ItemDetailViewModel()
        {
        }
    }
}
