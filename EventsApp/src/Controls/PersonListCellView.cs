/*
 * Lays out a list row in code: a 60-by-60 round avatar beside a column of name, company and role.
 * Each part is bound by path to the row's binding context.
 */
using Xamarin.Forms;

namespace EventsApp
{
    /// <summary>
    /// Row of the people list (a PersonCellModel): avatar, full name, company and role.
    /// </summary>
    public class PersonListCellView : BaseViewCell
    {
        public PersonListCellView()
        {
            var avatar = new ImageCircle { WidthRequest = 60, HeightRequest = 60, Aspect = Aspect.AspectFill, VerticalOptions = LayoutOptions.Center };
            avatar.SetBinding(Image.SourceProperty, "Avatar");

            var name = new Label { FontSize = 17, Style = (Style)Application.Current.Resources["LabelFontBold"] };
            name.SetBinding(Label.TextProperty, "FullName");
            var company = new Label { FontSize = 15, Style = (Style)Application.Current.Resources["LabelFont"] };
            // These dotted paths reach into the row's Person. If Person is null, the company and
            // role labels stay empty instead of failing.
            company.SetBinding(Label.TextProperty, "Person.Company");
            var role = new Label { FontSize = 15, Style = (Style)Application.Current.Resources["LabelFont"] };
            role.SetBinding(Label.TextProperty, "Person.Role");

            // The text column is centred vertically so that its lines sit level with the middle of
            // the avatar.
            View = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                Padding = new Thickness(10, 5),
                Spacing = 10,
                Children =
                {
                    avatar,
                    new StackLayout { Spacing = 2, VerticalOptions = LayoutOptions.Center, Children = { name, company, role } }
                }
            };
        }
    }
}
