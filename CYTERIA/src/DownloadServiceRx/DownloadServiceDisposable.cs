/*
 * Implements the dispose pattern for subclasses: public Dispose and the finalizer both go through
 * manageDispose, which runs the overridable Dispose(bool) at most once and swallows anything it
 * throws.
 */
using System;

namespace CYTERIA.DownloadServiceRx
{
  public abstract class DownloadServiceDisposable : IDisposable
  {
    ~DownloadServiceDisposable()
    {
      manageDispose(false);
    }

    private bool _disposed = false;

    virtual protected void Dispose(Boolean disposing)
    {
    }

    void manageDispose(bool disposing)
    {
      if (!_disposed)
      {
        try
        {
          // The flag is set before the call, so an override that throws or calls back into Dispose
          // is not run a second time.
          _disposed = true;
          this.Dispose(disposing);
        }
        catch (Exception)
        {
 
        }
      }
    }


    public void Dispose()
    {
      if (!_disposed)
      {
        System.GC.SuppressFinalize(this);
        manageDispose(true);
      }
    }


  }
}
