using System;
using System.ServiceModel;

namespace ActiveReports.Server.Journal
{
    /// <summary>The life of a job: accepted, in progress, then done, failed or cancelled.</summary>
    public enum JournalEntryStatus
    {
        Accepted,
        InProgress,
        Done,
        Error,
        Cancelled,
    }

    /// <summary>A question to the journal whose answer is a T.</summary>
    public interface IJournalQuery<T>
    {
        Guid Id { get; }
    }

    /// <summary>What the job system recorded about each job.</summary>
    public interface IJournal
    {
        T Select<T>(IJournalQuery<T> query);
    }

    public interface IJournalWatcher
    {
        /// <summary>Calls back with the job's status now and at each change, until disposed.</summary>
        IDisposable WatchJournalEntryStatus(Guid id, Action<JournalEntryStatus> onStatus);
    }

    /// <summary>The address in the result cache of a finished job's result.</summary>
    public class JournalEntryUriQuery
    {
        public Guid Id { get; set; }
    }

    /// <summary>Why a job failed.</summary>
    public class JournalEntryDetailsQuery
    {
        public Guid Id { get; set; }
    }

    public sealed class JournalEntryQueryValueResult<T>
    {
        public JournalEntryQueryValueResult(T value)
        {
            Value = value;
        }

        public T Value { get; private set; }
    }
}

namespace ActiveReports.Server.Implementation
{
    using ActiveReports.Server.Journal;

    public sealed class JournalEntryStatusQuery : IJournalQuery<JournalEntryStatus>
    {
        public JournalEntryStatusQuery(Guid id) { Id = id; }
        public Guid Id { get; private set; }
    }

    public sealed class JournalEntryDetailsQuery : Journal.JournalEntryDetailsQuery, IJournalQuery<ExceptionDetail>
    {
        public JournalEntryDetailsQuery(Guid id) { Id = id; }
    }

    public sealed class JournalEntryUriQuery : Journal.JournalEntryUriQuery, IJournalQuery<string>
    {
        public JournalEntryUriQuery(Guid id) { Id = id; }
    }
}
