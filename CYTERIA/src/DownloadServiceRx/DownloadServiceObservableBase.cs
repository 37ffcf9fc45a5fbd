/*
 * Base for observables that run work on an optional TaskScheduler. When a scheduler is given,
 * InvokeOnScheduler queues the action on a TaskFactory bound to it; otherwise the action runs
 * inline on the caller's thread. Disposal drops the factory, so any later call also runs inline.
 */
using System;
using System.Threading.Tasks;
using CYTERIA.DownloadServiceRx;

namespace CYTERIA.DownloadServiceRx
{
  public abstract class DownloadServiceObservableBase<T> : CYTERIA.DownloadServiceRx.DownloadServiceDisposable, IObservable<T>
  {
    TaskFactory _taskFact;

    public DownloadServiceObservableBase() : this(null) { }

    public DownloadServiceObservableBase(TaskScheduler scheduler)
    {
      if (scheduler != null)
      {
        _taskFact = new TaskFactory(scheduler);
      }
    }

    public abstract IDisposable Subscribe(IObserver<T> observer);

    public Task InvokeOnScheduler(Action action)
    {
      if (_taskFact != null)
      {
        return _taskFact.StartNew(action);
      }
      else
      {
        action();
        // An inline run returns null rather than a Task, so a caller that waits on the result has
        // to check for null first.
        return null;
      }
    }

    public Task InvokeOnScheduler(Action<T> action, T state)
    {
      if (_taskFact != null)
      {
        return _taskFact.StartNew(s => action((T)s), state);
      }
      else
      {
        action(state);
        return null;
      }
    }

    internal TaskFactory GetTaskFactory()
    {
      return _taskFact;
    }

    protected override void Dispose(bool disposing)
    {
      base.Dispose(disposing);
      _taskFact = null;
    }

  }
}
