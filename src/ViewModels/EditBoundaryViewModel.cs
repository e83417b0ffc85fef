/*
 * Edits the point list of one boundary. ApplyQueryAttributes takes the boundary from
 * App.BoundaryEdit rather than from the query and reads an optional "new" flag. OnLoad copies the
 * boundary's points into the observable collection, and AddPointClickedVM appends placeholder
 * points to it. OnExit writes the list back and either adds or updates the boundary, so boundary
 * must be set before OnExit runs.
 */
using BrideZa.Models;
using System.Collections.ObjectModel;
using Point = BrideZa.Models.Point;

namespace BrideZa.ViewModels
{
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Globalization", "CA1303:Do not pass literals as localized parameters", Justification = "<Pending>")]
    [QueryProperty(nameof(boundary), nameof(boundary))]
    public class EditBoundaryViewModel : BaseViewModel, IQueryAttributable
    {
        /// <summary>
        /// Stays false unless the query passes "new", so OnExit updates an existing record by
        /// default.
        /// </summary>
        public bool newBoundarVM = false;

        Boundaries _boundary;

        public Boundaries boundary
        {
            get => _boundary;
            set
            {
                _boundary = value;
                OnPropertyChanged(nameof(boundary));
            }
        }

        public void ApplyQueryAttributes(IDictionary<string, object> query)
        {
            boundary = App.BoundaryEdit;
            if (query.ContainsKey("new"))
            {
                // The value is URL-decoded and parsed case-insensitively; anything other than
                // "true" or "false" throws.
                newBoundarVM = bool.Parse(System.Web.HttpUtility.UrlDecode(query["new"] as string));
            }

        }

        private ObservableCollection<Point> _points;

        public ObservableCollection<Point> points
        {
            get => _points;
            set
            {
                _points = value;
                OnPropertyChanged(nameof(points));
            }
        }

        public async void OnExit()
        {
            if (points == null)
            {
                points = new ObservableCollection<Point>();
            }

            if (newBoundarVM)
            {
                // Both branches store a List copy, so later edits to the collection don't reach
                // the saved boundary.
                boundary.Points = points.ToList();
                await SqlDataStore.AddBoundary(boundary);
            }
            else
            {
                boundary.Points = points.ToList();
                await SqlDataStore.UpdateBoundary(boundary);
            }
        }

        public async void OnLoad()
        {
            try
            {
                // Starts empty, so a null boundary or a null point list still leaves a usable
                // collection.
                points = new ObservableCollection<Point>();
                if (boundary != null && boundary.Points != null)
                {
                    points = new ObservableCollection<Point>(boundary.Points);
                }
            }
            catch (Exception ex)
            {
                if (points == null)
                {
                    points = new ObservableCollection<Point>();
                }
            }
        }

        public void AddPointClickedVM()
        {
            // Needs points to be set first by OnLoad or OnExit, since the collection is null until
            // one of them runs.
            points.Add(new Point
            {
                Name = "NewPoint",
                Group = "NewGroup",
                Format = "Decimal_Degrees_Minutes"
            });
        }
    }
}
