/*
 * Contract that builds a PDF from a JSON string asynchronously and shares or saves a PDF by file
 * name.
 */
using System.Threading.Tasks;

namespace EventsApp.Core
{
    public interface IOpportunitiesPdf
    {
        Task GeneratePdf(string jsonProject);

        void SharePdf(string title, string filename);
        void SavePdf(string filename);
    }
}
