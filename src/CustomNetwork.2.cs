/*
 * Sends typed HTTP operations and binds event handlers for a client built from generic operation
 * and event sets. A caller's selector picks an operation from the stored operations object, and
 * the request is wrapped in callbacks and passed to the listener's networking module along with
 * the session. Failures reported through the callbacks go to RunGlobalFailHandler, which may
 * resend with the same callbacks before the caller's fail handler runs. Send results other than
 * success, and thrown exceptions, go to RequestErrorHandler, whose true answer schedules another
 * send. SendRequestAsync wraps the same flow in a task, and event calls resolve an action from the
 * events object and pass it to the binding.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Sellerix.Logger;
using Sellerix.Protocol.BaseNetwork;
using Sellerix.Protocol.Client;
using Sellerix.Protocol.Client.Interfaces;
using Sellerix.Protocol.Http.Client.RequestRunner;
using Sellerix.Protocol.Http.Client.RequestRunner.Models;
using Sellerix.Protocol.Http.Interfaces;
using Sellerix.Protocol.Http.Operations;
using Sellerix.Protocol.Http.RequestAndResponse;
using Sellerix.Protocol.RequestAndResponse;
using Sellerix.Types.Interfaces;

namespace Sellerix.Protocol.Http.Client.CustomNetwork
{
    public class CustomNetwork<TOperations, TEvents, TChangedDTO, TOperationCode, TErrorCode>
        where TOperationCode : struct, Enum
        where TErrorCode : struct, Enum
        where TChangedDTO : IBaseDTO
    {
        /// <summary>
        /// When this is null, failures go straight to the caller's fail handler, unsuccessful send
        /// results are only logged, and exceptions are rethrown.
        /// </summary>
        public IRequestSendErrorHandler RequestErrorHandler { get; set; }

        private readonly TOperations _operations;
        private readonly TEvents _events;
        private readonly IEventHandlerBinding<TChangedDTO> _eventsBinding;

        private readonly IBaseHttpOperationClient _operationClient;

        private readonly NetworkListener _networkListener;
        private readonly ISessionPersistence _protocolSession;

        public CustomNetwork(
            ISessionPersistence protocolSession,
            TOperations operations,
            TEvents events,
            NetworkListener networkListener,
            IEventHandlerBinding<TChangedDTO> eventsBinding,
            IBaseHttpOperationClient operationClient)
        {
            _operations = operations;
            _events = events;
            _networkListener = networkListener;
            _eventsBinding = eventsBinding;
            _operationClient = operationClient;
            _protocolSession = protocolSession;
        }

        public void SendRequest<TRequest, TResponse, TSessionPersistence>(
            Func<TOperations, BaseHttpOperation<TRequest, TResponse, TOperationCode, TErrorCode, TSessionPersistence>> operationSelector,
            TRequest request,
            OperationResponseHandler<TResponse> onProcessResponse = null,
            FailHandler onFail = null,
            SuccessHandler onSuccess = null)
            where TResponse : BaseHttpResponse
            where TRequest : BaseHttpRequest
            where TSessionPersistence : ISessionPersistence
        {
            // Adapts the typed handler to the untyped one by casting the response; a null handler
            // stays null, so no response callback is registered.
            OperationResponseHandler response = onProcessResponse == null
                ? null
                : resp => onProcessResponse.Invoke((TResponse)resp);

            var operation = operationSelector.Invoke(_operations);

            // The variable is declared before assignment so the fail lambda can capture it and
            // pass this same callbacks object to a resend.
            BaseHttpCallbacks callbacks = null;

            callbacks = new BaseHttpCallbacks(response, (errorCode, debugMessage) =>
                RunGlobalFailHandler(operation, request, callbacks, errorCode, debugMessage, onFail), onSuccess);

            SendRequest(operation, request, callbacks);
        }

        public Task<ResponseContainer<TResponse, TErrorCode>> SendRequestAsync<TRequest, TResponse, TSessionPersistence>(
            Func<TOperations, BaseHttpOperation<TRequest, TResponse, TOperationCode, TErrorCode, TSessionPersistence>> operationSelector,
            TRequest request)
            where TResponse : BaseHttpResponse
            where TRequest : BaseHttpRequest
            where TSessionPersistence : ISessionPersistence
        {
            var tcs = new TaskCompletionSource<ResponseContainer<TResponse, TErrorCode>>();

            TResponse response = default;
            // The response is stored here and read later by the success handler, so the task
            // result holds whatever response arrived before success fired.
            OperationResponseHandler responseHandler = resp => response = (TResponse)resp;
            SuccessHandler successHandler = () => tcs.SetResult(new ResponseContainer<TResponse, TErrorCode>(response));
            // A two-byte enum gets the short's bits reinterpreted directly, and an enum of any
            // other size gets the value converted through Enum.ToObject. Failure completes the
            // task normally with an error container instead of faulting it.
            FailHandler failHandler = (errorCode, message) =>
                tcs.SetResult(
                    new ResponseContainer<TResponse, TErrorCode>(new ErrorContainer<TErrorCode>(
                        Unsafe.SizeOf<TErrorCode>() != sizeof(Int16) ? (TErrorCode)Enum.ToObject(typeof(TErrorCode), errorCode) : Unsafe.As<Int16, TErrorCode>(ref errorCode), message)));

            var operation = operationSelector.Invoke(_operations);

            BaseHttpCallbacks callbacks = null;

            callbacks = new BaseHttpCallbacks(responseHandler, (errorCode, debugMessage) =>
                RunGlobalFailHandler(operation, request, callbacks, errorCode, debugMessage, failHandler), successHandler);

            SendRequest(operation, request, callbacks);

            // The task stays pending while a retry is in progress and completes only when success
            // or the final fail handler runs.
            return tcs.Task;
        }

        /// <summary>
        /// This is async void, so the callback returns before Handle finishes. If Handle answers
        /// true, the request is resent with the same callbacks and the caller's fail handler is
        /// skipped for this failure.
        /// </summary>
        private async void RunGlobalFailHandler(
            IBaseHttpOperation operation,
            BaseHttpRequest request,
            BaseHttpCallbacks callbacks,
            short errorCode,
            string debugMessage,
            FailHandler originalFailHandler)
        {
            if (RequestErrorHandler != null)
            {
                var repeat = await RequestErrorHandler.Handle(operation, errorCode, debugMessage);

                if (repeat)
                {
                    SendRequest(operation, request, callbacks);

                    return;
                }
            }

            if (originalFailHandler != null)
            {
                originalFailHandler.Invoke(errorCode, debugMessage);
            }
        }

        /// <summary>
        /// This is async void, so an exception rethrown below is raised on the synchronization
        /// context and is not returned to the caller.
        /// </summary>
        private async void SendRequest(IBaseHttpOperation operation, BaseHttpRequest request, BaseHttpCallbacks callbacks)
        {
            var sendAgain = false;
            try
            {
                var info = new RequestInfo(operation, request, callbacks, _operationClient);

                // The networking module is read from the listener on every send, including each
                // resend.
                var res = await _networkListener.NetworkingModule.SendRequest(info, _protocolSession);

                if (res != SendResult.Success)
                {
                    if (RequestErrorHandler != null)
                    {
                        sendAgain = await RequestErrorHandler.Handle(res);
                    }
                    else
                    {
                        Log.Error($"Request {operation.CodeName} finished not successfully {res}");
                    }
                }
            }
            catch (RequestHandlerInvocationException e)
            {
                // This exception is only logged and never retried, and because it is caught first
                // it never reaches the general handler below.
                Log.Error(e);
            }
            catch (Exception e)
            {
                if (RequestErrorHandler != null)
                {
                    sendAgain = await RequestErrorHandler.Handle(e);
                }
                else
                {
                    throw;
                }
            }

            if (sendAgain)
            {
                // Yielding makes the resend run after the current continuation instead of inline,
                // so repeated retries do not keep nesting on one call stack.
                await Task.Yield();

                SendRequest(operation, request, callbacks);
            }
        }

        public void SubscribeEvent<T>(
            Func<TEvents, INetworkAction<T>> selector,
            Sellerix.Protocol.Client.EventHandler<T> eventHandler)
        {
            // Unsubscribe resolves the action through the same kind of selector, so the binding
            // receives an action and handler pair from the events object.
            INetworkAction<T> op = selector.Invoke(_events);

            _eventsBinding.EventHandlerSubscribe(op, eventHandler);
        }

        public void UnsubscribeEvent<T>(
            Func<TEvents, INetworkAction<T>> selector,
            Sellerix.Protocol.Client.EventHandler<T> eventHandler)
        {
            INetworkAction<T> op = selector.Invoke(_events);

            _eventsBinding.EventHandlerUnsubscribe(op, eventHandler);
        }
    }
}
