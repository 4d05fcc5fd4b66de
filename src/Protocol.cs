using System;
using Sellerix.Protocol.Http.RequestAndResponse;
using Sellerix.Types.Interfaces;

namespace Sellerix.Types.Interfaces
{
    public interface IBaseDTO
    {
    }
}

namespace Sellerix.Protocol.RequestAndResponse
{
    public interface IBaseRequest
    {
    }

    public interface IBaseResponse
    {
    }
}

namespace Sellerix.Protocol.Client
{
    public delegate void OperationResponseHandler(BaseHttpResponse response);

    public delegate void OperationResponseHandler<TResponse>(TResponse response);

    public delegate void FailHandler(short errorCode, string debugMessage);

    public delegate void SuccessHandler();

    public delegate void EventHandler<T>(T data);

    /// <summary>
    /// The app's session; the library only hands it on to the operation client with each request.
    /// </summary>
    public interface ISessionPersistence
    {
    }
}

namespace Sellerix.Protocol.Client.Interfaces
{
    public interface IBaseOperation
    {
        int Code { get; }
    }

    /// <summary>
    /// An event item of the app's events object; events of type T are pushed for it.
    /// </summary>
    public interface INetworkAction<T>
    {
    }

    public interface IEventHandlerBinding<TChangedDTO>
        where TChangedDTO : IBaseDTO
    {
        void EventHandlerSubscribe<T>(INetworkAction<T> eventItem, EventHandler<T> eventHandler);
        void EventHandlerUnsubscribe<T>(INetworkAction<T> eventItem, EventHandler<T> eventHandler);
    }
}

namespace Sellerix.Protocol.CustomOperations
{
    public class OperationException<TErrorCode> : Exception
        where TErrorCode : struct
    {
        public TErrorCode ErrorCode { get; }

        public OperationException(string message, TErrorCode errorCode, Exception? innerException)
            : base(message, innerException)
        {
            ErrorCode = errorCode;
        }
    }
}
