/*
 * Contract for picking and saving FileData asynchronously, and for opening a file path either
 * directly or in a modal.
 */
using System.Threading.Tasks;


namespace EventsApp.Core
{
    public interface IFilePicker
    {
        Task<FileData> PickFile();
        Task<bool> SaveFile(FileData fileToSave);
        void OpenFile(string fileToOpen);
        void OpenFileInModal(string fileToOpen);
    }
}
