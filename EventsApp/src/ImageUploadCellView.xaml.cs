/*
 * XAML-backed cell view whose constructor only loads its markup.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
namespace EventsApp
{
	public partial class ImageUploadCellView : global::EventsApp.BaseViewCell
	{
		public ImageUploadCellView ()
		{
			InitializeComponent ();
		}
	}
}
