// Stand-in for the job system's far side, the controller and its agents, which command other
// machines in the real server: here a few agent threads run the tasks in this process, the
// journal keeps each job's status (Accepted, InProgress, Done, Error or Cancelled), the chunks
// (pages) a job publishes are kept as they are made, and results stay in an in-memory cache at
// the address the task's URL template gives. A result is reused for the same task while its report
// is unchanged.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using ActiveReports.Server.Documents;
using ActiveReports.Server.Implementation;
using ActiveReports.Server.Journal;
using ActiveReports.Server.Remoting.Controller;
using ActiveReports.Server.Remoting.Runner;
using CaltaBex.Common;
using Newtonsoft.Json;

namespace Jobs
{
    public sealed class JobController : IControllerService, IJournal, IJournalWatcher, IDisposable
    {
        private readonly ConcurrentDictionary<Guid, Job> _jobs = new ConcurrentDictionary<Guid, Job>();
        private readonly ConcurrentDictionary<string, Chunk> _cache = new ConcurrentDictionary<string, Chunk>();
        private readonly ConcurrentDictionary<string, Guid> _doneByTask = new ConcurrentDictionary<string, Guid>();
        private readonly BlockingCollection<Job> _queue = new BlockingCollection<Job>();
        private readonly WorkerInfo[] _workers;
        private readonly Thread[] _agents;
        private readonly TaskRunner _runner;
        private readonly IDocumentEngine _store;

        public JobController(IDocumentEngine store, int agents)
        {
            _store = store;
            _runner = new TaskRunner(store, _cache);
            _workers = Enumerable.Range(1, agents).Select(i => new WorkerInfo { Name = "agent-" + i, Machine = Environment.MachineName, State = "Idle" }).ToArray();
            _agents = _workers.Select(worker => new Thread(() => RunAgent(worker)) { IsBackground = true, Name = worker.Name }).ToArray();
            foreach (var agent in _agents)
                agent.Start();
        }

        /// <summary>The agents, as the agent watcher reports them.</summary>
        public IEnumerable<WorkerInfo> Workers
        {
            get { return _workers.Select(w => new WorkerInfo { Name = w.Name, Machine = w.Machine, State = w.State }).ToArray(); }
        }

        public Guid StartJob(object task, bool useCache)
        {
            var job = new Job(Guid.NewGuid(), task);
            _jobs[job.Id] = job;
            var key = task.GetType().Name + JsonConvert.SerializeObject(task) + ReportModified(((ReportTask)task).ReportId);
            Guid doneId;
            Job done;
            if (useCache && _doneByTask.TryGetValue(key, out doneId) && _jobs.TryGetValue(doneId, out done))
            {
                job.Reuse(done);
                return job.Id;
            }
            job.CacheKey = useCache ? key : null;
            _queue.Add(job);
            return job.Id;
        }

        public void CancelJob(Guid requestId)
        {
            Find(requestId).Cancel();
        }

        public object SelectJournalEntries(object query)
        {
            var uri = query as ActiveReports.Server.Journal.JournalEntryUriQuery;
            if (uri != null)
                return new JournalEntryQueryValueResult<string>(Find(uri.Id).PrimaryUrl);
            var details = query as ActiveReports.Server.Journal.JournalEntryDetailsQuery;
            if (details != null)
                return new JournalEntryQueryValueResult<ExceptionDetail>(Find(details.Id).Error);
            return null;
        }

        public T Select<T>(IJournalQuery<T> query)
        {
            var job = Find(query.Id);
            if (query is JournalEntryStatusQuery)
                return (T)(object)job.Status;
            if (query is ActiveReports.Server.Journal.JournalEntryDetailsQuery)
                return (T)(object)job.Error;
            return (T)(object)job.PrimaryUrl;
        }

        public IDisposable WatchJournalEntryStatus(Guid id, Action<JournalEntryStatus> onStatus)
        {
            var job = Find(id);
            return job.Watch(() => onStatus(job.Status));
        }

        public CacheValue GetCacheItem(string url)
        {
            Chunk item;
            return _cache.TryGetValue(url, out item) ? item.ToCacheValue() : null;
        }

        public CacheValue GetChunk(Guid requestId, string resource, int index)
        {
            var chunk = Find(requestId).GetChunk(resource, index);
            return chunk == null ? null : chunk.ToCacheValue();
        }

        public ChunkProgress GetProgress(Guid requestId, string resource)
        {
            return Find(requestId).GetProgress(resource);
        }

        public IDisposable WatchProgress(Guid requestId, Action onChange)
        {
            return Find(requestId).Watch(onChange);
        }

        public void Dispose()
        {
            _queue.CompleteAdding();
        }

        /// <summary>When the report last changed: a result made from its older content is not reused.</summary>
        private long? ReportModified(string reportId)
        {
            if (string.IsNullOrEmpty(reportId))
                return null;
            using (var session = _store.OpenSession(Users.LocalAdmin))
                return session.GetCollection<Report>().Get(reportId)?.Modified.Ticks;
        }

        private Job Find(Guid id)
        {
            Job job;
            if (!_jobs.TryGetValue(id, out job))
                throw new DocumentNotFoundException("No request " + id);
            return job;
        }

        private void RunAgent(WorkerInfo worker)
        {
            foreach (var job in _queue.GetConsumingEnumerable())
            {
                if (!job.Begin())
                    continue;
                worker.State = "Busy";
                try
                {
                    var result = _runner.Run(job.Task, job.Id, (resource, chunk) => job.Publish(resource, chunk), job.CancelToken);
                    var url = string.Format(((ReportTask)job.Task).UrlTemplate ?? "{0}", job.Id.ToString("N"));
                    _cache[url] = result;
                    job.End(JournalEntryStatus.Done, url, null);
                    if (job.CacheKey != null)
                        _doneByTask[job.CacheKey] = job.Id;
                }
                catch (OperationCanceledException)
                {
                    job.End(JournalEntryStatus.Cancelled, null, null);
                }
                catch (Exception e)
                {
                    job.End(JournalEntryStatus.Error, null, new ExceptionDetail(e));
                }
                worker.State = "Idle";
            }
        }
    }

    /// <summary>Bytes with their content type, as the cache and the chunks keep them.</summary>
    internal sealed class Chunk
    {
        public Chunk(byte[] data, string contentType)
        {
            Data = data;
            ContentType = contentType;
        }

        public byte[] Data { get; private set; }
        public string ContentType { get; private set; }

        public CacheValue ToCacheValue()
        {
            return new CacheValue(Data, ContentType);
        }
    }

    internal sealed class Job
    {
        private readonly object _lock = new object();
        private readonly Dictionary<string, List<Chunk>> _chunks = new Dictionary<string, List<Chunk>>();
        private readonly CancellationTokenSource _cancel = new CancellationTokenSource();
        private event Action Changed;

        public Job(Guid id, object task)
        {
            Id = id;
            Task = task;
            Status = JournalEntryStatus.Accepted;
        }

        public Guid Id { get; private set; }
        public object Task { get; private set; }
        public string CacheKey { get; set; }
        public JournalEntryStatus Status { get; private set; }
        public string PrimaryUrl { get; private set; }
        public ExceptionDetail Error { get; private set; }
        public CancellationToken CancelToken { get { return _cancel.Token; } }

        private bool Ended
        {
            get { return Status != JournalEntryStatus.Accepted && Status != JournalEntryStatus.InProgress; }
        }

        /// <summary>False when the job was cancelled before an agent took it.</summary>
        public bool Begin()
        {
            lock (_lock)
            {
                if (Status != JournalEntryStatus.Accepted)
                    return false;
                Status = JournalEntryStatus.InProgress;
            }
            Notify();
            return true;
        }

        public void Cancel()
        {
            _cancel.Cancel();
            lock (_lock)
            {
                if (Status != JournalEntryStatus.Accepted)
                    return;
                Status = JournalEntryStatus.Cancelled;
            }
            Notify();
        }

        public void Publish(string resource, Chunk chunk)
        {
            lock (_lock)
            {
                List<Chunk> chunks;
                if (!_chunks.TryGetValue(resource, out chunks))
                    _chunks[resource] = chunks = new List<Chunk>();
                chunks.Add(chunk);
            }
            Notify();
        }

        public void End(JournalEntryStatus status, string url, ExceptionDetail error)
        {
            lock (_lock)
            {
                Status = status;
                PrimaryUrl = url;
                Error = error;
            }
            Notify();
        }

        /// <summary>Takes the result and chunks of a finished job of the same task.</summary>
        public void Reuse(Job done)
        {
            lock (done._lock)
                foreach (var resource in done._chunks)
                    _chunks[resource.Key] = new List<Chunk>(resource.Value);
            End(JournalEntryStatus.Done, done.PrimaryUrl, null);
        }

        public Chunk GetChunk(string resource, int index)
        {
            lock (_lock)
            {
                List<Chunk> chunks;
                return _chunks.TryGetValue(resource, out chunks) && index >= 0 && index < chunks.Count ? chunks[index] : null;
            }
        }

        public ChunkProgress GetProgress(string resource)
        {
            lock (_lock)
            {
                List<Chunk> chunks;
                return new ChunkProgress
                {
                    AvailableChunks = _chunks.TryGetValue(resource, out chunks) ? chunks.Count : 0,
                    Complete = Ended,
                    Cancelled = Status == JournalEntryStatus.Cancelled,
                };
            }
        }

        /// <summary>Calls back now, and at each change until disposed.</summary>
        public IDisposable Watch(Action onChange)
        {
            Changed += onChange;
            onChange();
            return new Unwatch(() => Changed -= onChange);
        }

        private void Notify()
        {
            var changed = Changed;
            if (changed != null)
                changed();
        }

        private sealed class Unwatch : IDisposable
        {
            private Action _undo;

            public Unwatch(Action undo)
            {
                _undo = undo;
            }

            public void Dispose()
            {
                Interlocked.Exchange(ref _undo, null)?.Invoke();
            }
        }
    }
}
