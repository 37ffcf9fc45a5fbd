// Stand-in for FFImageLoading.Transformations' CircleTransformation (package
// Xamarin.FFImageLoading.Transformations): crops an image to a circle with a border.
using FFImageLoading.Work;

namespace FFImageLoading.Transformations
{
    public class CircleTransformation : ITransformation
    {
        public double BorderSize { get; set; }

        public string BorderHexColor { get; set; }

        public string Key => $"CircleTransformation,borderSize={BorderSize},borderHexColor={BorderHexColor}";
    }
}
