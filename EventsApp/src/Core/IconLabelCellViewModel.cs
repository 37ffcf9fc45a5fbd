/*
 * A label cell with extra bindable values: placeholder text, an icon name, an editable flag and a
 * SocialType. Each setter raises a change notification only when the new value differs, so bound
 * views refresh only on real changes.
 */
using AppCore.Interfaces;
using Newtonsoft.Json.Linq;
using ReactiveUI;
using System.Drawing;

namespace EventsApp.Core
{
    public class IconLabelCellViewModel : LabelCellViewModel
    {
        private string _placeholderText;
        private string _icon;
        private bool _isEditable;
        private SocialType _type;

        public string PlaceholderText
        {
            get { return _placeholderText; }
            set { this.RaiseAndSetIfChanged(ref _placeholderText, value); }
        }

        public string Icon
        {
            get { return _icon; }
            set { this.RaiseAndSetIfChanged(ref _icon, value); }
        }

        public bool IsEditable
        {
            get { return _isEditable; }
            set { this.RaiseAndSetIfChanged(ref _isEditable, value); }
        }

        public SocialType Type
        {
            get { return _type; }
            set { this.RaiseAndSetIfChanged(ref _type, value); }
        }
    }
}
