/*
 * Bindable state for a cell with two buttons, each with its own text, command and style. Only the
 * button texts raise change notifications; commands and styles are plain properties, so changes
 * made after binding are not announced.
 */
using System.Windows.Input;
using AppCore.PagesModule;
using AppCore.Routing;
using ReactiveUI;

namespace EventsApp.Core
{
    public class TwoActionButtonViewModel : BaseCellViewModel
    {
        private string _leftButtonText;
        public string LeftButtonText
        {
            get
            {
                return _leftButtonText;
            }
            set
            {
                this.RaiseAndSetIfChanged(ref _leftButtonText, value);
            }
        }

        public ICommand LeftButtonCommand { get; set; }

        public ButtonStyle LeftButtonStyle { get; set; }

        private string _rightButtonText;
        public string RightButtonText
        {
            get
            {
                return _rightButtonText;
            }
            set
            {
                this.RaiseAndSetIfChanged(ref _rightButtonText, value);
            }
        }

        public ICommand RightButtonCommand { get; set; }

        public ButtonStyle RightButtonStyle { get; set; }

        public TwoActionButtonViewModel()
        {
        }
    }
}
