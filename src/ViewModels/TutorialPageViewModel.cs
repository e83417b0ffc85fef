/*
 * Holds a fixed list of tutorial pages, each a caption and an image file name, for binding on the
 * tutorial page.
 */
using System.Collections.Generic;

namespace BrideZa.ViewModels
{
    /// <summary>
    /// The tutorial's pages in order: a caption and the image shown with it.
    /// </summary>
    public class TutorialPageViewModel : BaseViewModel
    {
        /// <summary>
        /// Get-only and built once per instance; it is a List rather than an ObservableCollection,
        /// so items added later raise no collection change.
        /// </summary>
        public List<TutorialItem> TutorialList { get; } = new List<TutorialItem>
        {
            new TutorialItem { Name = "Navigation: your position, boundaries, waypoints and tides on the chart.", ImagePath = "tutorial_navigation.png" },
            new TutorialItem { Name = "Offline Maps: download chart overlays to use without a connection.", ImagePath = "tutorial_offline_maps.png" },
            new TutorialItem { Name = "Logs: record sets, deliveries, catches, weather and tides.", ImagePath = "tutorial_logs.png" },
            new TutorialItem { Name = "Tools: your account, groups, chat, announcements and documents.", ImagePath = "tutorial_tools.png" },
        };

        public TutorialPageViewModel()
        {
            Title = "Tutorial";
        }
    }

    /// <summary>
    /// A plain data holder with no change notification; ImagePath is an image file name.
    /// </summary>
    public class TutorialItem
    {
        public string Name { get; set; }
        public string ImagePath { get; set; }
    }
}
