/*
 * Writes byte data into the process temp directory and serves files under that directory to other
 * apps as read-only content URIs. WriteToTempPathAndGetUri stores the bytes and hands back a URI
 * from CreateUriFor. CreateUriFor turns a path under the temp directory into a URI relative to it.
 * OpenFile reverses that mapping when a consumer opens the URI. GetType reports a MIME type chosen
 * from the file extension by GetTypeFromPath.
 */
using Android.Content;
using Android.Database;
using Android.OS;
using Android.Runtime;
using Android.Webkit;
using AuthenticationApp.Droid;
using System;
using System.IO;

namespace EventsApp.Droid
{
    /// <summary>
    /// The authority here and the one built by ContentUri both join the package name with
    /// ContentPath, so the two must stay in step; the provider is not exported, and other apps
    /// reach files only through URI permissions granted per request.
    /// </summary>
    [ContentProvider(new string[] { "@PACKAGE_NAME@." + ContentPath }, GrantUriPermissions = true, Exported = false)]
    public class CacheFileContentProvider : ContentProvider
    {
        private const string ContentPath = "filecontentprovider";

        // Deletes any file of the same name first, writes the bytes, marks the file readable by
        // all, and returns the URI from CreateUriFor; fileName is taken relative to the temp
        // directory.
        public static Android.Net.Uri WriteToTempPathAndGetUri(byte[] data, string fileName)
        {
            var tempPath = Path.GetTempPath();
            var directoryInfo = new DirectoryInfo(tempPath);
            if (!directoryInfo.Exists)
            {
                directoryInfo.Create();
            }
            tempPath = Path.Combine(tempPath, fileName);
            if (File.Exists(tempPath))
            {
                File.Delete(tempPath);
            }
            File.WriteAllBytes(tempPath, data);
            var file = new Java.IO.File(tempPath);
            file.SetReadable(true, false);
            file.SetExecutable(true);

            return CreateUriFor(tempPath);

        }

        public static Android.Net.Uri CreateUriFor(string contentFullpath)
        {
            if (contentFullpath.StartsWith(System.IO.Path.GetTempPath(), StringComparison.InvariantCultureIgnoreCase))
            {
                var relativePath = contentFullpath.Substring(System.IO.Path.GetTempPath().Length).TrimStart('/');
                return Android.Net.Uri.Parse($"{ContentUri}" + relativePath);
            }
            return null;
        }

        public static Android.Net.Uri CreateUriForUri(Android.Net.Uri uri)
        {
            // Treats the URI's path part as a file path and maps its absolute form like
            // CreateUriFor.
            var file = new Java.IO.File(uri.Path);
            return CreateUriFor(file.AbsolutePath);
        }

        public static Android.Net.Uri ContentUri
        {
            get
            {
                return Android.Net.Uri.Parse($"content://{Android.App.Application.Context.PackageName}.{ContentPath}/");
            }
        }

        public static string GetTypeFromPath(string path)
        {
            var ext = System.IO.Path.GetExtension(path);
            switch (ext.ToLower())
            {
                case ".doc":
                case ".docx":
                    return "application/msword";
                case ".pdf":
                    return "application/pdf";
                case ".xls":
                case ".xlsx":
                    return "application/vnd.ms-excel";
                case ".jpg":
                case ".jpeg":
                case ".png":
                    return "image/jpeg";
                case ".mp4":
                    return "video/mp4";
                case ".3gpp":
                case ".mp3":
                    return "audio/mp3";
                default:
                    return "*/*";
            }
        }

        public override string GetType(Android.Net.Uri uri)
        {
            return GetTypeFromPath(uri.Path);
        }

        public override ParcelFileDescriptor OpenFile(Android.Net.Uri uri, string mode)
        {
            try
            {
                // Reverses CreateUriFor by stripping the content prefix and joining the rest back
                // onto the temp directory.
                var path = uri.ToString().Replace(ContentUri.ToString(), "");
                path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), path);
                // Canonical paths resolve '..' and links; adding the separator to the base keeps a
                // sibling directory that only shares the prefix from passing, and anything outside
                // the temp directory gives null.
                var file = new Java.IO.File(path).CanonicalFile;
                var basePath = new Java.IO.File(System.IO.Path.GetTempPath()).CanonicalPath;
                if (!basePath.EndsWith(Java.IO.File.Separator))
                {
                    basePath += Java.IO.File.Separator;
                }
                if (!file.Path.StartsWith(basePath, StringComparison.Ordinal))
                {
                    return null;
                }
                // The requested mode is ignored and the file is always opened read-only; any
                // exception on the way yields null.
                var parcel = ParcelFileDescriptor.Open(file, ParcelFileMode.ReadOnly);
                return parcel;
            }
            catch (Exception)
            {

            }
            return null;
        }

        public override ICursor Query(Android.Net.Uri uri, string[] projection, string selection, string[] selectionArgs, string sortOrder)
        {
            return null;
        }

        public override int Delete(Android.Net.Uri uri, string selection, string[] selectionArgs)
        {
            throw new NotImplementedException();
        }

        public override Android.Net.Uri Insert(Android.Net.Uri uri, ContentValues values)
        {
            throw new NotImplementedException();
        }

        public override bool OnCreate()
        {
            return true;
        }



        public override int Update(Android.Net.Uri uri, ContentValues values, string selection, string[] selectionArgs)
        {
            throw new NotImplementedException();
        }
    }
}
