using System;
using System.Reactive.Disposables;
using AppCore.Interfaces;
using ReactiveUI;

namespace Nostromo
{
    /// <summary>
    /// Counts the loads in progress: IsLoading is true from the first Loading call until the last
    /// returned handle is disposed.
    /// </summary>
    public class LoaderService : ReactiveObject, IAppModule
    {
        readonly object _gate = new object();
        int _count;
        bool _isLoading;

        public IAppCoreContext Context { get; set; }

        public bool IsLoading
        {
            get { return _isLoading; }
            private set { this.RaiseAndSetIfChanged(ref _isLoading, value); }
        }

        public IDisposable Loading(string message = null)
        {
            lock (_gate)
            {
                _count++;
                IsLoading = true;
            }
            return Disposable.Create(() =>
            {
                lock (_gate)
                {
                    _count--;
                    IsLoading = _count > 0;
                }
            });
        }
    }
}
