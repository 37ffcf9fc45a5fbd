/*
 * Checks that the floating button paints its color, shows a highlight while pressed and runs its
 * command only on release. The button is built and touched on the text platform's UI thread
 * through Platform.Invoke, and PixelAt copies the view's snapshot into a bitmap to sample single
 * pixels.
 */
using System;
using System.Threading.Tasks;
using PeldeTia;
using SkiaSharp;
using SkiaSharp.Views.Forms;
using Xamarin.Forms;
using Xunit;
using TextPlatform = Xamarin.Forms.Platform.Text.Platform;

namespace EventsApp.Tests
{
    public class PeldeTiaTests
    {
        [Fact]
        public async Task FloatingButtonPaintsLightsUpAndRunsItsCommandOnATap()
        {
            TextPlatform.Init();
            PeldeTia.PeldeTia.Initialize(1, false);
            object ranWith = null;
            // RunContinuationsAsynchronously keeps the awaiting test from resuming inline inside
            // the Clicked handler on the UI thread.
            var clicked = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            var button = await TextPlatform.Invoke(() =>
            {
                var b = new SAFloatingButton { Color = Color.Red, Text = "OK", Command = new Command(p => ranWith = p), CommandParameter = "room 1" };
                b.Layout(new Rectangle(0, 0, 120, 48));
                b.Clicked += (s, e) => clicked.TrySetResult(true);
                b.InvalidateSurface();
                return b;
            });
            Assert.Equal(SKColors.Red, PixelAt(button, 30, 24));
            // The corner pixel stays fully transparent, outside the painted shape.
            Assert.Equal(0, PixelAt(button, 1, 1).Alpha);

            await TextPlatform.Invoke(() => button.SendTouch(SKTouchAction.Pressed, new SKPoint(60, 24)));
            // The animation loop redraws the pressed button with its white highlight over the red.
            for (var i = 0; i < 100 && PixelAt(button, 30, 24) == SKColors.Red; i++)
                await Task.Delay(20);
            Assert.NotEqual(SKColors.Red, PixelAt(button, 30, 24));
            // Pressing alone doesn't run the command.
            Assert.Null(ranWith);

            await TextPlatform.Invoke(() => button.SendTouch(SKTouchAction.Released, new SKPoint(60, 24)));
            await clicked.Task.WaitAsync(TimeSpan.FromSeconds(5));
            Assert.Equal("room 1", ranWith);
        }

        private static SKColor PixelAt(SKCanvasView view, int x, int y)
        {
            using (var bitmap = SKBitmap.FromImage(view.Snapshot))
                return bitmap.GetPixel(x, y);
        }
    }
}
