// Stand-in for Prism (not served here): the module, container and event contracts that the
// module and the host call, with a container that hands on to Microsoft.Extensions.DependencyInjection.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Microsoft.Extensions.DependencyInjection;

namespace Prism.Modularity
{
    /// <summary>宿主加载的模块。</summary>
    public interface IModule
    {
        void RegisterTypes(Prism.Ioc.IContainerRegistry containerRegistry);
        void OnInitialized(Prism.Ioc.IContainerProvider containerProvider);
    }
}

namespace Prism.Ioc
{
    /// <summary>
    /// Unlike Prism's IContainerRegistry, which declares the Register methods, this one has no
    /// members.
    /// </summary>
    public interface IContainerRegistry
    {
    }

    public interface IContainerProvider
    {
        object Resolve(Type type);
    }

    /// <summary>可注册、可解析，并能并入 ServiceCollection 的容器。</summary>
    public interface IContainerExtension : IContainerRegistry, IContainerProvider
    {
        void Populate(IServiceCollection services);
    }

    /// <summary>以 Microsoft.Extensions.DependencyInjection 承载的容器：并入的全部服务一同解析。</summary>
    public sealed class ServiceProviderContainer : IContainerExtension
    {
        private readonly IServiceCollection _services = new ServiceCollection();
        private IServiceProvider _provider;

        public void Populate(IServiceCollection services)
        {
            foreach (var descriptor in services)
                _services.Add(descriptor);
        }

        public object Resolve(Type type)
        {
            _provider ??= _services.BuildServiceProvider();
            return _provider.GetRequiredService(type);
        }
    }
}

namespace Prism.Events
{
    /// <summary>按事件类型提供事件对象。</summary>
    public interface IEventAggregator
    {
        TEvent GetEvent<TEvent>() where TEvent : new();
    }

    /// <summary>每个事件类型一个事件对象。</summary>
    public sealed class EventAggregator : IEventAggregator
    {
        private readonly ConcurrentDictionary<Type, object> _events = new ConcurrentDictionary<Type, object>();

        public TEvent GetEvent<TEvent>() where TEvent : new()
            => (TEvent)_events.GetOrAdd(typeof(TEvent), _ => new TEvent());
    }

    /// <summary>发布给全部订阅者的事件。</summary>
    public class PubSubEvent<TPayload>
    {
        private readonly List<Action<TPayload>> _subscribers = new List<Action<TPayload>>();

        /// <summary>
        /// This stub keeps a strong reference to each action and returns no SubscriptionToken,
        /// whereas Prism's Subscribe returns one and by default holds the action only weakly.
        /// </summary>
        public void Subscribe(Action<TPayload> action)
        {
            lock (_subscribers) _subscribers.Add(action);
        }

        public void Publish(TPayload payload)
        {
            Action<TPayload>[] subscribers;
            lock (_subscribers) subscribers = _subscribers.ToArray();
            foreach (var subscriber in subscribers)
                subscriber(payload);
        }
    }
}
