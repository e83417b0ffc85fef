/*
 * Shows the QR reader page; its code only loads the XAML layout.
 */
namespace BrideZa.Views.Modals;

public partial class QRReaderModal : ContentPage
{
	public QRReaderModal()
	{
		InitializeComponent();
	}
}
