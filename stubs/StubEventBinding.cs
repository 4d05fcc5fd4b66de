// Stand-in for an app's event binding, which delivers the events that its back end pushes: Push
// hands an event to the handlers subscribed to its event item.
using System;
using System.Collections.Generic;
using Sellerix.Protocol.Client.Interfaces;
using Sellerix.Types.Interfaces;

namespace Stubs
{
    /// <summary>
    /// An event item of an app's events object.
    /// </summary>
    public class EventItem<T> : INetworkAction<T>
    {
    }

    public class StubEventBinding<TChangedDTO> : IEventHandlerBinding<TChangedDTO>
        where TChangedDTO : IBaseDTO
    {
        private readonly Dictionary<object, List<Delegate>> _handlers = new();

        public void EventHandlerSubscribe<T>(INetworkAction<T> eventItem, Sellerix.Protocol.Client.EventHandler<T> eventHandler)
        {
            if (!_handlers.TryGetValue(eventItem, out var handlers))
                _handlers[eventItem] = handlers = new List<Delegate>();

            handlers.Add(eventHandler);
        }

        public void EventHandlerUnsubscribe<T>(INetworkAction<T> eventItem, Sellerix.Protocol.Client.EventHandler<T> eventHandler)
        {
            if (_handlers.TryGetValue(eventItem, out var handlers))
                handlers.Remove(eventHandler);
        }

        public void Push<T>(INetworkAction<T> eventItem, T data)
        {
            if (!_handlers.TryGetValue(eventItem, out var handlers))
                return;

            foreach (Sellerix.Protocol.Client.EventHandler<T> handler in handlers.ToArray())
                handler(data);
        }
    }
}
