/*
 * Fans notifications from one upstream source out to many subscribers. Subscribers are held weakly
 * in a DownloadServiceWeakCache under numeric ids. Subscribe returns a SubscriptionToken built
 * from the shared TokenSeed, the observer and that id, and the seed forwards unsubscribe calls to
 * this collector only while its Observable is set. SubscribeTo makes the collector an observer of
 * a source and replaces any earlier upstream subscription. Each incoming OnNext, OnError or
 * OnCompleted is dispatched through InvokeOnScheduler to every subscriber that is still alive.
 */
using CYTERIA.DownloadServiceRx;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace CYTERIA.DownloadServiceRx
{
  public interface IUnsubscribableObservable<T> : IObservable<T>
  {
    void Unsubscribe(int id);
  }

  public class DownloadServiceObserverCollector<T> :
    DownloadServiceObservableBase<T>,
    IUnsubscribableObservable<T>,
    IObserver<T>
  {
    
    /// <summary>
    /// Weak references let a subscriber that is referenced nowhere else be collected without
    /// unsubscribing; ForEachAlive then skips it.
    /// </summary>
    readonly DownloadServiceWeakCache<IObserver<T>> _observers = new DownloadServiceWeakCache<IObserver<T>>();

    public DownloadServiceObserverCollector() : this(null) { }

    internal TokenSeed subscriptionsSeed { get; private set; }

    public DownloadServiceObserverCollector(TaskScheduler scheduler) : base(scheduler)
    {
      attachToTokens();
    }

    /// <summary>
    /// Detach this instance from all SubscribeToken instances.
    /// Caution! Any further Dispose() calls by the target observer will cause a memory leak because this instance will
    /// never get any knowledge of the disposal.
    /// </summary>
    public void DetachFromTokens()
    {
      if (subscriptionsSeed != null)
        subscriptionsSeed.Observable = null;
    }

    protected void attachToTokens()
    {
      if (subscriptionsSeed == null)
        subscriptionsSeed = new TokenSeed();

      subscriptionsSeed.Observable = this;
    }

    public int Count
    {
      get
      {
        return _observers.Count();
      }
    }

    protected override void Dispose(bool disposing)
    {
      subscriptionsSeed = null;
      if (observingToken != null)
      {
        var obs = observingToken;
        observingToken = null;
        obs.Dispose();
      }
      DetachFromTokens();
      base.Dispose(disposing);
    }

    public virtual void Unsubscribe(int id)
    {
      // Removing by id and then calling Clean drops both this entry and every entry whose target
      // has been collected.
      _observers.Remove(id);
      _observers.Clean();
    }

    protected IDisposable observingToken { get; set; }

    public virtual void SubscribeTo(IObservable<T> target)
    {
      if (observingToken != null)
      {
        // The previous upstream subscription is disposed before the new one is made; a null target
        // leaves the collector with no upstream.
        var obs = observingToken;
        observingToken = null;
        obs.Dispose();
      }
      if (target != null)
        observingToken = target.Subscribe(this);

    }

    public override IDisposable Subscribe(IObserver<T> observer)
    {
      // Ids come from an incrementing counter, so subscribing the same observer twice creates two
      // entries, and each of them is notified.
      int id = _observers.Put(observer);
      return new SubscriptionToken<T>(subscriptionsSeed, observer, id);
    }

    internal DownloadServiceWeakCache<IObserver<T>> observers
    {
      get
      {
        return _observers;
      }
    }

    public virtual void OnCompleted()
    {
      InvokeOnScheduler(notifyOnCompleted);
    }

    public virtual void OnError(Exception error)
    {
      InvokeOnScheduler(() => notifyOnError(error));
    }

    public virtual void OnNext(T value)
    {
      InvokeOnScheduler(() => notifyOnNext(value));
    }

    protected virtual void notifyOnCompleted()
    {
      _observers.ForEachAlive(obs => obs.OnCompleted());
    }

    protected virtual void notifyOnError(Exception error)
    {
      _observers.ForEachAlive(obs => obs.OnError(error));
    }

    protected virtual void notifyOnNext(T value)
    {
      _observers.ForEachAlive(obs => obs.OnNext(value));
    }

    internal class TokenSeed
    {
      public IUnsubscribableObservable<T> Observable { get; set; }

      public void Unsubscribe(int id)
      {
        if (Observable != null)
          Observable.Unsubscribe(id);
      }
    }

  }
}
