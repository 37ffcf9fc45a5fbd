using Xamarin.Forms;

namespace EventsApp
{
    /// <summary>
    /// One answer of a survey or checklist question: a tick box and the answer text. A tap runs
    /// the bound answer's AnswerSelected command; IsSelected shows the tick.
    /// </summary>
    public class AnswerView : ContentView
    {
        public static readonly BindableProperty TitleProperty = BindableProperty.Create(nameof(Title), typeof(string), typeof(AnswerView), null);
        public static readonly BindableProperty IsSelectedProperty = BindableProperty.Create(nameof(IsSelected), typeof(bool), typeof(AnswerView), false,
            propertyChanged: (b, o, n) => ((AnswerView)b).OnSelectedChanged((bool)n));

        protected readonly Label tick = new Label { Text = "☐", FontSize = 20, VerticalTextAlignment = TextAlignment.Center };
        protected readonly Label title = new Label { VerticalTextAlignment = TextAlignment.Center, LineBreakMode = LineBreakMode.WordWrap };

        public string Title { get => (string)GetValue(TitleProperty); set => SetValue(TitleProperty, value); }
        public bool IsSelected { get => (bool)GetValue(IsSelectedProperty); set => SetValue(IsSelectedProperty, value); }

        public AnswerView()
        {
            title.SetBinding(Label.TextProperty, new Binding(nameof(Title), source: this));
            Content = new StackLayout { Orientation = StackOrientation.Horizontal, Padding = new Thickness(5), Children = { tick, title } };

            var tap = new TapGestureRecognizer();
            tap.SetBinding(TapGestureRecognizer.CommandProperty, "AnswerSelected");
            GestureRecognizers.Add(tap);
        }

        protected virtual void OnSelectedChanged(bool selected)
        {
            tick.Text = selected ? "☑" : "☐";
        }
    }

    /// <summary>
    /// Answer of a weight (rating) question: the answer text in a box that fills with the
    /// secondary colour when selected.
    /// </summary>
    public class WeightAnswerView : AnswerView
    {
        public WeightAnswerView()
        {
            tick.IsVisible = false;
            title.HorizontalTextAlignment = TextAlignment.Center;
            BackgroundColor = Color.White;
        }

        protected override void OnSelectedChanged(bool selected)
        {
            base.OnSelectedChanged(selected);
            BackgroundColor = selected ? (Color)Application.Current.Resources["SecondaryColor"] : Color.White;
            title.TextColor = selected ? Color.White : (Color)Application.Current.Resources["TextColor"];
        }
    }
}
