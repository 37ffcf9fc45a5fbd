/*
 * A tappable control that draws a text label on a Skia canvas and drives the inherited integer
 * State from touch events. Touches reach it through the base class's touchStream, and the
 * constructor builds three Rx pipelines on it: one maps a press and its outcome to enter or exit
 * states, one detects a completed tap, and one tracks the finger position. While IsEnabled is
 * false the source stream is swapped for one that never emits, so presses are ignored. Tap,
 * command and click plumbing is delegated to Core.SAButtonElement, which calls back into
 * OnCommandCanExecuteChanged and PropagateUpClicked.
 */
using System;
using System.Linq;
using System.Reactive.Linq;
using System.Windows.Input;
using ReactiveUI;
using SkiaSharp;
using SkiaSharp.Views.Forms;
using Xamarin.Forms;

namespace PeldeTia
{
    public class SAButtonLabel : SAControl, Core.ISAButtonElement
    {
        /// <summary>
        /// State values shared with subclasses: a press sets ENTER_TOUCH and Update promotes it to
        /// TOUCHED; the end of a press sets EXIT_TOUCH, which Update returns to IDLE.
        /// </summary>
        protected const int STATE_IDLE = 0;
        protected const int STATE_ENTER_TOUCH = 1;
        protected const int STATE_EXIT_TOUCH = 2;
        protected const int STATE_TOUCHED = 3;

        public static readonly BindableProperty CommandProperty = Core.SAButtonElement.CommandProperty;
        public static readonly BindableProperty CommandParameterProperty = Core.SAButtonElement.CommandParameterProperty;

        public static readonly BindableProperty TextColorProperty =
            CreateRedrawBindable<Color>(nameof(TextColor), Color.White);
        public static readonly BindableProperty FontFamilyProperty =
            CreateRedrawBindable<string>(nameof(FontFamily));
        public static readonly BindableProperty TextProperty =
            CreateRedrawBindable<string>(nameof(Text));
        public static readonly BindableProperty FontAttributesProperty =
            CreateRedrawBindable<FontAttributes>(nameof(FontAttributes));
        public static readonly BindableProperty FontSizeProperty =
            CreateRedrawBindable<float>(nameof(FontSize), defaultValueCreator: b => Device.GetNamedSize(NamedSize.Default, b as Element));


        public Color TextColor { get => (Color)GetValue(TextColorProperty); set => SetValue(TextColorProperty, value); }
        public string FontFamily { get => (string)GetValue(FontFamilyProperty); set => SetValue(FontFamilyProperty, value); }
        public string Text { get => (string)GetValue(TextProperty); set => SetValue(TextProperty, value); }
        public FontAttributes FontAttributes { get => (FontAttributes)GetValue(FontAttributesProperty); set => SetValue(FontAttributesProperty, value); }
        public float FontSize { get => (float)GetValue(FontSizeProperty); set => SetValue(FontSizeProperty, value); }

        public SKPoint TouchPoint { get; private set; }


        public ICommand Command { get => (ICommand)GetValue(CommandProperty); set => SetValue(CommandProperty, value); }
        public object CommandParameter { get => GetValue(CommandParameterProperty); set => SetValue(CommandParameterProperty, value); }

        /// <summary>
        /// Writes IsEnabled through SetValueCore, so the enabled flag can be changed from the
        /// command-handling side of the interface.
        /// </summary>
        bool Core.ISAButtonElement.IsEnabledCore { set => SetValueCore(IsEnabledProperty, value); }

        public event EventHandler Clicked;

        public SAButtonLabel()
        {

            // Replaces the named-size default with a fixed 24 for every new instance.
            FontSize = 24;

            // Switch re-subscribes whenever IsEnabled changes, so disabling cuts off touches that
            // arrive afterwards.
            var strm = this.WhenAny(x => x.IsEnabled, change =>
            {
                return change.Value ? change.Sender.touchStream : System.Reactive.Linq.Observable.Never<SKTouchEventArgs>();
            }).Switch();

            // For each press an inner stream emits true at once, then false at the first later
            // event that is not Moved (Released, or Cancelled when the finger leaves the canvas).
            // The inner stream reads touchStream directly, so the end of a press is still seen
            // after the control is disabled. Switch drops the previous press's stream when a new
            // press starts.
            strm.Where(x => x.ActionType == SKTouchAction.Pressed)
                .Select(_ => touchStream.SkipWhile(x => x.ActionType == SKTouchAction.Moved)
                            .Select(_x => false).FirstAsync().StartWith(true)
                    )
                    .Distinct()
                    .Switch().Select(x => x ? STATE_ENTER_TOUCH : STATE_EXIT_TOUCH)
                .BindTo(this, x => x.State);

            // A tap needs the first non-Moved event after a press to be Released; a drag off the
            // canvas arrives as Cancelled from OnTouch, so it ends the press without calling
            // OnTap.
            strm.Where(x => x.ActionType == SKTouchAction.Pressed).Select(_ => touchStream.SkipWhile(x => x.ActionType == SKTouchAction.Moved).FirstAsync()).Switch()
                    .Where(x => x.ActionType == SKTouchAction.Released).Subscribe(OnTap);


            // TouchPoint holds the latest press or move location, in the same units as CanvasSize,
            // for subclasses to paint around.
            strm.Where(x => x.ActionType == SKTouchAction.Pressed || x.ActionType == SKTouchAction.Moved)
                .Select(x => x.Location)
                .BindTo(this, x => x.TouchPoint);
        }

        /// <summary>
        /// Subclasses can override this to react to a tap before, or instead of, the shared click
        /// handling.
        /// </summary>
        protected virtual void OnTap(SKTouchEventArgs action)
        {
            Core.SAButtonElement.ElementClicked(this, this);
        }

        /// <summary>
        /// No state of this label animates, so the base class calls Update only once after each
        /// state change.
        /// </summary>
        protected override bool IsAnimatingState(int state)
        {
            return false;
        }
        protected override void Paint(SKSurface surface, SKCanvas canvas, SKRect area, SKImageInfo info, int state, float elapsedFromStatusChange, float pixelPerPoint)
        {
            canvas.Clear();

            if (!string.IsNullOrEmpty(Text))
            {
                var midx = area.MidX;
                var midy = area.MidY;

                DrawText(midx, midy, Text, canvas, FontSize);
            }
        }
        protected void DrawText(float midX, float midY, string text, SKCanvas canvas, float textHeight)
        {
            using (var paint = getTextPaint(textHeight))
            {
                Utils.DrawIconifiedTextWithAlign(canvas, text, midX, midY, paint, true, true, false);
            }
        }
        /// <summary>
        /// Reads the State property, not the state argument, so the single Update after a change
        /// turns ENTER_TOUCH into TOUCHED and EXIT_TOUCH into IDLE at once.
        /// </summary>
        protected override int Update(int state, int oldState, double elapsedFromStatusChanged)
        {
            if (State == STATE_ENTER_TOUCH) return STATE_TOUCHED;
            if (State == STATE_EXIT_TOUCH) return STATE_IDLE;
            return state;
        }

        public void OnCommandCanExecuteChanged(object sender, EventArgs e)
        {
            Core.SAButtonElement.CommandCanExecuteChanged(this, EventArgs.Empty);
        }

        public void PropagateUpClicked()
        {
            Clicked?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Builds a fresh paint from the current text properties on each call, and callers dispose
        /// it.
        /// </summary>
        protected SKPaint getTextPaint(float size)
        {
            return Utils.GetTextPaint(size, FontFamily, TextColor, FontAttributes);
        }

        /// <summary>
        /// Returns the size in points: measured text pixels divided by PeldeTia.Density. For
        /// example, 90x36 px at density 3 gives 30x12. The constraints are not used.
        /// </summary>
        protected override SizeRequest OnMeasure(double widthConstraint, double heightConstraint)
        {
            using (var paint = getTextPaint(FontSize))
            {
                // A null Text is measured as an empty string.
                var size = Utils.GetTextSize(Text ?? "", paint);
                var den = PeldeTia.Density;
                return new SizeRequest(new Size(size.Width / den, size.Height / den));
            }
        }
    }
}
