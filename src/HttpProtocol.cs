using System;
using System.Threading.Tasks;
using Sellerix.Protocol.Client;
using Sellerix.Protocol.Client.Interfaces;
using Sellerix.Protocol.Http.Interfaces;
using Sellerix.Protocol.Http.RequestAndResponse;
using Sellerix.Protocol.RequestAndResponse;

namespace Sellerix.Protocol.Http.RequestAndResponse
{
    public abstract class BaseHttpRequest : IBaseRequest
    {
    }

    public abstract class BaseHttpResponse : IBaseResponse
    {
    }

    /// <summary>
    /// The callbacks of one request, run by the networking module when the operation client answers.
    /// </summary>
    public class BaseHttpCallbacks
    {
        public OperationResponseHandler? OnProcessResponse { get; }
        public FailHandler? OnFail { get; }
        public SuccessHandler? OnSuccess { get; }

        public BaseHttpCallbacks(OperationResponseHandler? onProcessResponse, FailHandler? onFail, SuccessHandler? onSuccess)
        {
            OnProcessResponse = onProcessResponse;
            OnFail = onFail;
            OnSuccess = onSuccess;
        }
    }
}

namespace Sellerix.Protocol.Http.Interfaces
{
    public interface IBaseHttpOperation : IBaseOperation
    {
    }

    /// <summary>
    /// The app's link to its back end. Send answers with the response, throws
    /// OperationException&lt;short&gt; (error code and debug message) when the back end refuses the
    /// operation, and HttpRequestException when the back end cannot be reached.
    /// </summary>
    public interface IBaseHttpOperationClient<TSessionPersistence>
    {
        Task<BaseHttpResponse> Send(IBaseHttpOperation operation, BaseHttpRequest request, TSessionPersistence session);
    }
}

namespace Sellerix.Protocol.Http.Operations
{
    public class BaseHttpOperation<TRequest, TResponse, TOperationCode, TErrorCode, TSessionPersistence> : IBaseHttpOperation
        where TRequest : BaseHttpRequest where TResponse : BaseHttpResponse
        where TSessionPersistence : ISessionPersistence where TOperationCode : struct, Enum where TErrorCode : struct, Enum
    {
        /// <summary>
        /// The operation code's enum value as a number.
        /// </summary>
        public int Code { get; }

        public BaseHttpOperation(TOperationCode operationCode)
        {
            Code = Convert.ToInt32(operationCode);
        }
    }
}
