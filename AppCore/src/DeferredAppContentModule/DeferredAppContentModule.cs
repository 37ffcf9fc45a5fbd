/*
 * Wraps another content module so that stores and deletes are queued locally and sent later, while
 * reads see the pending local copies first. Store writes the stream to a file under "deferred" and
 * enqueues an action in a persisted push list; Delete only enqueues. Each enqueue, and each
 * construction, may start one background SyncProcess, which sends the head of the push list while
 * a connection exists. Success commits the action, a bad response moves it to a postponed list,
 * and at the end postponed actions rejoin the push list. All queue reads and writes go through one
 * static semaphore, shared by every instance.
 */
using AppCore.AppContentModule;
using AppCore.Interfaces;
using AppCore.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace AppCore.DeferredAppContentModule
{
	public class DeferredAppContentModule : IAppContentModule
	{
		/// <summary>
		/// Static, so every instance serializes on the same lock; SemaphoreSlim is not reentrant,
		/// so code run inside WithLock must not call WithLock again or it waits forever.
		/// </summary>
		private static readonly SemaphoreSlim contentLock = new SemaphoreSlim(1, 1);

		// process control
		private static bool inSync = false;
		/// <summary>
		/// Completion source shared by waiters of the current sync; SyncProcess completes and
		/// clears it when the sync ends.
		/// </summary>
		private static TaskCompletionSource<DateTime> _tcs = null;

		/// <summary>
		/// Passes a null inner module, so the private constructor builds an AppContentModule from
		/// context, ls, js and rest.
		/// </summary>
		public DeferredAppContentModule(IAppCoreContext context,
						ILocalStorageAppModule ls,
						ILocalMachineAppModule lm,
						IJsonSerializer js,
						IRestAppModule rest,
						IPersistenceAppModule persistence,
						IAppAuthModule auth
			) : this((IAppContentModule)null, context, ls, lm, js, rest, persistence, auth)
		{
		}

		/// <summary>
		/// Resolves every dependency from the given module's Context; that Context must be
		/// non-null.
		/// </summary>
		private DeferredAppContentModule(IAppContentModule internalAppContentModule) :
			this(internalAppContentModule, internalAppContentModule.Context,
				internalAppContentModule.Context.ResolveModule<ILocalStorageAppModule>(),
				internalAppContentModule.Context.ResolveModule<ILocalMachineAppModule>(),
				internalAppContentModule.Context.ResolveModule<IJsonSerializer>(),
				internalAppContentModule.Context.ResolveModule<IRestAppModule>(),
				internalAppContentModule.Context.ResolveModule<IPersistenceAppModule>(),
				internalAppContentModule.Context.ResolveModule<IAppAuthModule>())
		{
		}

		ILog log = LogProvider.For<DeferredAppContentModule>();

		private const int MAX_RETRIES = 4;

		private DeferredAppContentModule(IAppContentModule internalAppContent, IAppCoreContext context, ILocalStorageAppModule ls, ILocalMachineAppModule lm, IJsonSerializer js, IRestAppModule rest, IPersistenceAppModule persistence, IAppAuthModule auth)
		{
			internalAppContentModule = internalAppContent ?? new AppContentModule.AppContentModule(context, ls, js, rest);
			this.localMachine = lm;
			this.persistence = persistence;
			this.storage = ls;
			this.auth = auth;
			// Not awaited: any queue left in persistence starts syncing as soon as a module is
			// built, if a connection exists.
			LaunchDeferredTaskIfNeeded();
		}

		/// <summary>
		/// Builds a wrapper around an existing content module instead of creating a new inner one.
		/// </summary>
		public static DeferredAppContentModule WithInternalAppContent(IAppContentModule appContentModule)
		{
			return new DeferredAppContentModule(appContentModule);
		}

		IAppContentModule internalAppContentModule;
		ILocalMachineAppModule localMachine;
		IPersistenceAppModule persistence;
		ILocalStorageAppModule storage;
		IAppAuthModule auth;

		public IAppCoreContext Context { get; set; }

		public Task<ContentResponse> Delete(string key)
		{
			// Reports success once the action is queued, before the server has seen it.
			return DeferredDelete(key);
		}

		//DEFERRED IMPLEMENTATIONS
		private Task<ContentResponse> DeferredDelete(string key)
		{
			return Task.Run<ContentResponse>(async () =>
			{
				log.Debug(() => $"requesting deferred delete file: {key}");
				await AddKeyToDeleteDeferred(key);
				return new DeferredContentResponse()
				{
					Success = true
				};
			});
		}

		public Task<ContentResponse> Fetch(string[] keys, IProgress<float> progress = null)
		{
			return internalAppContentModule.Fetch(keys, progress);
		}

		/// <summary>
		/// Fetches through the inner module only keys that neither a deferred copy nor the inner
		/// module already holds.
		/// </summary>
		private async Task<ContentResponse> FetchUnfetched(string[] keys, IProgress<float> progress)
		{
			return await internalAppContentModule.Fetch(keys.Where(key => !IsFetched(key)).ToArray(), progress);
		}

		public string GetLocalPath(string key)
		{
			// A pending deferred copy wins over the inner module's file, so readers see content
			// not yet uploaded.
			if (storage.Exists(StorageType.Documents, GetDeferredLocalRelativePath(key)))
			{
				return storage.GetAbsoluteFullPath(StorageType.Documents, GetDeferredLocalRelativePath(key));
			}
			return internalAppContentModule.GetLocalPath(key);
		}

		public bool IsFetched(string key)
		{
			return DeferredIsFetched(key);
		}

		private bool DeferredIsFetched(string key)
		{
			return storage.Exists(StorageType.Documents, GetDeferredLocalRelativePath(key)) || internalAppContentModule.IsFetched(key);
		}

		/// <summary>
		/// Returns the push list followed by the postponed list, with duplicates removed by
		/// Distinct.
		/// </summary>
		public async Task<DeferredFileKeyAction[]> GetPendingDeferredAction()
		{
			DeferredFileKeyAction[] pending = null;
			await WithLock(() =>
				pending = getDeferredListInLock().Concat(getDeferredPostponedListInLock()).Distinct().ToArray()
			);
			return pending;
		}

		public async Task<int> CountPending()
		{
			return (await GetPendingDeferredAction()).Count();
		}

		/// <summary>
		/// Merges the remote (or cached) listing with pending actions. Example: remote {a, b},
		/// pending delete of a and store of c matching the pattern: the result is {b, c}. Keys
		/// already listed remotely keep their remote Document.
		/// </summary>
		public async Task<Document[]> List(string regex)
		{
			var deferredItems = await DeferredList(regex);
			var remoteDocuments = await RemoteOrCachedList(regex);
			var re = getFullRegex(regex);
			if (remoteDocuments != null)
			{
				Dictionary<string, Document> dict = remoteDocuments.ToDictionary(r => r.FileKey);
				foreach (var deleted in deferredItems.Where(d => d.Delete).ToArray())
				{
					if (dict.ContainsKey(deleted.FileKey))
						dict.Remove(deleted.FileKey);
				}
				foreach (var added in deferredItems.Where(d => !d.Delete && re.IsMatch(d.FileKey)).ToArray())
				{
					if (!dict.ContainsKey(added.FileKey))
					{
						dict[added.FileKey] = new Document()
						{
							FileKey = added.FileKey,
						};
					}
				}

				return dict.Values.ToArray();
			}
			else
			{
				// Offline with no cached listing, only pending stores that match are listed.
				return deferredItems.Where(d => !d.Delete && re.IsMatch(d.FileKey)).Select(deferredAddition => new Document()
				{
					FileKey = deferredAddition.FileKey,
				}).ToArray();
			}
		}

		/// <summary>
		/// Online, the listing is cached under "fetch:" plus the pattern, and only when non-null.
		/// Offline, the last cached listing is returned, or null if none was saved.
		/// </summary>
		private async Task<Document[]> RemoteOrCachedList(string regex)
		{
			Document[] result;
			if (await HasConnection())
			{
				result = await internalAppContentModule.List(regex);
				if (result != null)
					persistence.SetObject(("fetch:" + regex), result);
			}
			else
			{
				result = persistence.GetObject<Document[]>(("fetch:" + regex));
			}

			return result;
		}

		public Task<System.IO.Stream> Open(string key, bool fetchIfNotExists = true, IProgress<float> progress = null)
		{
			var fileName = GetDeferredLocalRelativePath(key);
			// A pending local copy is opened in place of the inner module's content.
			if (storage.Exists(StorageType.Documents, fileName))
			{
				log.Debug(() => $"opening deferred file: {key}");
				return storage.OpenRead(StorageType.Documents, fileName);
			}
			return internalAppContentModule.Open(key, fetchIfNotExists, progress);
		}

		public Task<ContentResponse> Store(string key, System.IO.Stream stream)
		{
			return DeferredStore(key, stream);
		}

		//DEFERRED IMPLEMENTATIONS
		private async Task<ContentResponse> DeferredStore(string key, System.IO.Stream stream)
		{
			await AddStreamToDeferred(key, stream);
			return new DeferredContentResponse()
			{
				Success = true
			};
		}

		/// <summary>
		/// Removes any earlier copy before writing the new one. The stream is copied from its
		/// current position and not disposed here, so the caller keeps ownership.
		/// </summary>
		private async Task AddStreamToDeferred(string key, System.IO.Stream stream)
		{
			var deferredPath = GetDeferredLocalRelativePath(key);
			await storage.Delete(StorageType.Documents, deferredPath);
			using (var deferredStream = await storage.OpenWrite(StorageType.Documents, deferredPath))
			{
				await stream.CopyToAsync(deferredStream);
			}
			await AddKeyToDeferredQueue(key);
		}

		private async Task WithLock(Func<Task> doAction)
		{
			try
			{
				await contentLock.WaitAsync();
				await doAction();
			}
			finally
			{
				contentLock.Release();
			}
		}

		/// <summary>
		/// The Action overload runs synchronous work under the lock; the Func&lt;Task&gt; overload
		/// above keeps the lock held across awaits.
		/// </summary>
		private async Task WithLock(Action doAction)
		{
			try
			{
				await contentLock.WaitAsync();
				doAction();
			}
			finally
			{
				contentLock.Release();
			}
		}

		public async Task WaitForDeferredSyncTerminated()
		{
			TaskCompletionSource<DateTime> tcs = null;
			await WithLock(() =>
			{
				// While a sync runs, every waiter shares one completion source, created if none exists yet.
				// Otherwise tcs stays null and the method returns without waiting.
				if (inSync)
					tcs = _tcs ?? (_tcs = new TaskCompletionSource<DateTime>());
			});

			// Completed by SyncProcess with the time the sync ended.
			if (tcs != null)
				await tcs.Task;
		}

		public async Task LaunchDeferredTaskIfNeeded()
		{
			log.Info(() => "launching deferred task");

			bool shouldSync = false;
			// Checked outside the lock because these calls await storage and connectivity. inSync
			// is checked again under the lock so that two concurrent callers can't both start a
			// sync.
			shouldSync = !inSync && (await HasActionToSend()) && (await HasConnection());
			await WithLock(() =>
			{
				if (shouldSync && !inSync)
					inSync = true;
				else
					shouldSync = false;
			});

			if (shouldSync)
				Task.Run(SyncProcess);
		}

		private async Task<bool> HasConnection()
		{
			return (await localMachine.CheckConnectivity()) != ConnectivityStatus.None;
		}

		private async Task SyncProcess()
		{
			try
			{
				int retries = 0;
				// Each pass peeks at the head of the push list without removing it. Commit or
				// Postpone removes it, so after an exception the same action is tried again.
				for (DeferredFileKeyAction fka; (fka = await PeekFileKeyAction()) != null && (await HasConnection()) && retries < MAX_RETRIES;)
				{
					log.Debug(String.Format("sending filekey {0}", fka));
					retries = await SendSingleDeferredAction(fka, retries);
				}
			}
			finally
			{
				try
				{
					// Errors here are logged and swallowed so that inSync is always reset below; a
					// stuck inSync would stop any later sync from starting.
					await ReintegratePostponed();
				}
				catch (Exception ex)
				{
					log.ErrorException(nameof(ReintegratePostponed), ex);
				}
				await WithLock(() =>
				{
					inSync = false;
					_tcs?.TrySetResult(DateTime.Now);
					_tcs = null;
				});
			}
		}

		/// <summary>
		/// Returns the updated retry count. Example: three exceptions in a row return 1, 2 and 3,
		/// and the action stays at the head; a fourth reaches MAX_RETRIES, so the count resets to 0
		/// and the action is postponed.
		/// </summary>
		private async Task<int> SendSingleDeferredAction(DeferredFileKeyAction fka, int retryCount)
		{
			var deferredFile = GetDeferredLocalRelativePath(fka.FileKey);
			try
			{
				bool actionSentWithSuccess = false;
				if (fka.Delete)
				{
					// For a delete, the local pending copy is removed before the server delete is
					// requested.
					await storage.Delete(StorageType.Documents, deferredFile);
					var response = await internalAppContentModule.Delete(fka.FileKey);
					actionSentWithSuccess = response.Success;
				}
				else if (storage.Exists(StorageType.Documents, deferredFile))
				{
					log.Info(() => $"sending {fka.FileKey}");
					using (var stream = await storage.OpenRead(StorageType.Documents, deferredFile))
					{
						var response = await internalAppContentModule.Store(fka.FileKey, stream);
						actionSentWithSuccess = response.Success;
					}
					// The local copy is kept on failure so the postponed action can resend it
					// later; on success Commit deletes it, unless a newer store of the key
					// wrote it again.
				}
				else
				{
					log.Warn(() => $"file {fka.FileKey} non esiste, discarding");
					// A store whose local copy is gone cannot be sent, so it is committed and
					// dropped from the push list.
					actionSentWithSuccess = true;
				}

				if (actionSentWithSuccess)
				{
					await Commit(fka);
				}
				else
				{
					if (fka.Delete)
						log.Error("ricevuta risposta non valida per l'eliminazione del file " + fka.FileKey);
					else
						log.Error("ricevuta risposta non valida per l'invio del file " + fka.FileKey);
					await Postpone(fka);
				}
			}
			catch (Exception ex)
			{
				log.ErrorException("l'invio del file " + fka.FileKey + " non è andato a buon fine", ex);
				++retryCount;
				if (retryCount >= MAX_RETRIES)
				{
					retryCount = 0;
					await Postpone(fka);
				}
			}

			return retryCount;
		}

		/// <summary>
		/// Persistence keys of the two action lists; both hold List&lt;DeferredFileKeyAction&gt;.
		/// </summary>
		const string deferredPushListKey = "deferredPushList";
		const string deferredPostPonedListKey = "deferredPostPonedList";

		private Task AddKeyToDeferredQueue(string key)
		{
			var action = new DeferredFileKeyAction()
			{
				FileKey = key,
				Delete = false
			};

			return addKeyToDeferred(action);
		}

		private Task AddKeyToDeleteDeferred(string key)
		{
			var action = new DeferredFileKeyAction()
			{
				FileKey = key,
				Delete = true
			};

			return addKeyToDeferred(action);
		}

		/// <summary>
		/// Keeps at most one queued action per key, the latest: a store of "a" followed by a delete
		/// of "a" leaves only the delete. Each action gets a fresh Id so that Commit can tell it
		/// apart from an earlier action for the same key that is in flight. Any postponed action
		/// for the key is dropped too.
		/// </summary>
		private async Task addKeyToDeferred(DeferredFileKeyAction action)
		{
			await WithLock(() =>
			{
				var deferred = getDeferredListInLock();
				var postponed = getDeferredPostponedListInLock();
				deferred.RemoveAll(a => a.FileKey == action.FileKey);
				action.Id = Guid.NewGuid().ToString();
				deferred.Add(action);
				log.Debug(() => $"{(action.Delete ? "Deleting" : "Adding")} {action.FileKey} to queue");
				persistence.SetObject(deferredPushListKey, deferred);
				if (postponed.RemoveAll(a => a.FileKey == action.FileKey) > 0)
				{
					persistence.SetObject(deferredPostPonedListKey, postponed);
				}
			});
			// Called after the lock is released, because LaunchDeferredTaskIfNeeded takes the same
			// lock.
			await LaunchDeferredTaskIfNeeded();
		}

		/// <summary>
		/// Returns a new list read from persistence; changes persist only through SetObject. Call
		/// only while contentLock is held.
		/// </summary>
		private List<DeferredFileKeyAction> getDeferredListInLock()
		{
			return (persistence.GetObject<List<DeferredFileKeyAction>>(deferredPushListKey)) ?? new List<DeferredFileKeyAction>();
		}

		private List<DeferredFileKeyAction> getDeferredPostponedListInLock()
		{
			return (persistence.GetObject<List<DeferredFileKeyAction>>(deferredPostPonedListKey)) ?? new List<DeferredFileKeyAction>();
		}

		/// <summary>
		/// Holds the lock across the file delete, so a concurrent store cannot rewrite the copy
		/// between the check and the delete.
		/// </summary>
		private async Task Commit(DeferredFileKeyAction fka)
		{
			await WithLock(async () =>
			{
				List<DeferredFileKeyAction> deferred = getDeferredListInLock();
				// Matching is by key and Id, so an action queued for this key while this one was
				// sent stays queued, and so does its local file.
				DeferredFileKeyAction del = deferred.FirstOrDefault(a => a.FileKey == fka.FileKey && a.Id == fka.Id);
				if (del != null)
				{
					var deferredFile = GetDeferredLocalRelativePath(del.FileKey);
					if (!fka.Delete && storage.Exists(StorageType.Documents, deferredFile))
						await storage.Delete(StorageType.Documents, deferredFile);
					deferred.Remove(del);
					log.Debug(() => $"{fka.FileKey} committed");
					persistence.SetObject(deferredPushListKey, deferred);
				}
			});
		}

		/// <summary>
		/// Looks the action up by key and kind, not by Id, and moves it from the push list to the
		/// postponed list so the current sync moves on to the next action.
		/// </summary>
		private async Task Postpone(DeferredFileKeyAction fka)
		{
			await WithLock(() =>
			{
				var allDeferred = getDeferredListInLock();
				var orig = allDeferred.FirstOrDefault(a => a.FileKey == fka.FileKey && a.Delete == fka.Delete);
				if (orig != null)
				{
					allDeferred.Remove(orig);
					log.Trace(() => $"{fka.FileKey} postpone...");
					var postponed = getDeferredPostponedListInLock();
					postponed.Add(fka);
					persistence.SetObject(deferredPostPonedListKey, postponed);
					log.Debug(() => $"{fka.FileKey} postponed");
					persistence.SetObject(deferredPushListKey, allDeferred);
				}
			});
		}

		/// <summary>
		/// Runs after the send loop, so postponed actions are retried only by a later sync. Actions
		/// for keys already in the push list are dropped, since the queued one is newer.
		/// </summary>
		private async Task ReintegratePostponed()
		{
			await WithLock(() =>
			{
				var postponed = getDeferredPostponedListInLock();
				if (postponed.Any())
				{
					var deferred = getDeferredListInLock();
					var deferredKeys = deferred.Select(d => d.FileKey).ToArray();
					deferred.AddRange(postponed.Where(p => !deferredKeys.Contains(p.FileKey)));
					postponed.Clear();
					log.Trace(() => $"reintegrating postponed...");
					persistence.SetObject(deferredPushListKey, deferred);
					persistence.SetObject(deferredPostPonedListKey, postponed);
					log.Debug(() => $"reintegrated");
				}
			});
		}

		/// <summary>
		/// Returns the first queued action, or null when the list is empty, without removing it.
		/// </summary>
		private async Task<DeferredFileKeyAction> PeekFileKeyAction()
		{
			DeferredFileKeyAction defaction = null;

			await WithLock(async () =>
			{
				await Task.Yield();
				var actions = getDeferredListInLock();
				if (actions.Any())
				{
					defaction = actions.First();
				}
			});

			return defaction;
		}

		private async Task<bool> HasActionToSend()
		{
			return await PeekFileKeyAction() != null;
		}

		/// <summary>
		/// The same key always maps to the same file under "deferred", named by auth.MD5 of the
		/// key, so a later store replaces an earlier pending copy.
		/// </summary>
		public string GetDeferredLocalRelativePath(string key)
		{
			return System.IO.Path.Combine("deferred", auth.MD5(key));
		}

		/// <summary>
		/// Anchors the pattern to the whole key. Example: " ^docs/.*$ " becomes "^docs/.*$", and
		/// "docs" becomes "^docs$", which matches only the exact key.
		/// </summary>
		private Regex getFullRegex(string regex)
		{
			return new Regex("^" + regex.Trim().TrimStart('^').TrimEnd('$') + "$");
		}

		/// <summary>
		/// Covers both lists, so a postponed action still shapes List results.
		/// </summary>
		private async Task<DeferredFileKeyAction[]> DeferredList(string regex)
		{
			DeferredFileKeyAction[] result = null;
			await WithLock(async () =>
			{
				await Task.Yield();
				DeferredFileKeyAction[] deferredItems = getDeferredListInLock().Concat(getDeferredPostponedListInLock()).Distinct().ToArray();
				var re = getFullRegex(regex);
				result = deferredItems.Where(da => re.IsMatch(da.FileKey)).ToArray();
			});
			return result ?? new DeferredFileKeyAction[0];
		}

		/// <summary>
		/// Delegates to the inner module and does not touch the deferred copies itself.
		/// </summary>
		public Task<bool> CleanLocal(string key = "*")
		{
			return internalAppContentModule.CleanLocal(key);
		}

		public string GetLocalStoragePath(string key)
		{
			return internalAppContentModule.GetLocalStoragePath(key);
		}
	}
}
