/*
 * Opens the system chooser for any openable content and reports the outcome through two static
 * events. A picked file is read into bytes and raised with its display name and path through
 * FilePicked. A cancel or any failure raises FilePickCancelled. In both cases the activity then
 * finishes.
 */
using Android.App;
using Android.Content;
using Android.OS;
using EventsApp.Droid;
using System;
using AndroidUri = Android.Net.Uri;
using AuthenticationApp.Droid;
using Android.Preferences;
using System.IO;
using EventsApp.Core;
using Android;
using Android.Content.PM;
using Android.Database;
using Android.Provider;

namespace EventsApp.Droid
{
    /// <summary>
    /// Handling orientation and screen-size changes itself keeps the activity from being recreated
    /// on rotation, so OnCreate does not open a second chooser.
    /// </summary>
    [Activity(ConfigurationChanges = Android.Content.PM.ConfigChanges.Orientation | Android.Content.PM.ConfigChanges.ScreenSize)]
    [Android.Runtime.Preserve(AllMembers = true)]
    public class FilePickerActivity : Activity
    {
        private Context context;

        // Static event to communicate with platform specific crosscode 
        internal static event EventHandler<FilePickerEventArgs> FilePicked;
        /// <summary>
        /// Both events are static and raised with a null sender, so handlers must be attached
        /// before the activity starts to receive its result.
        /// </summary>
        internal static event EventHandler<EventArgs> FilePickCancelled;

        // Fires the CrossFilePicker Target Event
        static void OnFilePickCancelled()
        {
            FilePickCancelled?.Invoke(null, null);
        }

        // Fires the CrossFilePicker Target Event
        static void OnFilePicked(FilePickerEventArgs e)
        {
            if (FilePicked != null) FilePicked(null, e);
        }

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            context = Application.Context;

            var intent = new Intent();
            intent.SetType("*/*");
            intent.SetAction(Intent.ActionGetContent);
            intent.AddCategory(Intent.CategoryOpenable);            

            // If starting the chooser throws, the exception is swallowed and neither event is
            // raised.
            try
            {
                StartActivityForResult(Intent.CreateChooser(intent, "Select file"), 0);                
            }
            catch (Exception)
            {
            }
        }

        protected override void OnActivityResult(int requestCode, [Android.Runtime.GeneratedEnum] Result resultCode, Intent data)
        {
            base.OnActivityResult(requestCode, resultCode, data);

            // A cancel raises FilePickCancelled and closes the activity; the request code is not
            // checked.
            if (resultCode == Result.Canceled)
            {
                OnFilePickCancelled();
                Finish();
                return;
            }

            try
            {

                //Get the Uri of the selected file
                var uri = data.Data;                        

                // The path from IOUtil.getPath is preferred, with the URI's own path as fallback
                // when that is null or empty.
                string path = IOUtil.getPath(context, uri);

                if (string.IsNullOrEmpty(path))
                    path = uri.Path;

                var file = IOUtil.readFile(path);
                var fileName = GetFileName(context, uri);
                OnFilePicked(new FilePickerEventArgs(file, fileName, path));
            }
            catch (Exception)
            {
                // Any failure, including missing result data, is reported as a cancel; the finally
                // block then closes the activity either way.
                OnFilePickCancelled();
            }
            finally
            {
                Finish();
            }
        }

        string GetFileName(Context ctx, AndroidUri uri)
        {
            String[] projection = { MediaStore.MediaColumns.DisplayName };
            ContentResolver cr = ctx.ContentResolver;
            // Stays empty when the resolver returns no cursor or no row; the cursor is closed in
            // every case.
            String name = "";
            ICursor metaCursor = cr.Query(uri, projection, null, null, null);
            if (metaCursor != null)
            {
                try
                {
                    if (metaCursor.MoveToFirst())
                    {
                        name = metaCursor.GetString(0);                        
                    }
                }
                finally
                {
                    metaCursor.Close();
                }
            }
            return name;
        }


    }
}
