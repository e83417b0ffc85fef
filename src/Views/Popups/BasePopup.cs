/*
 * Base popup that gives subclasses a transparent 450 by 600 frame, dismissable by tapping outside,
 * and forwards its Closed event to an overridable hook.
 */
using CommunityToolkit.Maui.Views;
using CommunityToolkit.Maui.Core;

namespace BrideZa.Views.Popups
{
    public abstract class BasePopup : Popup
    {
        public BasePopup()
        {
            Color = Colors.Transparent;
            Size = new Size(450, 600);
            CanBeDismissedByTappingOutsideOfPopup = true;
            Closed += OnPopupClosed;
        }

        protected virtual void OnPopupClosed(object sender, PopupClosedEventArgs e) { }

        public void ClosePopup()
        {
            Close();
        }
    }
}
