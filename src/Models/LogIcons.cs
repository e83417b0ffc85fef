/*
 * Holds a named MAUI image source with a selection flag.
 */
using Microsoft.Maui.Controls;

namespace BrideZa.Models
{
    public class LogIcons
    {
        /// <summary>
        /// Starts as empty, not null, until set.
        /// </summary>
        public string Name { get; set; } = "";
        public ImageSource IconSource { get; set; }
        public bool Selected { get; set; }
    }
}
