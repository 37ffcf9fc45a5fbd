/*
 * Holds objects by weak reference under increasing integer ids, with one lock guarding the
 * dictionary. Put takes its id atomically through Interlocked and stores the entry; Remove, Clean
 * and Empty prune the dictionary. Count includes entries whose targets were collected, while
 * CountAlive does not. ForEachAlive snapshots the live targets under the lock, then rechecks each
 * id under the lock before calling the action, so entries removed during the walk are skipped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace CYTERIA.DownloadServiceRx
{
  /// <summary>
  /// Cache stores objects as WeakReference, so they can be reclaimed by GC.
  /// </summary>
  /// <remarks>
  /// Thread safe via lock.
  /// 
  /// Count returns the count in list, processed by the GC independent from CountAlive.
  /// </remarks>
  internal class DownloadServiceWeakCache<T>
  {
    private int _refcount;

    public int Put(T obj)
    {
      // trackResurrection is true, so the reference keeps tracking its target through the target's
      // finalization.
      var entry = new WeakItem
      {
        Reference = new WeakReference(obj, true)
      };
      entry.Id = Interlocked.Increment(ref _refcount);
      Put(entry);
      return entry.Id;
    }

    private void Put(WeakItem cacheEntry)
    {
      System.Threading.Monitor.Enter(lck);
      try
      {
        cache[cacheEntry.Id] = cacheEntry;
      }
      finally
      {
        System.Threading.Monitor.Exit(lck);
      }
    }

    public void Remove(int id)
    {
      System.Threading.Monitor.Enter(lck);
      try
      {
        if (cache.ContainsKey(id))
        {
          cache.Remove(id);
        }
      }
      finally
      {
        System.Threading.Monitor.Exit(lck);
      }
    }

    public void Remove(T obj)
    {
      System.Threading.Monitor.Enter(lck);
      try
      {
        // Every live entry equal to obj is removed, so a duplicate registration goes completely.
        // ToList gathers the keys before the dictionary is changed.
        foreach (var k in cache.Where(wr => wr.Value.Reference.IsAlive && wr.Value.Reference.Target.Equals(obj)).Select(wr => wr.Key).ToList())
        {
          cache.Remove(k);
        }
      }
      finally
      {
        System.Threading.Monitor.Exit(lck);
      }
    }

    public int Count()
    {
      System.Threading.Monitor.Enter(lck);
      try
      {
        return cache.Count();
      }
      finally
      {
        System.Threading.Monitor.Exit(lck);
      }
    }

    public int CountAlive()
    {
      System.Threading.Monitor.Enter(lck);
      try
      {
        return cache.Count(x => x.Value.Reference.IsAlive);
      }
      finally
      {
        System.Threading.Monitor.Exit(lck);
      }
    }

    public void Empty()
    {
      System.Threading.Monitor.Enter(lck);
      try
      {
        // Live IDisposable targets are gathered first and disposed after the clear, still inside
        // the lock, so other cache operations wait while they are disposed.
        var disposables = cache.Where(x => x.Value.Reference.IsAlive).Select(x => x.Value.Reference.Target).OfType<IDisposable>().ToArray();
        cache.Clear();

        for (int i = 0; i < disposables.Length; ++i)
        {
          disposables[i].Dispose();
          disposables[i] = null;
        }
      }
      finally
      {
        System.Threading.Monitor.Exit(lck);
      }

    }

    public void Clean()
    {
      System.Threading.Monitor.Enter(lck);
      try
      {
        // clean by reference
        cache.Where(x => !x.Value.Reference.IsAlive).Select(kv => kv.Key).ToList().ForEach(k =>
        {
          // Only entries whose targets are gone are dropped: with ids 1 and 3 dead and 2 alive,
          // only 2 remains.
          cache[k].Reference.Target = null;
          cache.Remove(k);
        });
      }
      finally
      {
        System.Threading.Monitor.Exit(lck);
      }
    }

    public void ForEachAlive(Action<int, T> action)
    {
      List<Tuple<int, T>> copy;
      System.Threading.Monitor.Enter(lck);
      try
      {
        copy = cache
          .Where(wr => wr.Value.Reference.IsAlive)
          .Select(wr => Tuple.Create(wr.Key, (T)(wr.Value.Reference.Target)))
          .ToList();
      }
      finally
      {
        System.Threading.Monitor.Exit(lck);
      }

      // The action runs while the lock is held, so it must not wait on another thread that uses
      // this cache. Monitor is re-entrant, so an action that calls Remove on the same thread still
      // works.
      copy.ForEach(item =>
      {
        System.Threading.Monitor.Enter(lck);
        try
        {
          if(cache.ContainsKey(item.Item1))
          {
            action(item.Item1, item.Item2);
          }
        }
        finally
        {
          System.Threading.Monitor.Exit(lck);
        }
      });

    }

    public void ForEachAlive(Action<T> action)
    {
      this.ForEachAlive((id, obj) => action(obj));
    }

    private readonly Dictionary<int, WeakItem> cache = new Dictionary<int, WeakItem>();

    class WeakItem
    {
      public int Id { get; set; }

      public WeakReference Reference { get; set; }
    }

    private readonly object lck = new object();
  }
}
