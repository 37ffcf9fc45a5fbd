/*
 * Bindable photo slot holding a tap command and an image source. Setting ImageSource raises
 * PropertyChanged every time, even when the value is unchanged, unlike the RaiseAndSetIfChanged
 * setters used elsewhere.
 */
using System.Windows.Input;
using Nostromo.Interfaces;
using ReactiveUI;

namespace EventsApp.Core
{
	public class OpportunityPhotoViewModel : ReactiveObject
    {
		public OpportunityPhotoViewModel()
		{
		}

        public ICommand PhotoTapCommand { get; set; }

        public string ImageSource
        {
            get
            {
                return imageSource;
            }
            set
            {
                imageSource = value;
                this.RaisePropertyChanged();
            }
        }

        string imageSource;
    }
}
