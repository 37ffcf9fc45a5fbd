/*
 * A chat attachment view whose icon and percentage label follow a bindable progress value. Setting
 * Percentage runs HandlePercentage, which updates the named image and label children, and each
 * added child is bound to this control.
 */
using Microsoft.AspNetCore.SignalR.Client;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;


namespace EventsApp
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class ChatFile : AbsoluteLayout
	{
		public static readonly BindableProperty PercentageProperty = BindableProperty.Create(
		nameof(Percentage), typeof(float), typeof(ChatFile), -10f, defaultBindingMode: BindingMode.TwoWay, propertyChanged: HandlePercentage);
		public float Percentage
		{
			get { return (float)GetValue(PercentageProperty); }
			set { SetValue(PercentageProperty, value); }
		}

		private static void HandlePercentage(BindableObject bindable, object oldValue, object newValue)
		{
			var control = (ChatFile)bindable;
			var value = (float)newValue;
			// Label and opacity are reset first so that only the in-progress branch shows text and
			// a faded icon.
			control.label.Text = string.Empty;
			control.image.Opacity = 1;

			// Negative values show the upload icon and 1 or more the plain file icon. Exactly 0
			// reaches the download branch, since negatives are already taken. A value like 0.25
			// shows a half-faded file with "25%".
			if (value < 0)
				control.image.Source = "upload.png";
			else if (value >= 1)
				control.image.Source = "file_chat.png";
			else if (value <= 0)
				control.image.Source = "download.png";
			else
			{
				control.image.Source = "file_chat.png";
				control.image.Opacity = 0.5;
				control.label.Text = $"{value * 100f}%";
			}
		}

		public ChatFile()
		{
			InitializeComponent();
		}

		protected override void OnChildAdded(Element child)
		{
			base.OnChildAdded(child);
			// Child bindings then resolve against this control's properties, such as Percentage.
			child.BindingContext = this;
		}

		protected override void OnChildRemoved(Element child)
		{
			base.OnChildRemoved(child);
			child.BindingContext = null;
		}
	}
}
