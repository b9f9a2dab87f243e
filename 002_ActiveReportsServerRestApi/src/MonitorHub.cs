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
        private readonly IPrivibexNbFacility _privibexNb;

        public MonitorHub(IPrivibexNbFacility privibexNb)
        {
            if (privibexNb == null) throw new ArgumentNullException("privibexNb");
            _privibexNb = privibexNb;
        }

        public async Task<object> RequestWorkers()
        {
            var arSelection = ArsActors.SelectAgentWatcher(_privibexNb.ActorSystem, null);
            var result = await arSelection.Ask(new WorkersInfoRequest(), TimeSpan.FromSeconds(5));
            return result;
        }
    }
}
