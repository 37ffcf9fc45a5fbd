/*
 * Image subclass with no added members or behaviour beyond Image.
 */
using Xamarin.Forms;

namespace EventsApp
{
    public class ImageCircle : Image
    {
        public ImageCircle()
        {
        }
    }
}
