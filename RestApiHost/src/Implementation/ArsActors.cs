using System;
using System.Collections.Generic;
using System.Linq;
using Akka.Actor;

namespace ActiveReports.Server.Implementation
{
    public static class ArsActors
    {
        public const string AgentWatcherName = "agentWatcher";

        /// <summary>
        /// The agent watcher of the actor system at the address ("akka.tcp://ars@host:port"); a
        /// null address means this process.
        /// </summary>
        public static ActorSelection SelectAgentWatcher(ActorSystem system, string address)
        {
            return system.ActorSelection((address ?? string.Empty) + "/user/" + AgentWatcherName);
        }
    }

    public sealed class WorkersInfoRequest
    {
    }

    public sealed class WorkerInfo
    {
        public string Name { get; set; }
        public string Machine { get; set; }
        public string State { get; set; }
    }

    public sealed class WorkersInfo
    {
        public WorkerInfo[] Workers { get; set; }
    }

    /// <summary>
    /// Answers WorkersInfoRequest with the workers as they are at that moment.
    /// </summary>
    public sealed class AgentWatcher : ReceiveActor
    {
        public AgentWatcher(Func<IEnumerable<WorkerInfo>> workers)
        {
            Receive<WorkersInfoRequest>(request => Sender.Tell(new WorkersInfo { Workers = workers().ToArray() }));
        }
    }
}
