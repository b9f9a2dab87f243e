/*
 * Starts jobs on the controller and waits for their outcome. A final status comes from the journal
 * watcher, and chunks and progress come from the controller's progress callbacks. Each wait
 * subscribes before it looks at the current state and disposes the subscription when it returns. A
 * single polling loop, WaitFor, serves the chunk and progress waits: it runs a probe, and on a
 * null answer it waits for the next change until one shared deadline passes. Progress answers are
 * remembered per async flow, so a caller gets a new answer only when the state differs from the
 * last one it received.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using ActiveReports.Server.Auditing;
using ActiveReports.Server.Journal;
using ActiveReports.Server.Remoting.Controller;
using ActiveReports.Server.Remoting.Runner;
using CaltaBex.Common;

namespace ActiveReports.Server.RestApi.Servicing
{
    internal sealed class JobOptions
    {
        public JobOptions()
        {
            // Caching is on unless the caller turns it off; StartJob also uses the cache when no
            // options are passed.
            UseCache = true;
        }

        /// <summary>How long to wait for the result, in milliseconds; none or 0 answers with the request id at once.</summary>
        public int? Timeout { get; set; }
        public bool UseCache { get; set; }
        public AuditActionType AuditAction { get; set; }
        /// <summary>Answer with a link to the result instead of the result.</summary>
        public bool ReturnLink { get; set; }
    }

    internal sealed class JobEntryHandle
    {
        public JobEntryHandle(Guid id)
        {
            Id = id;
        }

        public Guid Id { get; private set; }
    }

    /// <summary>The status and error of a finished job, as its JobResult carries them.</summary>
    internal sealed class TaskResult : ITaskResult
    {
        public JournalEntryStatus Status { get; set; }
        public string Error { get; set; }
        public string ContentType { get; set; }
    }

    /// <summary>
    /// Starts jobs and waits for their results and the chunks they publish, on the job system's
    /// controller and journal.
    /// </summary>
    internal interface IJobFacade
    {
        JobEntryHandle StartJob(object task, JobOptions options = null);
        void CancelJob(Guid requestId);
        /// <summary>On timeout the JobResult has no CacheValue.</summary>
        Task<RequestResult<JobResult>> WaitForJobResult(Guid requestId, TimeSpan timeout);
        /// <summary>The resource's progress once it differs from what this facade last gave the same caller (one request's flow) for it.</summary>
        Task<RequestResult<ChunkProgress>> WaitForProgressChange(Guid requestId, string resource, TimeSpan timeout);
        /// <summary>A chunk the job never makes is not found.</summary>
        Task<RequestResult<CacheValue>> GetChunk(Guid requestId, string resource, int index, TimeSpan timeout, bool reexecute);
        /// <summary>A chunk the job never makes gives the fallback.</summary>
        Task<RequestResult<CacheValue>> GetChunk(Guid requestId, string resource, int index, TimeSpan timeout, CacheValue fallback);
    }

    internal sealed class JobFacade : IJobFacade
    {
        private readonly IControllerService _controller;
        private readonly IJournal _journal;
        private readonly IJournalWatcher _watcher;
        /// <summary>
        /// The dictionary is kept per async flow, so each request flow compares progress only
        /// against what it was given itself. Keys have the form "requestId/resource".
        /// </summary>
        private readonly AsyncLocal<ConcurrentDictionary<string, string>> _lastProgress = new AsyncLocal<ConcurrentDictionary<string, string>>();

        public JobFacade(IControllerService controller, IJournal journal, IJournalWatcher watcher)
        {
            _controller = controller;
            _journal = journal;
            _watcher = watcher;
        }

        public JobEntryHandle StartJob(object task, JobOptions options = null)
        {
            // The controller returns the request id, which the handle carries.
            return new JobEntryHandle(_controller.StartJob(task, options == null || options.UseCache));
        }

        public void CancelJob(Guid requestId)
        {
            _controller.CancelJob(requestId);
        }

        public async Task<RequestResult<JobResult>> WaitForJobResult(Guid requestId, TimeSpan timeout)
        {
            var ended = new TaskCompletionSource<JournalEntryStatus>();
            // The callback completes the wait on the first status other than Accepted or
            // InProgress; TrySetResult ignores any later status.
            using (_watcher.WatchJournalEntryStatus(requestId, status =>
            {
                if (status != JournalEntryStatus.Accepted && status != JournalEntryStatus.InProgress)
                    ended.TrySetResult(status);
            }))
            {
                // On timeout, the empty JobResult is returned while the subscription is still in
                // scope, so it is disposed either way.
                if (await Task.WhenAny(ended.Task, Task.Delay(timeout)) != ended.Task)
                    return new RequestResult<JobResult>(new JobResult(), requestId, true, false);
            }
            var result = new JobResult { TaskResult = new TaskResult { Status = ended.Task.Result } };
            // An Error status takes its message from the journal's entry details, or null when
            // there are none.
            if (ended.Task.Result == JournalEntryStatus.Error)
            {
                var detail = _journal.Select(new Implementation.JournalEntryDetailsQuery(requestId));
                ((TaskResult)result.TaskResult).Error = detail == null ? null : detail.Message;
            }
            // A Done status looks up the result's address in the journal and then the cached item.
            // A null or empty address, or an evicted item, leaves CacheValue and ContentType null.
            // Any other final status carries only the status.
            if (ended.Task.Result == JournalEntryStatus.Done)
            {
                result.PrimaryUrl = _journal.Select(new Implementation.JournalEntryUriQuery(requestId));
                result.CacheValue = RestApiTools.GetCacheItem(_controller, result.PrimaryUrl);
                ((TaskResult)result.TaskResult).ContentType = result.CacheValue == null ? null : result.CacheValue.ContentType;
            }
            return RequestResult.Create(requestId, result);
        }

        public Task<RequestResult<ChunkProgress>> WaitForProgressChange(Guid requestId, string resource, TimeSpan timeout)
        {
            var key = requestId + "/" + resource;
            // This method is not async, so the assignment happens in the caller's execution
            // context, and the caller's later calls from the same flow see the same dictionary.
            var lastProgress = _lastProgress.Value ?? (_lastProgress.Value = new ConcurrentDictionary<string, string>());
            return WaitFor(requestId, timeout, () =>
            {
                var progress = _controller.GetProgress(requestId, resource);
                // For example, 3 chunks, not complete and not cancelled gives "3/False/False". If
                // that equals the last state recorded for the key, the probe returns null and
                // WaitFor waits for the next change. The first call for a key always answers at
                // once.
                var state = progress.AvailableChunks + "/" + progress.Complete + "/" + progress.Cancelled;
                string last;
                if (lastProgress.TryGetValue(key, out last) && last == state)
                    return null;
                lastProgress[key] = state;
                return progress;
            });
        }

        public Task<RequestResult<CacheValue>> GetChunk(Guid requestId, string resource, int index, TimeSpan timeout, bool reexecute)
        {
            // A null fallback makes a chunk that is never produced end in
            // DocumentNotFoundException.
            return GetChunk(requestId, resource, index, timeout, (CacheValue)null);
        }

        public async Task<RequestResult<CacheValue>> GetChunk(Guid requestId, string resource, int index, TimeSpan timeout, CacheValue fallback)
        {
            // This is a fresh sentinel compared by reference, so a real chunk or the caller's
            // fallback can never be mistaken for it.
            var missing = new CacheValue();
            // The probe returns the chunk if it is cached. Otherwise, once the resource is
            // complete, it returns the fallback or the sentinel. While the job is still running it
            // returns null and keeps waiting.
            var result = await WaitFor(requestId, timeout, () =>
                _controller.GetChunk(requestId, resource, index)
                ?? (_controller.GetProgress(requestId, resource).Complete ? fallback ?? missing : null));
            if (result.Result == missing)
                throw new DocumentNotFoundException(string.Format("No {0} {1} in the result of request {2}", resource, index + 1, requestId));
            return result;
        }

        /// <summary>The first answer the probe gives, at once or after a change of the job, within the timeout.</summary>
        private async Task<RequestResult<T>> WaitFor<T>(Guid requestId, TimeSpan timeout, Func<T> probe) where T : class
        {
            var changed = new TaskCompletionSource<bool>();
            using (_controller.WatchProgress(requestId, () => changed.TrySetResult(true)))
            {
                // A single deadline spans all loops, so repeated changes can't stretch the total
                // wait past the timeout.
                var end = DateTime.UtcNow + timeout;
                while (true)
                {
                    // The completion source is taken before probing, so a change signalled during
                    // the probe has already completed it and the loop probes again instead of
                    // sleeping.
                    var changedNow = changed;
                    var value = probe();
                    if (value != null)
                        return RequestResult.Create(requestId, value);
                    var left = end - DateTime.UtcNow;
                    // The probe always runs at least once, even with a zero timeout, before a
                    // timeout result is given.
                    if (left <= TimeSpan.Zero || await Task.WhenAny(changedNow.Task, Task.Delay(left)) != changedNow.Task)
                        return RequestResult.CreateTimeout<T>(requestId);
                    changed = new TaskCompletionSource<bool>();
                }
            }
        }
    }
}
