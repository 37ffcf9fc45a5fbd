/*
 * Storage contract for downloads, keyed by storage path: read a file's last-modified time, open a
 * stream for a job, and commit or uncommit the file.
 */
using System;
using System.IO;
using static CYTERIA.DownloadService;

namespace CYTERIA
{
  public interface IDownloadsRepository
  {
    DateTime? GetLastModifiedForStoragePath(string storagePath);

    Stream OpenStreamForStoragePath(string storagePath, DownloadJob dj);

    void CommitFile(DateTime? lastModification, string storagePath, DownloadJob dj);

    void UncommitFile(string storagePath, DownloadJob job);
  }
}
