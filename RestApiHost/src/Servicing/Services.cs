using System;
using System.Collections.Generic;
using Akka.Actor;
using ActiveReports.Server.Implementation;

namespace ActiveReports.Server.Servicing
{
    /// <summary>
    /// Gives the program's services by type.
    /// </summary>
    public interface IServiceProvider
    {
        T Get<T>();
    }

    /// <summary>
    /// Services of its own in front of a parent's; a service is made on first use when inserted
    /// as a factory. It also answers as a System.IServiceProvider, as handler classes ask for
    /// their services.
    /// </summary>
    public sealed class ServiceContainer : IServiceProvider, System.IServiceProvider
    {
        private readonly IServiceProvider _parent;
        private readonly Dictionary<Type, Lazy<object>> _services = new Dictionary<Type, Lazy<object>>();

        public ServiceContainer(IServiceProvider parent = null)
        {
            _parent = parent;
        }

        public void Insert<T>(Func<T> factory)
        {
            lock (_services)
                _services[typeof(T)] = new Lazy<object>(() => factory());
        }

        public void Insert<T>(T service)
        {
            lock (_services)
                _services[typeof(T)] = new Lazy<object>(() => service);
        }

        public T Get<T>()
        {
            return (T)GetService(typeof(T));
        }

        public object GetService(Type serviceType)
        {
            if (serviceType == typeof(IServiceProvider) || serviceType == typeof(System.IServiceProvider))
                return this;
            Lazy<object> service;
            lock (_services)
                _services.TryGetValue(serviceType, out service);
            if (service != null)
                return service.Value;
            if (_parent == null)
                return null;
            var get = typeof(IServiceProvider).GetMethod("Get").MakeGenericMethod(serviceType);
            return get.Invoke(_parent, null);
        }
    }

    /// <summary>
    /// The actor system of the job system, and the cancelling of renderings.
    /// </summary>
    public interface IAkkaNetFacility
    {
        ActorSystem ActorSystem { get; }
        void CancelRender(Guid requestId);
    }

    /// <summary>
    /// Runs the actor system with the agent watcher, which tells which workers the program runs.
    /// </summary>
    public sealed class AkkaNetFacility : IAkkaNetFacility, IDisposable
    {
        private readonly Action<Guid> _cancelRender;

        public AkkaNetFacility(Func<IEnumerable<WorkerInfo>> workers, Action<Guid> cancelRender)
        {
            _cancelRender = cancelRender;
            ActorSystem = ActorSystem.Create("ars");
            ActorSystem.ActorOf(Props.Create(() => new AgentWatcher(workers)), ArsActors.AgentWatcherName);
        }

        public ActorSystem ActorSystem { get; private set; }

        public void CancelRender(Guid requestId)
        {
            _cancelRender(requestId);
        }

        public void Dispose()
        {
            ActorSystem.Terminate().Wait(TimeSpan.FromSeconds(10));
        }
    }
}
