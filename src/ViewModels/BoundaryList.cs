/*
 * Loads the stored boundaries from the datastore and exposes them, sorted by name, as a bindable
 * collection for the boundary list page.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using BrideZa.Models;

namespace BrideZa.ViewModels
{
    /// <summary>
    /// The stored boundaries for the boundary list page.
    /// </summary>
    public class BoundaryList : BaseViewModel
    {
        ObservableCollection<Boundaries> boundaries = new ObservableCollection<Boundaries>();
        public ObservableCollection<Boundaries> Boundaries
        {
            get { return boundaries; }
            set { SetProperty(ref boundaries, value); }
        }

        public BoundaryList()
        {
            Title = "Boundaries";
        }

        /// <summary>
        /// The whole collection is replaced rather than refilled, so the setter raises a change for
        /// Boundaries; any exception leaves the earlier list shown.
        /// </summary>
        public async void LoadBoundaries()
        {
            try
            {
                var list = await SqlDataStore.GetBoundaries();
                Boundaries = new ObservableCollection<Boundaries>(list.OrderBy(b => b.Name));
            }
            catch (Exception)
            {
            }
        }
    }
}
