/*
 * One footer button; MainPageViewModel sorts the buttons by Ordine and hosts each PageViewModel.
 */
using Nostromo.Interfaces;

namespace EventsApp.Core
{
    public class FooterButtonModel
    {
        public string Title { get; set; }
        public int Ordine { get; set; }
        public IPageViewModel PageViewModel { get; set; }
    }
}
