// Stand-in for FFImageLoading.Forms' CachedImage (package Xamarin.FFImageLoading.Forms): an Image
// whose source is loaded into ImageService's caches, under a key that names its transformations.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using FFImageLoading.Cache;
using FFImageLoading.Work;
using Xamarin.Forms;

namespace FFImageLoading.Forms
{
    public class CachedImage : Image
    {
        public static readonly BindableProperty LoadingPlaceholderProperty = BindableProperty.Create(nameof(LoadingPlaceholder), typeof(ImageSource), typeof(CachedImage));

        public ImageSource LoadingPlaceholder
        {
            get => (ImageSource)GetValue(LoadingPlaceholderProperty);
            set => SetValue(LoadingPlaceholderProperty, value);
        }

        /// <summary>
        /// These three flags are plain properties that loading never reads, unlike FFImageLoading,
        /// where they are bindable and change fading, downsampling and placeholder transformation.
        /// </summary>
        public bool TransformPlaceholders { get; set; } = true;

        public bool FadeAnimationEnabled { get; set; } = true;

        public bool DownsampleToViewSize { get; set; }

        public List<ITransformation> Transformations { get; set; } = new List<ITransformation>();

        public static Task InvalidateCache(string key, CacheType cacheType, bool removeSimilar = false)
        {
            return ImageService.Instance.InvalidateCacheEntryAsync(key, cacheType, removeSimilar);
        }

        protected override void OnPropertyChanged(string propertyName = null)
        {
            base.OnPropertyChanged(propertyName);
            if (propertyName == SourceProperty.PropertyName)
                _ = LoadAsync(Source);
        }

        async Task LoadAsync(ImageSource source)
        {
            var key = source is FileImageSource file ? file.File : (source as UriImageSource)?.Uri?.ToString();
            if (string.IsNullOrEmpty(key))
                return;
            try
            {
                var transformations = string.Concat(Transformations.Select(t => ";" + t.Key));
                await ImageService.Instance.LoadAsync(key, key + transformations);
            }
            catch (Exception)
            {
                // Not loadable: the loading placeholder stays in its place.
            }
        }
    }

    /// <summary>Turns a path or an http(s) address into an ImageSource.</summary>
    public class ImageSourceConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            var text = value as string;
            if (string.IsNullOrWhiteSpace(text))
                return null;
            return Uri.TryCreate(text, UriKind.Absolute, out var uri) && (uri.Scheme == "http" || uri.Scheme == "https")
                ? ImageSource.FromUri(uri)
                : ImageSource.FromFile(text);
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return value is UriImageSource u ? u.Uri.ToString() : (value as FileImageSource)?.File;
        }
    }
}

namespace FFImageLoading.Work
{
    /// <summary>A transformation applied to a loaded image; its key tells it apart in the cache.</summary>
    public interface ITransformation
    {
        /// <summary>
        /// Only the key is declared here; FFImageLoading's interface also has a Transform method,
        /// so no image is changed in this stub.
        /// </summary>
        string Key { get; }
    }
}
