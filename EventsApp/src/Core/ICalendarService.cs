/*
 * Contract for adding a CalendarModel to a calendar and removing one by its id string, each
 * returning a Task<bool>.
 */
using System.Threading.Tasks;
using EventsApp.Core.Shared;

namespace EventsApp.Core
{
    public interface ICalendarService 
    {
        Task<bool> AddToCalendar(CalendarModel evento);
        Task<bool> RemoveFromCalendar(string idEvento);
    }
}
