/*
 * Runs posted work items on a bounded number of background workers, in two stages. Post and
 * PostAsync wrap a delegate as a runner, add it to an intake list under incomeLocker and start a
 * single intake worker. The intake worker moves runners one at a time onto the run queue under
 * schedulationLocker. Each move may start one more schedulation worker while runningTasks is below
 * ConcurrentTasks, and each worker drains the queue from the front until it is empty or the
 * scheduler is suspended. Resuming, or raising ConcurrentTasks from zero, starts workers up to the
 * limit.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Runtime.ExceptionServices;

namespace EventsApp.Core
{
   public  class Scheduler
	{
		int concurrentTasks;
		public int ConcurrentTasks { 
			get { 
				return concurrentTasks;
			} 
			set
            {
				// True when the limit was zero before this assignment; with a limit of zero no
				// worker could have started, so only a change from zero to a positive value starts
				// workers here.
				var wasNull = concurrentTasks == 0;
                concurrentTasks = value;
				if(wasNull && concurrentTasks > 0)
                {
					spawnSchedulatorProcesses();
				}
			}
		}
        /// <summary>
        /// Zero, set by the constructor, means no timeout; any other value caps how long a worker
        /// waits for one runner before moving on.
        /// </summary>
        public TimeSpan TaskTimeout { get; set; }

		long _suspended;
		public bool Suspended
		{
			get { return ((Interlocked.Read(ref _suspended) == 1L)); }
			protected set 
            { 
				// Exchange returns the previous value, so workers start only on a real change from
				// 1 (suspended) to false; setting true, or setting false twice, starts nothing.
				if( Interlocked.Exchange(ref _suspended, value ? 1L : 0L) == 1L && value == false){
					spawnSchedulatorProcesses();
				}
			}
		}
		public void Suspend()
		{
			if(!Suspended)
			{
				Suspended = true;
			}
		}
		public void Resume()
		{
			if(Suspended)
			{
				Suspended = false;
			}
		}

		readonly List<IRunner> _runnerIncomeQueue;
        readonly List<IRunner> _runnerQueue;
		readonly object  incomeLocker = new object();
        readonly object schedulationLocker = new object();
		/// <summary>
		/// Number of live schedulation workers, guarded by schedulationLocker: raised before each
		/// Task.Run and lowered in the worker's finally block.
		/// </summary>
		int   runningTasks = 0;
        /// <summary>
        /// Once the run queue holds more than this many runners (101 or more), each intake sweeps
        /// out and disposes the cancelled ones.
        /// </summary>
        const int EVICT_THRESHOLD = 100;
		/// <summary>
		/// Guarded by incomeLocker; true while an intake pass is scheduled, so at most one intake
		/// worker exists at a time.
		/// </summary>
		bool incomeWorkerRunning = false;

		public Scheduler(int concurrentTasks)
		{
			this.concurrentTasks = concurrentTasks;
            _runnerIncomeQueue = new List<IRunner>();
            _runnerQueue = new List<IRunner>();
            TaskTimeout = TimeSpan.Zero;
		}

		public void Post(Action<CancellationToken> action, CancellationToken ct = default(CancellationToken))
		{
			PostAsync(Runner.Create(action), ct);
		}
		public void Post(Func<CancellationToken, Task> asyncAction, CancellationToken ct = default(CancellationToken))
		{
			PostAsync(Runner.Create(asyncAction), ct);
		}
		public void PostAtFront(Action<CancellationToken> action, CancellationToken ct = default(CancellationToken))
		{
			PostAsync(Runner.Create(action), ct, true);
		}
		public void PostAtFront(Func<CancellationToken, Task> asyncAction, CancellationToken ct = default(CancellationToken))
		{
			PostAsync(Runner.Create(asyncAction), ct, true);
		}

		public Task PostAsync(Action<CancellationToken> action, CancellationToken ct = default(CancellationToken))
		{
			return PostAsync(Runner.Create(action), ct);
		}
		public Task PostAsync(Func<CancellationToken, Task> asyncAction, CancellationToken ct = default(CancellationToken))
		{
			return PostAsync(Runner.Create(asyncAction), ct);
		}
		public Task<T> PostAsync<T>(Func<CancellationToken, T> func, CancellationToken ct = default(CancellationToken))
		{
			return PostAsync(Runner.Create(func), ct);
		}
		public Task<T> PostAsync<T>(Func<CancellationToken, Task<T>> asyncFunc, CancellationToken ct = default(CancellationToken))
		{
			return PostAsync(Runner.Create(asyncFunc), ct);
		}

        public Task PostAtFrontAsync(Action<CancellationToken> action, CancellationToken ct = default(CancellationToken))
        {
			return PostAsync(Runner.Create(action), ct, true);
		}
        public Task PostAtFrontAsync(Func<CancellationToken, Task> asyncAction, CancellationToken ct = default(CancellationToken))
        {
			return PostAsync(Runner.Create(asyncAction), ct, true);
        }
        public Task<T> PostAtFrontAsync<T>(Func<CancellationToken, T> func, CancellationToken ct = default(CancellationToken))
        {
			return PostAsync(Runner.Create(func), ct, true);
        }
        public Task<T> PostAtFrontAsync<T>(Func<CancellationToken, Task<T>> asyncFunc, CancellationToken ct = default(CancellationToken))
        {
			return PostAsync(Runner.Create(asyncFunc), ct, true);
        }

        public Task PostAsync(IRunner runner, CancellationToken ct = default(CancellationToken), bool atFront = false)
		{
			lock (incomeLocker)
			{
                // The token is stored on the runner so both the intake worker and the schedulation
                // workers can check it.
                runner.CancellationToken = ct;
				// Index 0 puts the runner ahead of earlier intake items, but not ahead of runners
				// already moved to the run queue.
				if(atFront)
            		_runnerIncomeQueue.Insert(0, runner);
				else
            		_runnerIncomeQueue.Add(runner);
			}
   			ensureIncomeTask();

			return (Task)runner.Task;
		}

        public Task<T> PostAsync<T>(IRunner<T> runner, CancellationToken ct = default(CancellationToken), bool atFront = false)
		{
			return (Task<T>)PostAsync((IRunner)runner, ct, atFront);
		}

		void ensureIncomeTask()
		{
			lock (incomeLocker)
			{
				// The flag is checked and set under the same lock as the list, so concurrent posts
				// start only one intake worker.
				if (!incomeWorkerRunning && _runnerIncomeQueue.Count > 0)
				{
					incomeWorkerRunning = true;
					Task.Run(() => incomeWorkerDelegate());
				}
			}
		}

		void incomeWorkerDelegate()
		{
			IRunner runner = null;
			var repeatCheck = true;
			try
			{
				lock(incomeLocker)
				{
					// One runner per pass; an empty list clears the running flag under the lock,
					// so a later Post starts a new worker.
					runner = _runnerIncomeQueue.FirstOrDefault();
					if(runner != null)
					{	
						_runnerIncomeQueue.RemoveAt(0);
					}
					else
					{
						repeatCheck = false;
						incomeWorkerRunning = false;
					}
				}

				if (runner != null)
				{
					// A runner already cancelled at intake is dropped here and never reaches the
					// run queue.
					if(!runner.CancellationToken.IsCancellationRequested)
					{
						lock(schedulationLocker)
						{
							_runnerQueue.Add(runner);
							// ToList snapshots the cancelled runners first, because removing from
							// the List while enumerating it would throw.
							if(_runnerQueue.Count > EVICT_THRESHOLD)
								foreach(var r in _runnerQueue.Where(r => r.CancellationToken.IsCancellationRequested).ToList())
								{
									using(r) _runnerQueue.Remove(r);
								}
						}
					}
				}
			}catch(Exception)
			{

			}

			// Exceptions from a pass are swallowed above, so repeatCheck stays true and intake
			// goes on with the next runner.
			if(repeatCheck)
			{
				// Each pass schedules the next on a fresh task instead of looping, and
				// incomeWorkerRunning stays true so no second intake worker starts.
				Task.Run(() => incomeWorkerDelegate());
				// One runner was added, so at most one extra worker is started.
				spawnSchedulatorProcess();
			}
		}
		void spawnSchedulatorProcess()
		{
			if(!Suspended)
			{
				lock(schedulationLocker)
				{
					if(this.runningTasks < ConcurrentTasks && _runnerQueue.Count > 0)
					{
						this.runningTasks++;
						Task.Run(schedulation);
					}
				}
			}
		}
		void spawnSchedulatorProcesses()
		{
			if(!Suspended)
			{
				lock(schedulationLocker)
				{
					// Example: 7 queued jobs and ConcurrentTasks 3 start 3 workers. runningTasks
					// counts workers already running against the limit.
					var canRunTasks = Math.Min(_runnerQueue.Count, ConcurrentTasks - this.runningTasks);
            		for (int i = 0; i < canRunTasks; i++)
					{
						this.runningTasks++;
						Task.Run(schedulation);
					}
				}
			}
		}
		async Task schedulation()
		{
			IRunner nextTask = null;
			try
			{
				do
				{
					nextTask = null;


                    // A suspended scheduler stops each worker before it takes another runner;
                    // spawnSchedulatorProcess also checks Suspended, so the finally block starts
                    // no replacement.
                    if (Suspended)
                    {
                        return;
                    }
                    
					lock (schedulationLocker)
					{
						if (_runnerQueue.Any())
						{
							nextTask = _runnerQueue[0];
							_runnerQueue.RemoveAt(0);
						}
						
					}

					if (nextTask != null)
					{
						using (nextTask)	
						{
							if(nextTask.CancellationToken != default(CancellationToken)
							 && nextTask.CancellationToken.IsCancellationRequested
							)
                            {
								// In a do-while, continue jumps to the condition, which holds
								// because nextTask is set, so the worker goes on; leaving the
								// using block disposes the skipped runner.
								continue;
							}
							if(TaskTimeout != TimeSpan.Zero)
							{
                            	using(var cts = new CancellationTokenSource())
                            	{
									var timeout = Task.Delay(TaskTimeout, cts.Token);
                                	// Whichever finishes first wins; on timeout the runner's token
                                	// is cancelled and the worker moves on without waiting for the
                                	// runner to stop, so it may still be running when the next one
                                	// starts.
                                	var readyToWork = await Task.WhenAny(timeout, nextTask.Run(cts.Token));
                                	if(readyToWork == timeout)
                                	{
                                    	cts.Cancel();// cancels nextTask action
                                	}
									continue;
                            	} 
							}
							// Without a timeout the runner is awaited to the end; an exception
							// from it ends this worker through the finally block.
							await nextTask.Run(CancellationToken.None);
						}
					}
					
				} while (nextTask != null);
			}
			finally
			{
				lock(schedulationLocker)
				{
					// Every exit path, suspension and exceptions included, frees the slot; then
					// one new worker may start if runners remain.
					this.runningTasks--;
				}
				spawnSchedulatorProcess();
			}
		}
    }
}
