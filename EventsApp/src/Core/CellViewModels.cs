using System;
using System.Windows.Input;
using ReactiveUI;

namespace EventsApp.Core
{
    /// <summary>
    /// A cell that follows its view cell's life: BaseViewCell calls OnAttached/OnDetached when the
    /// cell enters or leaves its list and OnShow/OnHide when it scrolls in or out. Visible is true
    /// from attach or show until hide or detach.
    /// </summary>
    public class LifeCycleCellViewModel : ReactiveObject
    {
        private bool _visible;
        public bool Visible
        {
            get => _visible;
            set => this.RaiseAndSetIfChanged(ref _visible, value);
        }

        public virtual void OnAttached() => Visible = true;

        public virtual void OnDetached() => Visible = false;

        public virtual void OnShow() => Visible = true;

        public virtual void OnHide() => Visible = false;
    }

    /// <summary>
    /// Base of every cell a DynamicList shows: DynamicList runs ItemCommand on tap.
    /// </summary>
    public class BaseCellViewModel : LifeCycleCellViewModel
    {
        private string _title;
        public string Title
        {
            get => _title;
            set => this.RaiseAndSetIfChanged(ref _title, value);
        }

        private ICommand _itemCommand;
        public ICommand ItemCommand
        {
            get => _itemCommand;
            set => this.RaiseAndSetIfChanged(ref _itemCommand, value);
        }

        private string _backgroundColor;
        public string BackgroundColor
        {
            get => _backgroundColor;
            set => this.RaiseAndSetIfChanged(ref _backgroundColor, value);
        }

        private string _routeTo;
        public string RouteTo
        {
            get => _routeTo;
            set => this.RaiseAndSetIfChanged(ref _routeTo, value);
        }

        private bool _hasUpdates;
        public bool HasUpdates
        {
            get => _hasUpdates;
            set => this.RaiseAndSetIfChanged(ref _hasUpdates, value);
        }

        private int _ordine;
        public int Ordine
        {
            get => _ordine;
            set => this.RaiseAndSetIfChanged(ref _ordine, value);
        }
    }

    public class LabelCellViewModel : BaseTextCellViewModel
    {
        private string _fontStyle;
        public string FontStyle
        {
            get => _fontStyle;
            set => this.RaiseAndSetIfChanged(ref _fontStyle, value);
        }
    }

    /// <summary>
    /// Home button tile: title on a coloured background (BaseTextCellViewModel gives TextColor).
    /// </summary>
    public class HomeButtonCellViewModel : BaseTextCellViewModel
    {
    }

    public class ImageCellViewModel : BaseCellViewModel
    {
        private string _imgSource;
        public string ImgSource
        {
            get => _imgSource;
            set => this.RaiseAndSetIfChanged(ref _imgSource, value);
        }

        private string _imgAspect;
        public string ImgAspect
        {
            get => _imgAspect;
            set => this.RaiseAndSetIfChanged(ref _imgAspect, value);
        }

        /// <summary>
        /// Read by ImageCellView when bound; 0 or less keeps the view's own height.
        /// </summary>
        public float CellHeight { get; set; }
    }

    /// <summary>
    /// An image whose loaded picture decides the cell height.
    /// </summary>
    public class ImageAutoSizeCellViewModel : ImageCellViewModel
    {
    }

    public class ImageAndTextViewModel : BaseCellViewModel
    {
        private string _imgSource;
        public string ImgSource
        {
            get => _imgSource;
            set => this.RaiseAndSetIfChanged(ref _imgSource, value);
        }

        private string _textColor;
        public string TextColor
        {
            get => _textColor;
            set => this.RaiseAndSetIfChanged(ref _textColor, value);
        }

        private string _fontName;
        public string FontName
        {
            get => _fontName;
            set => this.RaiseAndSetIfChanged(ref _fontName, value);
        }

        private float _fontSize = 14f;
        public float FontSize
        {
            get => _fontSize;
            set => this.RaiseAndSetIfChanged(ref _fontSize, value);
        }

        private string _hAlignment;
        public string HAlignment
        {
            get => _hAlignment;
            set => this.RaiseAndSetIfChanged(ref _hAlignment, value);
        }

        private string _vAlignment;
        public string VAlignment
        {
            get => _vAlignment;
            set => this.RaiseAndSetIfChanged(ref _vAlignment, value);
        }

        private bool _showOverlay;
        public bool ShowOverlay
        {
            get => _showOverlay;
            set => this.RaiseAndSetIfChanged(ref _showOverlay, value);
        }

        /// <summary>
        /// Read by ImageAndTextViewCell when bound; 0 or less keeps the view's 150.
        /// </summary>
        public float CellHeight { get; set; }
    }

    /// <summary>
    /// A photo of a form (PhotoUploadCellViewModel's children); DeletePhotoCommand gets the cell
    /// itself as parameter.
    /// </summary>
    public class ImageContentCellViewModel : ImageCellViewModel, IFormItemViewModel
    {
        public int Pos { get; set; }

        public string ContentKey { get; set; }

        public ICommand DeletePhotoCommand { get; set; }
    }

    public class ActionButtonViewModel : BaseCellViewModel
    {
        private ButtonStyle _buttonStyle;
        public ButtonStyle ButtonStyle
        {
            get => _buttonStyle;
            set => this.RaiseAndSetIfChanged(ref _buttonStyle, value);
        }
    }

    /// <summary>
    /// A check box row: a tap toggles IsSelected unless a caller puts its own ItemCommand.
    /// </summary>
    public class CheckFieldViewModel : BaseCellViewModel
    {
        public string Name { get; set; }

        private bool _isSelected;
        public bool IsSelected
        {
            get => _isSelected;
            set => this.RaiseAndSetIfChanged(ref _isSelected, value);
        }

        public CheckFieldViewModel()
        {
            ItemCommand = ReactiveCommand.Create(() => { IsSelected = !IsSelected; });
        }
    }

    /// <summary>
    /// Multi-line text box of the lead event page (the view cuts the text at 1000 characters).
    /// </summary>
    public class LeadEventTextBoxCellViewModel : TextBoxCellViewModel
    {
    }

    /// <summary>
    /// A titled entry; editable unless IsEditable is cleared.
    /// </summary>
    public class EntryWithTitleFieldCellViewModel : BaseCellViewModel
    {
        private string _text;
        public string Text
        {
            get => _text;
            set => this.RaiseAndSetIfChanged(ref _text, value);
        }

        private bool _isEditable = true;
        public bool IsEditable
        {
            get => _isEditable;
            set => this.RaiseAndSetIfChanged(ref _isEditable, value);
        }
    }

    /// <summary>
    /// A question and the answer given to it, shown by SurveyAnswerCellView.
    /// </summary>
    public class SurveyAnswerCellViewModel : BaseCellViewModel
    {
        private string _text;
        public string Text
        {
            get => _text;
            set => this.RaiseAndSetIfChanged(ref _text, value);
        }
    }

    /// <summary>
    /// A date and time picked in two prompts. SelectedDate holds both: setting SelectedTime
    /// replaces its time of day.
    /// </summary>
    public class DateTimePickerCellViewModel : BaseCellViewModel
    {
        public string DateFormat { get; set; } = "dd/MM/yyyy";

        public string TimeFormat { get; set; } = "HH:mm";

        private DateTime _selectedDate;
        public DateTime SelectedDate
        {
            get => _selectedDate;
            set
            {
                this.RaiseAndSetIfChanged(ref _selectedDate, value);
                this.RaisePropertyChanged(nameof(SelectedTime));
                this.RaisePropertyChanged(nameof(SelectedDateString));
            }
        }

        public TimeSpan SelectedTime
        {
            get => SelectedDate.TimeOfDay;
            set => SelectedDate = SelectedDate.Date + value;
        }

        public string SelectedDateString => SelectedDate.ToString(DateFormat + " " + TimeFormat);
    }

    /// <summary>
    /// One answer of the people page's survey filter.
    /// </summary>
    public class AnswerFilterModel : ReactiveObject
    {
        public string Text { get; set; }

        private bool _isSelected;
        public bool IsSelected
        {
            get => _isSelected;
            set => this.RaiseAndSetIfChanged(ref _isSelected, value);
        }
    }
}
