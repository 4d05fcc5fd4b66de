/*
 * Sends HTTP protocol operations through a network listener and routes each non-Ok send result,
 * caught exception and server error through an optional error handler, which can ask for a resend,
 * ignore the failure or leave it to the default path. A caller picks an operation with a selector
 * over the operations object. It then either passes callbacks to SendRequest or awaits a
 * ResponseContainer from SendRequestAsync, which holds the typed response or an ErrorContainer
 * with the code converted to the caller's enum. Both paths build callbacks first and let the
 * ProcessOperation hook adjust them. They then wrap everything in a RequestInfo that the fail
 * callbacks capture and reuse on resend. Event subscriptions go through an event binding, and
 * extension methods let a pending response task be matched directly.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Sellerix.Protocol.BaseNetwork;
using Sellerix.Protocol.Client;
using Sellerix.Protocol.Client.Interfaces;
using Sellerix.Protocol.CustomOperations;
using Sellerix.Protocol.RequestAndResponse;
using Sellerix.Protocol.Http.Interfaces;
using Sellerix.Protocol.Http.RequestAndResponse;
using Sellerix.Protocol.Http.Client.RequestRunner;
using Sellerix.Protocol.Http.Client.RequestRunner.Models;
using Sellerix.Protocol.Http.Operations;
using Sellerix.Types.Interfaces;

namespace Sellerix.Protocol.Http.Client.CustomNetwork
{
    /// <summary>
    /// Outcome of the error handler. A missing handler counts as Unhandled, which takes the default
    /// path: the task faults, the exception is rethrown, or the fail handler runs. NeedResend sends
    /// the same RequestInfo again. Ignored makes the send-result and exception paths do nothing
    /// further.
    /// </summary>
    public enum ErrorHandleResult
    {
        Unhandled,
        NeedResend,
        Ignored,
    }

    /// <summary>
    /// Each overload is awaited by CustomNetwork. The first gets a send result other than Ok, the
    /// second an exception thrown while sending, and the third an error code and message reported
    /// through the fail callback.
    /// </summary>
    public interface IRequestSendErrorHandler
    {
        Task<ErrorHandleResult> Handle(IBaseOperation operation, IBaseRequest request, SendResult sendResult);
        Task<ErrorHandleResult> Handle(IBaseOperation operation, IBaseRequest request, Exception exception);
        Task<ErrorHandleResult> Handle(IBaseOperation operation, IBaseRequest request, short errorCode, string debugMessage);
    }

    /// <summary>
    /// Raised for an unhandled send result. CustomNetwork fills Code with the operation's code cast
    /// to short, not with a server error code.
    /// </summary>
    public class RequestSendUnsuccessfulException : Exception
    {
        public short Code { get; }
        public SendResult SendResult { get; }

        public RequestSendUnsuccessfulException(short code, SendResult sendResult)
            : this(code, sendResult, $"Request send failed with result: {sendResult}")
        {
        }

        public RequestSendUnsuccessfulException(short code, SendResult sendResult, string message)
            : base(message)
        {
            Code = code;
            SendResult = sendResult;
        }
    }

    /// <summary>
    /// Holds the operations and events objects that selectors pick from, plus the session, client
    /// and listener that every RequestInfo is built with. RequestErrorHandler is read at failure
    /// time, so setting it affects requests already in flight.
    /// </summary>
    public class CustomNetwork<TOperations, TEvents, TChangedDTO, TSessionPersistence, TOperationCode, TErrorCode>
        where TChangedDTO : IBaseDTO
        where TSessionPersistence: ISessionPersistence where TOperationCode : struct, Enum where TErrorCode : struct, Enum
    {
        public IRequestSendErrorHandler? RequestErrorHandler { get; set; }

        private readonly TOperations _operations;
        private readonly TEvents _events;
        private readonly IEventHandlerBinding<TChangedDTO> _eventsBinding;
        private readonly IBaseHttpOperationClient<TSessionPersistence> _operationClient;
        private readonly NetworkListener _networkListener;
        private readonly TSessionPersistence _protocolSession;

        public CustomNetwork(TSessionPersistence protocolSession, TOperations operations, TEvents events, NetworkListener networkListener, IEventHandlerBinding<TChangedDTO> eventsBinding, IBaseHttpOperationClient<TSessionPersistence> operationClient)
        {
            _operations = operations;
            _events = events;
            _networkListener = networkListener;
            _eventsBinding = eventsBinding;
            _operationClient = operationClient;
            _protocolSession = protocolSession;
        }

        public void SendRequest<TRequest, TResponse>(Func<TOperations, BaseHttpOperation<TRequest, TResponse, TOperationCode, TErrorCode, TSessionPersistence>> operationSelector, TRequest request, OperationResponseHandler<TResponse>? onProcessResponse = null, FailHandler? onFail = null, SuccessHandler? onSuccess = null)
            where TRequest : BaseHttpRequest where TResponse : BaseHttpResponse
        {
            if (operationSelector == null) throw new ArgumentNullException(nameof(operationSelector));
            if (request == null) throw new ArgumentNullException(nameof(request));
            
            // A null operation is rejected here, before any callbacks or RequestInfo are built.
            var operation = operationSelector(_operations) ?? throw new InvalidOperationException($"Operation selector have returned null operation!");
            // Adapts the typed handler to the untyped callback. The cast assumes the client
            // delivers the operation's own TResponse type.
            var opResponseAction = onProcessResponse == null ? (OperationResponseHandler)null : (response) =>
            {
                onProcessResponse((TResponse)response);
            };
            // Declared before the callbacks so the fail lambda can capture it. It is only assigned
            // after ProcessOperation, which works because the lambda reads it when a failure
            // arrives, not when it is created.
            RequestInfo<TSessionPersistence>? requestInfo = null;
            var callbacks = new BaseHttpCallbacks(opResponseAction, (errorCode, debugMessage) =>
            {
                RunGlobalFailHandler<TResponse>(requestInfo, errorCode, debugMessage, onFail, null);
            }, 
                onSuccess);
            // Runs before RequestInfo is built, so any operation, request or callbacks the hook
            // substitutes through the ref parameters are what actually get sent.
            ProcessOperation(ref operation, ref request, ref callbacks);

            requestInfo = new RequestInfo<TSessionPersistence>(operation, request, callbacks, _operationClient, _protocolSession);
            // A null task source marks the callback path: unhandled exceptions are rethrown and
            // unhandled send results go to onFail.
            SendRequest<TResponse>(requestInfo, null, onFail);
        }

        public Task<ResponseContainer<TResponse, TErrorCode>> SendRequestAsync<TRequest, TResponse>(Func<TOperations, BaseHttpOperation<TRequest, TResponse, TOperationCode, TErrorCode, TSessionPersistence>> operationSelector, TRequest request)
            where TRequest : BaseHttpRequest where TResponse : BaseHttpResponse
        {
            if (operationSelector == null) throw new ArgumentNullException(nameof(operationSelector));
            if (request == null) throw new ArgumentNullException(nameof(request));

            // Completed exactly once per request: with the response on success, with an
            // ErrorContainer on a reported error, or with an exception on an unhandled send
            // failure.
            TaskCompletionSource<ResponseContainer<TResponse, TErrorCode>> tcs = new();
            TResponse? response = null;
            var operation = operationSelector(_operations);
            RequestInfo<TSessionPersistence>? requestInfo = null;
            var callbacks = new BaseHttpCallbacks(
                (resp) =>
                {
                    // The response callback only stores the cast response. The success callback
                    // then wraps whatever was stored, so a success with no prior response yields a
                    // container whose Response is null.
                    response = (TResponse)resp;
                }, (errorCode, debugMessage) =>
                {
                    // The global handler gets the first chance. Only if it does not request a
                    // resend does the inline fail handler turn the short code into TErrorCode and
                    // complete the task with an error container instead of an exception.
                    RunGlobalFailHandler(requestInfo, errorCode, debugMessage, (code, message) =>
                    {
                        tcs.SetResult(new ResponseContainer<TResponse, TErrorCode>(new ErrorContainer<TErrorCode>(ConvertErrorCode<TRequest, TResponse>(code), message)));
                    }, tcs);
                },
                () =>
                {
                    tcs.SetResult(new ResponseContainer<TResponse, TErrorCode>(response));
                }
            );
            ProcessOperation(ref operation, ref request, ref callbacks);

            requestInfo = new RequestInfo<TSessionPersistence>(operation, request, callbacks, _operationClient, _protocolSession);
            // Starts the send without awaiting it. The caller observes completion only through the
            // returned task.
            SendRequest(requestInfo, tcs);

            return tcs.Task;
        }

        /// <summary>
        /// Empty extension point for subclasses. It receives the arguments by ref so it can replace
        /// them wholesale, for example by wrapping callbacks.
        /// </summary>
        protected virtual void ProcessOperation<TRequest, TResponse>(ref BaseHttpOperation<TRequest, TResponse, TOperationCode, TErrorCode, TSessionPersistence> operation, ref TRequest request, ref BaseHttpCallbacks callbacks)
            where TRequest: BaseHttpRequest where TResponse: BaseHttpResponse
        {
        }

        /// <summary>
        /// Async void, so callers in the fail callbacks do not wait for it. With NeedResend it
        /// reissues the same RequestInfo, task source and original fail handler. Any other result,
        /// including a missing handler, passes the code and message to the original fail handler.
        /// </summary>
        private async void RunGlobalFailHandler<TResponse>(RequestInfo<TSessionPersistence> requestInfo, short errorCode, string debugMessage, FailHandler? originalFailHandler, TaskCompletionSource<ResponseContainer<TResponse, TErrorCode>>? taskCompletionSource)
            where TResponse : BaseHttpResponse
        {
            var result = RequestErrorHandler == null ? ErrorHandleResult.Unhandled : await RequestErrorHandler.Handle(requestInfo.Operation, requestInfo.Request, errorCode, debugMessage);
            if (result == ErrorHandleResult.NeedResend)
            {
                SendRequest(requestInfo, taskCompletionSource, originalFailHandler);
            }
            else
            {
                originalFailHandler?.Invoke(errorCode, debugMessage);
            }
        }

        /// <summary>
        /// Async void: for callback callers, an Unhandled exception is rethrown onto the
        /// synchronization context rather than to the caller, and an Unhandled send result goes to
        /// onFail.
        /// </summary>
        private async void SendRequest<TResponse>(RequestInfo<TSessionPersistence> requestInfo, TaskCompletionSource<ResponseContainer<TResponse, TErrorCode>>? taskCompletionSource, FailHandler? onFail = null)
            where TResponse : BaseHttpResponse
        {
            // Set only by a NeedResend decision from either the send-result path or the exception
            // path.
            var sendAgain = false;
            try
            {
                // Waits with an infinite timeout, so any time limit has to come from the
                // networking module or the error handler.
                var result = await _networkListener.NetworkingModule.SendRequest(requestInfo, Timeout.Infinite);

                if (result != SendResult.Ok)
                {
                    // Passes false for sendAgain and takes back the handler's decision, so a
                    // non-Ok result can still lead to a resend.
                    sendAgain = await ProcessSendResult(taskCompletionSource, requestInfo.Operation, requestInfo.Request, sendAgain, result, onFail);
                }
            }
            catch (Exception e)
            {
                var handleResult = RequestErrorHandler == null ? ErrorHandleResult.Unhandled : await RequestErrorHandler.Handle(requestInfo.Operation, requestInfo.Request, e);

                switch (handleResult)
                {
                    case ErrorHandleResult.Ignored:
                        break;
                    case ErrorHandleResult.Unhandled:
                        if (taskCompletionSource != null)
                        {
                            taskCompletionSource.TrySetException(e);
                        }
                        else
                        {
                            // Rethrows from an async void method, so the exception surfaces on the
                            // synchronization context instead of reaching the code that started
                            // the send.
                            throw;
                        }

                        break;
                    case ErrorHandleResult.NeedResend:
                        sendAgain = true;
                        break;
                    default:
                        // Reached only for values outside the enum. On the callback path this
                        // throws from inside the catch block.
                        ThrowInvalidErrorHandleResult(taskCompletionSource, handleResult, e);
                        break;
                }
            }

            if (sendAgain)
            {
                // Yields before resending so the next attempt starts as a new asynchronous
                // continuation instead of running inline in this call. Each NeedResend produces
                // another unawaited call rather than a loop.
                await Task.Yield();
                SendRequest(requestInfo, taskCompletionSource, onFail);
            }
        }

        /// <summary>
        /// The original exception, if any, becomes the inner exception. Task callers see the error
        /// as a faulted task, while callback callers get it thrown.
        /// </summary>
        private static void ThrowInvalidErrorHandleResult<TResponse>(TaskCompletionSource<ResponseContainer<TResponse, TErrorCode>>? taskCompletionSource, ErrorHandleResult handleResult, Exception? exception = null)
            where TResponse : BaseHttpResponse
        {
            var resultException = new InvalidOperationException($"{nameof(IRequestSendErrorHandler)} returned invalid {nameof(ErrorHandleResult)}: {handleResult}", exception);
            if (taskCompletionSource != null)
            {
                taskCompletionSource.TrySetException(resultException);
            }
            else
            {
                throw resultException;
            }
        }

        /// <summary>
        /// The sendAgain parameter is returned unchanged unless the handler asks for a resend, so
        /// the method's result is the caller's whole resend decision.
        /// </summary>
        private async Task<bool> ProcessSendResult<TResponse>(TaskCompletionSource<ResponseContainer<TResponse, TErrorCode>>? taskCompletionSource, IBaseHttpOperation operation, BaseHttpRequest request, bool sendAgain, SendResult result, FailHandler? onFail)
            where TResponse : BaseHttpResponse
        {
            var handleResult = RequestErrorHandler == null ? ErrorHandleResult.Unhandled : await RequestErrorHandler.Handle(operation, request, result);

            switch (handleResult)
            {
                case ErrorHandleResult.NeedResend:
                    sendAgain = true;
                    break;
                case ErrorHandleResult.Unhandled:
                    // The failure code is the operation code, not a server error code. Callback
                    // callers get it through onFail, and SetException throws if the task is
                    // already complete.
                    var exception = new RequestSendUnsuccessfulException((short) operation.Code, result);
                    if (taskCompletionSource != null)
                    {
                        // Unlike the exception path, which uses TrySetException, this call
                        // requires the task to still be pending.
                        taskCompletionSource.SetException(exception);
                    }
                    else
                    {
                        onFail?.Invoke(exception.Code, exception.Message);
                    }

                    break;
                case ErrorHandleResult.Ignored:
                    break;
                default:
                    // No inner exception is passed, because this path started from a send result,
                    // not a thrown exception.
                    ThrowInvalidErrorHandleResult(taskCompletionSource, handleResult);
                    break;
            }

            return sendAgain;
        }

        /// <summary>
        /// The selector picks one event from the events object, and the binding attaches the
        /// handler to it. UnsubscribeEvent mirrors this, so it should be given the same handler
        /// instance.
        /// </summary>
        public void SubscribeEvent<T>(Func<TEvents, INetworkAction<T>> selector, Sellerix.Protocol.Client.EventHandler<T> eventHandler)
        {
            var eventItem = selector(_events);
            _eventsBinding.EventHandlerSubscribe(eventItem, eventHandler);
        }

        public void UnsubscribeEvent<T>(Func<TEvents, INetworkAction<T>> selector, Sellerix.Protocol.Client.EventHandler<T> eventHandler)
        {
            var eventItem = selector(_events);
            _eventsBinding.EventHandlerUnsubscribe(eventItem, eventHandler);
        }

        internal static TErrorCode ConvertErrorCode<TRequest, TResponse>(short returnCode)
            where TRequest : BaseHttpRequest where TResponse : BaseHttpResponse
        {
            // The fast path reinterprets the short's bits only when the enum's storage is exactly
            // two bytes; any other size gets the code's value through Enum.ToObject.
            if (Unsafe.SizeOf<TErrorCode>() != Unsafe.SizeOf<short>())
                return (TErrorCode)Enum.ToObject(typeof(TErrorCode), returnCode);

            // For example, with a short-backed enum a code of 7 is reused bit for bit as the enum
            // value 7. An int-backed enum instead takes the Enum.ToObject branch above.
            return Unsafe.As<short, TErrorCode>(ref returnCode);
        }
    }

    /// <summary>
    /// Either a response or an error, never set by both constructors. Success depends only on
    /// whether Response is non-null, so Error is read only when Success is false.
    /// </summary>
    public readonly struct ResponseContainer<TResponse, TErrorCode>
        where TResponse : IBaseResponse where TErrorCode : struct
    {
        public readonly TResponse? Response;
        public readonly ErrorContainer<TErrorCode> Error;
        /// <summary>
        /// Tells nullable analysis that Response is non-null when Success is true and Error is
        /// non-null when it is false. This lets Match use them without null checks.
        /// </summary>
        [MemberNotNullWhen(true, nameof(Response))]
        [MemberNotNullWhen(false, nameof(Error))]
        public bool Success => Response != null;

        public ResponseContainer(TResponse response)
        {
            // Clears every field before one is set, so the other member stays at its default.
            this = default;
            Response = response;
        }

        public ResponseContainer(ErrorContainer<TErrorCode> error)
        {
            this = default;
            Error = error;
        }

        /// <summary>
        /// Calls exactly one of the two delegates and returns its result, so both branches must
        /// produce the same type.
        /// </summary>
        public TResult Match<TResult>(Func<TResponse, TResult> onSuccess, Func<TErrorCode, string?, TResult> onError)
        {
            if (Success == false)
                return onError(Error.ErrorCode, Error.DebugMessage);

            return onSuccess(Response);
        }
        
        /// <summary>
        /// Same as the two-delegate Match, but passes a caller-supplied state to the chosen
        /// delegate so the lambdas need not capture variables.
        /// </summary>
        public TResult Match<TState, TResult>(TState state, Func<TResponse, TState, TResult> onSuccess, Func<TErrorCode, string?, TState, TResult> onError)
        {
            if (Success == false)
                return onError(Error.ErrorCode, Error.DebugMessage, state);

            return onSuccess(Response, state);
        }
    }
    
    public class ErrorContainer<TErrorCode>
        where TErrorCode : struct
    {
        public readonly TErrorCode ErrorCode;
        public readonly string? DebugMessage;

        public ErrorContainer(TErrorCode errorCode, string? debugMessage)
        {
            ErrorCode = errorCode;
            DebugMessage = debugMessage;
        }

        /// <summary>
        /// Uses the error code's enum name as the message when no debug message was given. The
        /// inner exception argument is null.
        /// </summary>
        public OperationException<TErrorCode> AsException()
        {
            return new OperationException<TErrorCode>(DebugMessage ?? ErrorCode.ToString(), ErrorCode, null);
        }
    }

    public static class ResponseContainerAsyncExt
    {
        /// <summary>
        /// Awaits the pending response, then applies the synchronous Match.
        /// </summary>
        public static async Task<TResult> Match<TResponse, TResult, TCustomErrorCode>(this Task<ResponseContainer<TResponse, TCustomErrorCode>> responseTask, Func<TResponse, TResult> onSuccess, Func<TCustomErrorCode, string?, TResult> onError)
            where TResponse : IBaseResponse where TCustomErrorCode : struct
        {
            var result = await responseTask;
            return result.Match(onSuccess, onError);
        }
        
        /// <summary>
        /// The synchronous Match returns the chosen delegate's task, which is then awaited. Only
        /// one branch's asynchronous work ever starts.
        /// </summary>
        public static async Task<TResult> Match<TResponse, TResult, TCustomErrorCode>(this Task<ResponseContainer<TResponse, TCustomErrorCode>> responseTask, Func<TResponse, Task<TResult>> onSuccess, Func<TCustomErrorCode, string?, Task<TResult>> onError)
            where TResponse : IBaseResponse where TCustomErrorCode : struct
        {
            var result = await responseTask;
            return await result.Match(onSuccess, onError);
        }
        
        public static async Task<TResult> Match<TResponse, TResult, TCustomErrorCode, TState>(this Task<ResponseContainer<TResponse, TCustomErrorCode>> responseTask, TState state, Func<TResponse, TState, TResult> onSuccess, Func<TCustomErrorCode, string?, TState, TResult> onError)
            where TResponse : IBaseResponse where TCustomErrorCode : struct
        {
            var result = await responseTask;
            return result.Match(state, onSuccess, onError);
        }
        
        /// <summary>
        /// Combines the state-passing Match with asynchronous branches. The state goes to whichever
        /// delegate is chosen, and its task is awaited.
        /// </summary>
        public static async Task<TResult> Match<TResponse, TResult, TCustomErrorCode, TState>(this Task<ResponseContainer<TResponse, TCustomErrorCode>> responseTask, TState state, Func<TResponse, TState, Task<TResult>> onSuccess, Func<TCustomErrorCode, string?, TState, Task<TResult>> onError)
            where TResponse : IBaseResponse where TCustomErrorCode : struct
        {
            var result = await responseTask;
            return await result.Match(state, onSuccess, onError);
        }
    }
}

namespace System.Diagnostics.CodeAnalysis
{
    /// <summary>
    /// The compiler matches nullable-analysis attributes by namespace and name, so these internal
    /// declarations serve the annotations in this assembly. The marker attributes below carry no
    /// logic of their own.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field |
                    AttributeTargets.Parameter |
                    AttributeTargets.Property, Inherited = false)]
    [ExcludeFromCodeCoverage]
    [DebuggerNonUserCode]
    internal sealed class AllowNullAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Field |
                    AttributeTargets.Parameter |
                    AttributeTargets.Property, Inherited = false)]
    [ExcludeFromCodeCoverage]
    [DebuggerNonUserCode]
    internal sealed class DisallowNullAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Method, Inherited = false)]
    [ExcludeFromCodeCoverage]
    [DebuggerNonUserCode]
    internal sealed class DoesNotReturnAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Field |
                    AttributeTargets.Parameter |
                    AttributeTargets.Property |
                    AttributeTargets.ReturnValue, Inherited = false)]
    [ExcludeFromCodeCoverage]
    [DebuggerNonUserCode]
    internal sealed class MaybeNullAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Field |
                    AttributeTargets.Parameter |
                    AttributeTargets.Property |
                    AttributeTargets.ReturnValue, Inherited = false)]
    [ExcludeFromCodeCoverage]
    [DebuggerNonUserCode]
    internal sealed class NotNullAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Method |
                    AttributeTargets.Property, Inherited = false, AllowMultiple = true)]
    [ExcludeFromCodeCoverage]
    [DebuggerNonUserCode]
    internal sealed class MemberNotNullWhenAttribute : Attribute
    {
        /// <summary>
        /// The constructor arguments are not stored, because the compiler reads them from the
        /// attribute usage in metadata.
        /// </summary>
        public MemberNotNullWhenAttribute(bool returnValue, string member) { }
    }
}
