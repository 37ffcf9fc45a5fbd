/*
 * Attached properties that let any view opt into a platform-drawn rounded border. Setting
 * HasRoundedBorders to true adds one BorderRadiusEffect to the view's Effects, and false removes
 * it. The other four attached values only store data for the platform effect to read. The effect
 * is found through the name passed to RoutingEffect.
 */
using System.Linq;
using Xamarin.Forms;

namespace EventsApp
{
    /// <summary>
    /// Rounded, bordered background for any view. Setting HasRoundedBorders attaches the effect;
    /// the platform effect ("EventsApp.BorderRadiusEffect") draws it from the other attached
    /// values (a Radius of 0 or less makes a circle).
    /// </summary>
    public class BorderRadiusEffect : RoutingEffect
    {
        /// <summary>
        /// Only this property has a change handler; changing Radius, BorderWidth or the colours
        /// neither adds nor removes the effect.
        /// </summary>
        public static readonly BindableProperty HasRoundedBordersProperty = BindableProperty.CreateAttached("HasRoundedBorders", typeof(bool), typeof(BorderRadiusEffect), false, propertyChanged: OnHasRoundedBordersChanged);
        public static readonly BindableProperty RadiusProperty = BindableProperty.CreateAttached("Radius", typeof(double), typeof(BorderRadiusEffect), 0d);
        public static readonly BindableProperty BorderWidthProperty = BindableProperty.CreateAttached("BorderWidth", typeof(double), typeof(BorderRadiusEffect), 0d);
        public static readonly BindableProperty BorderColorProperty = BindableProperty.CreateAttached("BorderColor", typeof(Color), typeof(BorderRadiusEffect), Color.Transparent);
        public static readonly BindableProperty BackgroundColorProperty = BindableProperty.CreateAttached("BackgroundColor", typeof(Color), typeof(BorderRadiusEffect), Color.Transparent);

        /// <summary>
        /// The id given to RoutingEffect is how the platform-specific effect is looked up.
        /// </summary>
        public BorderRadiusEffect() : base("EventsApp.BorderRadiusEffect")
        {
        }

        /// <summary>
        /// These static Get/Set pairs are what XAML uses to set the attached values, e.g.
        /// BorderRadiusEffect.Radius="8" on any element.
        /// </summary>
        public static bool GetHasRoundedBorders(BindableObject view) => (bool)view.GetValue(HasRoundedBordersProperty);
        public static void SetHasRoundedBorders(BindableObject view, bool value) => view.SetValue(HasRoundedBordersProperty, value);
        public static double GetRadius(BindableObject view) => (double)view.GetValue(RadiusProperty);
        public static void SetRadius(BindableObject view, double value) => view.SetValue(RadiusProperty, value);
        public static double GetBorderWidth(BindableObject view) => (double)view.GetValue(BorderWidthProperty);
        public static void SetBorderWidth(BindableObject view, double value) => view.SetValue(BorderWidthProperty, value);
        public static Color GetBorderColor(BindableObject view) => (Color)view.GetValue(BorderColorProperty);
        public static void SetBorderColor(BindableObject view, Color value) => view.SetValue(BorderColorProperty, value);
        public static Color GetBackgroundColor(BindableObject view) => (Color)view.GetValue(BackgroundColorProperty);
        public static void SetBackgroundColor(BindableObject view, Color value) => view.SetValue(BackgroundColorProperty, value);

        static void OnHasRoundedBordersChanged(BindableObject bindable, object oldValue, object newValue)
        {
            // Effects exist only on View, so any other bindable object just stores the value.
            if (!(bindable is View view))
                return;

            // Looking up an existing instance means setting true twice adds only one effect, and
            // setting false on a view without it does nothing.
            var effect = view.Effects.OfType<BorderRadiusEffect>().FirstOrDefault();
            if ((bool)newValue && effect == null)
                view.Effects.Add(new BorderRadiusEffect());
            else if (!(bool)newValue && effect != null)
                view.Effects.Remove(effect);
        }
    }
}
