/*
 * Exposes a SignalR hub through which connected clients can ask the actor system's agent watcher
 * for worker information and receive the watcher's reply.
 */
using System;
using System.Threading.Tasks;
using Akka.Actor;
using ActiveReports.Server.Implementation;
using ActiveReports.Server.Servicing;
using Microsoft.AspNet.SignalR;

namespace ActiveReports.Server.RestApi
{
    public class MonitorHub
       : Hub
    {
        private readonly IAkkaNetFacility _akkaNet;

        public MonitorHub(IAkkaNetFacility akkaNet)
        {
            if (akkaNet == null) throw new ArgumentNullException("akkaNet");
            _akkaNet = akkaNet;
        }

        public async Task<object> RequestWorkers()
        {
            var arSelection = ArsActors.SelectAgentWatcher(_akkaNet.ActorSystem, null);
            // The request waits at most five seconds for a reply; if none arrives in time, the
            // awaited Ask fails and the client's hub call gets the error instead of a result.
            var result = await arSelection.Ask(new WorkersInfoRequest(), TimeSpan.FromSeconds(5));
            return result;
        }
    }
}
