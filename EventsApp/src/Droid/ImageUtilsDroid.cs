/*
 * Registers the Android image utilities service with both the Xamarin.Forms and Nostromo
 * dependency lookups.
 */
using System;
using EventsApp.Core;
using Android.Graphics;
using Xamarin.Forms;

[assembly: Dependency(typeof(EventsApp.Droid.ImageUtilsDroid))]
namespace EventsApp.Droid
{
  [Nostromo.Dependency]
  public class ImageUtilsDroid : IImageUtils
  {
    public bool DetectBlur(string imagePath, Int32 soglia = -10000000)
    {
      Boolean result = false;
      return result;
    }
  }
}
