/*
 * Lets a form user take photos with the rear camera, up to MaxPhoto, shows each as an image cell
 * and lets any of them be deleted. TakePhoto and DeletePhoto keep three collections in step:
 * ImagesCell for the shown cells, PhotoTaken keyed by file path, and Children, which is pointed at
 * ImagesCell. Each change stamps LastChange, and ListViewModel flattens this cell followed by its
 * image cells for the form.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using Plugin.Media;
using Plugin.Media.Abstractions;
using System.Threading.Tasks;
using Acr.UserDialogs;
using ReactiveUI;

namespace EventsApp.Core
{
    public class PhotoUploadCellViewModel : BaseCellViewModel, IFormItemContainerViewModel, IFormItemViewModel
    {
        public ICommand AddPhotoCommand { get; set; }
        public ICommand RemovePhotoCommand { get; set; }
        public bool CanEdit { get; set; }

        private IAppCatalog _catalog;

        private string _addPhotoText;

        public string AddPhotoText
        {
            get { return _addPhotoText; }
            set { this.RaiseAndSetIfChanged(ref _addPhotoText, value); }
        }

        public int MaxPhoto { get; set; } = 4;

        public Dictionary<string, MediaFile> PhotoTaken = new Dictionary<string, MediaFile>();
        public List<ImageContentCellViewModel> ImagesCell = new List<ImageContentCellViewModel>();
        public List<string> PhotoDefferedKeys;

        public PhotoUploadCellViewModel(IAppCatalog catalog)
        {
            _catalog = catalog;
            AddPhotoCommand = ReactiveCommand.Create(TakePhoto);
            AddPhotoText = catalog.GetValue("AddPhoto");
        }

        public async Task TakePhoto()
        {
            // The limit counts cells already shown; reaching it shows the catalog's
            // MaxPhotoReached alert instead of opening the camera.
            if (ImagesCell.Count >= MaxPhoto)
            {
                await UserDialogs.Instance.AlertAsync(_catalog.GetValue("MaxPhotoReached"));
                return;
            }

            // Small size at compression quality 20 keeps the files light, and SaveToAlbum false
            // keeps the photo out of the device gallery.
            var file = await CrossMedia.Current.TakePhotoAsync(new StoreCameraMediaOptions()
            {
                SaveToAlbum = false,
                DefaultCamera = CameraDevice.Rear,
                CompressionQuality = 20,
                PhotoSize = PhotoSize.Small
            });
            // A null file means no photo came back, for instance when the user cancels, so nothing
            // changes.
            if (file == null)
            {
                return;
            }

            try
            {
                // Pos is the cell's index at the moment it is added; it is not renumbered after
                // later deletions.
                ImagesCell.Add(new ImageContentCellViewModel()
                {
                    ImgSource = file.Path,
                    BackgroundColor = "white",
                    CellHeight = 100,
                    Pos = ImagesCell.Count,
                    DeletePhotoCommand = ReactiveCommand.CreateFromTask<ImageContentCellViewModel>(DeletePhoto)
                });

                PhotoTaken.Add(file.Path, file);
                Children = ImagesCell;
                // Setting LastChange raises a change notification so the form can read
                // ListViewModel again.
                LastChange = DateTime.Now;
            }
            catch (Exception) { }
        }


        /// <summary>
        /// Builds a storage key from the title with its spaces removed and the name, e.g. "My
        /// Project" and "a.jpg" give "/projects/MyProject/a.jpg".
        /// </summary>
        public string GetKey(string title, string name)
        {
            return String.Format("/projects/{0}/{1}", title.Replace(" ", ""), name);
        }
        public async Task DeletePhoto(ImageContentCellViewModel elem)
        {
            ImagesCell.Remove(elem);
            PhotoTaken.Remove(elem.ImgSource);

            Children = ImagesCell;
            LastChange = DateTime.Now;
            try
            {
                // Any exception here, including one from a null key list, is swallowed, so the
                // local removal above still stands.
                PhotoDefferedKeys.Remove(elem.ContentKey);
            }
            catch (Exception) { }
        }

        // IFormItemContainerViewModel
        private DateTime tree;

        public DateTime LastChange
        {
            get { return tree; }
            set { this.RaiseAndSetIfChanged(ref tree, value); }
        }

        public IEnumerable<IFormItemViewModel> ListViewModel
        {
            get
            {
                // The container comes first, then whatever TreeHelper yields for the image cells.
                var returnList = new List<IFormItemViewModel>();
                returnList.Add(this);
                returnList.AddRange(TreeHelper.OnRevaluateList(ImagesCell));
                return returnList;
            }
        }

        private IEnumerable<IFormItemViewModel> child;
        public IEnumerable<IFormItemViewModel> Children
        {
            get { return child; }
            set { child = value; }
        }
    }
}
