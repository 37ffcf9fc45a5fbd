/*
 * Contract that shares an image file path under a title; ShareType lists Image and Pdf.
 */
using System.Threading.Tasks;

namespace EventsApp.Core
{
    public interface IShareService
    {
        Task ShareImage(string title, string filePath);
    }
    public enum ShareType
    {
        Image,
        Pdf
    }
}
