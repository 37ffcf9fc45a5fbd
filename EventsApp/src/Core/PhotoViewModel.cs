/*
 * Bindable state for a photo cell: the image source, whether the edit-photo control shows, and a
 * tap command set by whoever creates the cell.
 */
using System.Windows.Input;
using ReactiveUI;

namespace EventsApp.Core
{
    public class PhotoViewModel : BaseCellViewModel
    {
        public PhotoViewModel()
        {

        }

        public ICommand PhotoTapCommand
        {
            get;
            set;
        }


        private bool _showEditPhoto;
        public bool ShowEditPhoto
        {
            get
            {
                return _showEditPhoto;
            }
            set
            {
                this.RaiseAndSetIfChanged(ref _showEditPhoto, value);              
            }
        }


		private string imageSource;
		public string ImageSource
		{
			get
			{
				return imageSource;
			}
			set
			{
				// Raises a notification on every assignment, even when the value is unchanged,
				// unlike ShowEditPhoto.
				imageSource = value;
				this.RaisePropertyChanged();
			}
		}

    }
}
