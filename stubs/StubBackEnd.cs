// Stand-in for an app's back end: the operation client that an app hands to CustomNetwork. It
// answers each operation with the handler registered for the operation's code, in memory.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Sellerix.Protocol.Http.Interfaces;
using Sellerix.Protocol.Http.RequestAndResponse;

namespace Stubs
{
    public class StubBackEnd<TSessionPersistence> : IBaseHttpOperationClient<TSessionPersistence>
    {
        private readonly Dictionary<int, Func<BaseHttpRequest, BaseHttpResponse>> _handlers = new();

        /// <summary>
        /// How long the back end takes to answer.
        /// </summary>
        public TimeSpan Latency { get; set; }

        /// <summary>
        /// The handler computes the answer from the request; it throws OperationException&lt;short&gt;
        /// for a request that it refuses.
        /// </summary>
        public void Register<TRequest, TResponse>(int operationCode, Func<TRequest, TResponse> handler)
            where TRequest : BaseHttpRequest where TResponse : BaseHttpResponse
        {
            _handlers[operationCode] = request => handler((TRequest)request);
        }

        public async Task<BaseHttpResponse> Send(IBaseHttpOperation operation, BaseHttpRequest request, TSessionPersistence session)
        {
            await Task.Yield();
            await Task.Delay(Latency);
            return _handlers[operation.Code](request);
        }
    }
}
