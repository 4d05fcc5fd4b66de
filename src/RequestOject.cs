using System;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Sellerix.Protocol.Client;
using Sellerix.Protocol.Http.RequestAndResponse;
using Sellerix.Protocol.RequestAndResponse;

namespace Sellerix.Protocol.Http.Client.CustomNetwork
{
    /// <summary>
    /// Pairs a response slot with a task source. TaskCompletionSource must be assigned before any
    /// callback fires.
    /// </summary>
    internal class RequestOject<TResponse, TErrorCode>
        where TResponse : BaseHttpResponse
        where TErrorCode : struct
    {
        public TResponse Response;
        public TaskCompletionSource<ResponseContainer<TResponse, TErrorCode>> TaskCompletionSource;

        private BaseHttpCallbacks BaseHttpCallbacks;

        public RequestOject()
        {
            // TrySetResult ignores a second completion, so a late success or fail callback after
            // the first one does nothing. A two-byte TErrorCode reinterprets the short's bits;
            // other sizes get the code's value through Enum.ToObject or Convert.ChangeType.
            BaseHttpCallbacks = new BaseHttpCallbacks(
                response => Response = (TResponse)response,
                (returnCode, debugMessage) =>
                    TaskCompletionSource.TrySetResult(new ResponseContainer<TResponse, TErrorCode>(
                        new ErrorContainer<TErrorCode>(
                            Unsafe.SizeOf<TErrorCode>() != sizeof(Int16) ? (TErrorCode)(typeof(TErrorCode).IsEnum ? Enum.ToObject(typeof(TErrorCode), returnCode) : Convert.ChangeType(returnCode, typeof(TErrorCode))) : Unsafe.As<Int16, TErrorCode>(ref returnCode),
                            debugMessage))),
                () => TaskCompletionSource.TrySetResult(new ResponseContainer<TResponse, TErrorCode>(Response)));
        }
    }
}
