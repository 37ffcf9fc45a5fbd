/*
 * Groups download jobs so callers can await them together, cancel them together and read their
 * combined state. The job list is copied once in the constructor and read by every member. Task
 * lazily combines the jobs' own tasks, and the fluent CancellAllOn… and SetTimeout methods attach
 * continuations that call CancelAll when a job result or a deadline triggers, each returning the
 * collection for chaining.
 */
namespace CYTERIA
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;

    public class DownloadJobCollection : IEnumerable<DownloadService.DownloadJob>
    {
        List<DownloadService.DownloadJob> _jobs;
        
        internal DownloadJobCollection(IEnumerable<DownloadService.DownloadJob> jobs)
        {
            // Copying means later changes to the source sequence do not reach this collection.
            _jobs = new List<DownloadService.DownloadJob>(jobs);
        }

        Task awaitable;
        public Task Task
        {
            get
            {
                // Built on first read and cached; with no jobs WhenAll returns an already
                // completed task.
                return awaitable ?? (awaitable = Task.WhenAll(_jobs.Select(j => j.Task)));
            }
        }

        public bool Cancelled { get; private set; }

        public void CancelAll()
        {

            if (!Cancelled)
            {
                _jobs.ForEach(j => j.Cancel());
                Cancelled = true;
            }
        }

        public bool AllTerminated
        {
            // True for an empty collection; a job counts as terminated once it is Completed,
            // Cancelled or Failed.
            get { return ! _jobs.Any(j => j.Status == DownloadService.DownloadJobStatus.Idle || j.Status == DownloadService.DownloadJobStatus.Started); }
        }

        public IEnumerator<DownloadService.DownloadJob> GetEnumerator()
        {
            return _jobs.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return _jobs.GetEnumerator();
        }


        public DownloadJobCollection CancellAllOnAnyTimeout()
        {
            _jobs.ForEach(j => j.Task.ContinueWith(t =>
            {
                // Each job's task comes from a TaskCompletionSource created with the job as its
                // state, so AsyncState is the job itself.
                if ((t.AsyncState as DownloadService.DownloadJob).Timeout && !Timeout)
                {
                    CancelAll();
                    Timeout = true;
                }
            }));

            return this;
        }

        public DownloadJobCollection CancellAllOnAny(Func<DownloadService.DownloadJob, bool> predicate)
        {
            _jobs.ForEach(j => j.WhenCompleted(async dj =>
            {
                // The predicate is evaluated once per job, after that job has completed.
                if (predicate(dj))
                {
                    CancelAll();
                }
            }));

            return this;
        }

        public DownloadJobCollection SetTimeout(TimeSpan timeout)
        {
            Task timeoutTask = Task.Delay(timeout);
            // Reading Task here builds the combined task if needed. If the delay wins, e.g.
            // SetTimeout(30 s) with a job still running at 30 s, every job is cancelled and
            // Timeout becomes true; the flag keeps a later trigger from repeating this.
            Task.WhenAny(new Task[] { Task, timeoutTask }).ContinueWith(t =>
             {
                 if (t.Result == timeoutTask && !Timeout)
                 {
                     CancelAll();
                     Timeout = true;
                 }
             });

            return this;
        }

        public bool Timeout { get; protected set; }

        /// <summary>
        /// True for an empty collection.
        /// </summary>
        public bool AllSuccess { get { return _jobs.All(j => j.Success); } }
    }
}
