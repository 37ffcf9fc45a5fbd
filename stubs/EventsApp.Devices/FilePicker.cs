// Stand-in for the Android file picker (Droid/FilePickerActivity.cs and the viewer that opens a
// file): the picked file is the one the setting EVENTSAPP_PICK_FILE names (none set or missing: the
// pick is cancelled); saved files go into the app's data folder; opening a file shows it on the text
// screen. A bare file name is looked for in the app's data folder, where the PDFs are saved.
using System;
using System.IO;
using System.Threading.Tasks;
using EventsApp.Core;
using Xamarin.Essentials;
using Xamarin.Forms.Platform.Text;

namespace EventsApp.Devices
{
    [Nostromo.Dependency]
    public class FilePicker : IFilePicker
    {
        public Task<FileData> PickFile()
        {
            var path = Environment.GetEnvironmentVariable("EVENTSAPP_PICK_FILE");
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                Screen.Notice("File picker: no file picked");
                return Task.FromResult<FileData>(null);
            }
            Screen.Notice($"File picker: {path}");
            return Task.FromResult(new FileData
            {
                FileName = Path.GetFileName(path),
                FilePath = Path.GetFullPath(path),
                DataArray = File.ReadAllBytes(path)
            });
        }

        public async Task<bool> SaveFile(FileData fileToSave)
        {
            try
            {
                var path = Path.Combine(FileSystem.AppDataDirectory, Path.GetFileName(fileToSave.FileName));
                await File.WriteAllBytesAsync(path, fileToSave.DataArray);
                Screen.Notice($"File saved: {path}");
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public void OpenFile(string fileToOpen)
        {
            Open(fileToOpen, "Opens");
        }

        public void OpenFileInModal(string fileToOpen)
        {
            Open(fileToOpen, "Opens in a viewer");
        }

        static void Open(string fileToOpen, string verb)
        {
            var path = Path.IsPathRooted(fileToOpen) ? fileToOpen : Path.Combine(FileSystem.AppDataDirectory, fileToOpen);
            Screen.Notice(File.Exists(path)
                ? $"{verb} {path} ({new FileInfo(path).Length} bytes)"
                : $"{verb} {path}: no such file");
        }
    }
}
