using System;
using System.Net.Http;
using System.Threading.Tasks;
using Sellerix.Protocol.BaseNetwork;
using Sellerix.Protocol.CustomOperations;
using Sellerix.Protocol.Http.Client.RequestRunner;
using Sellerix.Protocol.Http.Client.RequestRunner.Models;
using Sellerix.Protocol.Http.Interfaces;
using Sellerix.Protocol.Http.RequestAndResponse;

namespace Sellerix.Protocol.BaseNetwork
{
    public enum SendResult
    {
        Ok,
        Timeout,
        NetworkError,
    }

    public class NetworkListener
    {
        public NetworkingModule NetworkingModule { get; } = new NetworkingModule();
    }
}

namespace Sellerix.Protocol.Http.Client.RequestRunner.Models
{
    public class RequestInfo<TSessionPersistence>
    {
        public IBaseHttpOperation Operation { get; }
        public BaseHttpRequest Request { get; }
        public BaseHttpCallbacks Callbacks { get; }
        public IBaseHttpOperationClient<TSessionPersistence> OperationClient { get; }
        public TSessionPersistence ProtocolSession { get; }

        public RequestInfo(IBaseHttpOperation operation, BaseHttpRequest request, BaseHttpCallbacks callbacks, IBaseHttpOperationClient<TSessionPersistence> operationClient, TSessionPersistence protocolSession)
        {
            Operation = operation;
            Request = request;
            Callbacks = callbacks;
            OperationClient = operationClient;
            ProtocolSession = protocolSession;
        }
    }
}

namespace Sellerix.Protocol.Http.Client.RequestRunner
{
    public class NetworkingModule
    {
        /// <summary>
        /// Sends the request through its operation client and runs its callbacks. A refusal by the
        /// back end runs the fail callback and still counts as Ok; an unreachable back end runs no
        /// callback. Timeout is in milliseconds, -1 waits without limit. Any other exception, one
        /// thrown by a callback too, goes out to the caller.
        /// </summary>
        public async Task<SendResult> SendRequest<TSessionPersistence>(RequestInfo<TSessionPersistence> requestInfo, int timeout)
        {
            BaseHttpResponse response;
            try
            {
                var send = requestInfo.OperationClient.Send(requestInfo.Operation, requestInfo.Request, requestInfo.ProtocolSession);
                if (await Task.WhenAny(send, Task.Delay(timeout)) != send)
                    return SendResult.Timeout;

                response = await send;
            }
            catch (OperationException<short> e)
            {
                requestInfo.Callbacks.OnFail?.Invoke(e.ErrorCode, e.Message);
                return SendResult.Ok;
            }
            catch (HttpRequestException)
            {
                return SendResult.NetworkError;
            }

            requestInfo.Callbacks.OnProcessResponse?.Invoke(response);
            requestInfo.Callbacks.OnSuccess?.Invoke();
            return SendResult.Ok;
        }
    }
}
