/*
 * Tests CustomNetwork against an in-memory StubBackEnd and StubEventBinding shared by all networks
 * a test creates. The constructor registers one Add handler: it first throws any failure queued in
 * _failures, then refuses an empty list with code 7, and otherwise returns the sum. Create builds
 * a network with a short-backed or int-backed error enum, and Send awaits SendRequestAsync under a
 * ten-second limit. The tests cover callbacks, result containers, error-handler decisions, request
 * rewriting in ProcessOperation, event subscription, Match and AsException, and the
 * NetworkingModule timeout.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Sellerix.Protocol.BaseNetwork;
using Sellerix.Protocol.Client;
using Sellerix.Protocol.Client.Interfaces;
using Sellerix.Protocol.CustomOperations;
using Sellerix.Protocol.Http.Client.CustomNetwork;
using Sellerix.Protocol.Http.Client.RequestRunner.Models;
using Sellerix.Protocol.Http.Operations;
using Sellerix.Protocol.Http.RequestAndResponse;
using Sellerix.Protocol.RequestAndResponse;
using Sellerix.Types.Interfaces;
using Stubs;
using Xunit;

namespace Tests
{
    public class AddRequest : BaseHttpRequest
    {
        public int[] Numbers { get; }

        public AddRequest(params int[] numbers)
        {
            Numbers = numbers;
        }
    }

    public class AddResponse : BaseHttpResponse
    {
        public int Sum { get; set; }
    }

    /// <summary>
    /// Add is 3, so the back end key is 3 and an unreachable back end reports 3 to onFail.
    /// </summary>
    public enum OperationCode { Add = 3 }

    /// <summary>
    /// ErrorCode and IntErrorCode share value 7 over different underlying types, so the test can
    /// check that back end code 7 maps to either one.
    /// </summary>
    public enum ErrorCode : short { Empty = 7 }

    public enum IntErrorCode { Empty = 7 }

    public class Session : ISessionPersistence { }

    public class ChangedDTO : IBaseDTO { }

    /// <summary>
    /// Operations is generic over the error enum so that the same Add operation can be built for
    /// either error type.
    /// </summary>
    public class Operations<TErrorCode> where TErrorCode : struct, Enum
    {
        public BaseHttpOperation<AddRequest, AddResponse, OperationCode, TErrorCode, Session> Add { get; } = new(OperationCode.Add);
    }

    public class Events
    {
        public EventItem<string> Changed { get; } = new();
    }

    /// <summary>
    /// Answers every kind of failure with the same result.
    /// </summary>
    public class ErrorHandler : IRequestSendErrorHandler
    {
        /// <summary>
        /// The same result is returned whichever Handle overload the network calls.
        /// </summary>
        private readonly ErrorHandleResult _result;

        public ErrorHandler(ErrorHandleResult result)
        {
            _result = result;
        }

        public Task<ErrorHandleResult> Handle(IBaseOperation operation, IBaseRequest request, SendResult sendResult) => Task.FromResult(_result);
        public Task<ErrorHandleResult> Handle(IBaseOperation operation, IBaseRequest request, Exception exception) => Task.FromResult(_result);
        public Task<ErrorHandleResult> Handle(IBaseOperation operation, IBaseRequest request, short errorCode, string debugMessage) => Task.FromResult(_result);
    }

    /// <summary>
    /// Adds 10 to every list before it is sent.
    /// </summary>
    public class AddingTenNetwork : CustomNetwork<Operations<ErrorCode>, Events, ChangedDTO, Session, OperationCode, ErrorCode>
    {
        public AddingTenNetwork(StubBackEnd<Session> backEnd)
            : base(new Session(), new Operations<ErrorCode>(), new Events(), new NetworkListener(), new StubEventBinding<ChangedDTO>(), backEnd)
        {
        }

        /// <summary>
        /// The request is passed by ref, so assigning it replaces what is sent. The double cast
        /// through BaseHttpRequest is needed because TRequest is only known as a type parameter.
        /// For example, 2, 3 is sent as 2, 3, 10.
        /// </summary>
        protected override void ProcessOperation<TRequest, TResponse>(ref BaseHttpOperation<TRequest, TResponse, OperationCode, ErrorCode, Session> operation, ref TRequest request, ref BaseHttpCallbacks callbacks)
        {
            var numbers = ((AddRequest)(BaseHttpRequest)request).Numbers;
            request = (TRequest)(BaseHttpRequest)new AddRequest(numbers.Append(10).ToArray());
        }
    }

    public class CustomNetworkTests
    {
        /// <summary>
        /// This limit makes a network that never completes fail the test instead of blocking it.
        /// </summary>
        private static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);

        private readonly StubBackEnd<Session> _backEnd = new();
        private readonly StubEventBinding<ChangedDTO> _binding = new();
        private readonly Events _events = new();
        /// <summary>
        /// Thrown by the back end, one a request, before it answers.
        /// </summary>
        private readonly Queue<Exception> _failures = new();

        public CustomNetworkTests()
        {
            _backEnd.Register<AddRequest, AddResponse>((int)OperationCode.Add, request =>
            {
                // A queued failure is dequeued before the empty check, so it hits exactly one
                // attempt, and a resend finds the queue empty and succeeds.
                if (_failures.TryDequeue(out var failure))
                    throw failure;
                if (request.Numbers.Length == 0)
                    throw new OperationException<short>("empty list", 7, null);

                return new AddResponse { Sum = request.Numbers.Sum() };
            });
        }

        private CustomNetwork<Operations<TErrorCode>, Events, ChangedDTO, Session, OperationCode, TErrorCode> Create<TErrorCode>()
            where TErrorCode : struct, Enum
        {
            // Sharing _events and _binding lets a test push events on the same items that the
            // network subscribed to.
            return new(new Session(), new Operations<TErrorCode>(), _events, new NetworkListener(), _binding, _backEnd);
        }

        private static Task<ResponseContainer<AddResponse, TErrorCode>> Send<TErrorCode>(CustomNetwork<Operations<TErrorCode>, Events, ChangedDTO, Session, OperationCode, TErrorCode> network, params int[] numbers)
            where TErrorCode : struct, Enum
        {
            // WaitAsync throws TimeoutException if the network has not answered within Wait.
            return network.SendRequestAsync(o => o.Add, new AddRequest(numbers)).WaitAsync(Wait);
        }

        [Fact]
        public async Task SendRequestRunsCallbacks()
        {
            var network = Create<ErrorCode>();
            var steps = new List<string>();
            var done = new TaskCompletionSource();
            network.SendRequest(o => o.Add, new AddRequest(2, 3), response => steps.Add($"sum {response.Sum}"), (code, message) => steps.Add("fail"), () =>
            {
                steps.Add("success");
                done.SetResult();
            });
            await done.Task.WaitAsync(Wait);
            // The response callback runs before the success callback, and the fail callback never
            // runs on success.
            Assert.Equal(new[] { "sum 5", "success" }, steps);

            var failed = new TaskCompletionSource<(short, string)>();
            // Only onFail is passed, so the other callbacks are optional.
            network.SendRequest(o => o.Add, new AddRequest(), onFail: (code, message) => failed.SetResult((code, message)));
            Assert.Equal(((short)7, "empty list"), await failed.Task.WaitAsync(Wait));

            var unsent = new TaskCompletionSource<short>();
            // With the back end unreachable, SendRequest still calls onFail, and the code it
            // passes is the operation code 3, not an error code.
            _failures.Enqueue(new HttpRequestException("unreachable"));
            network.SendRequest(o => o.Add, new AddRequest(1), onFail: (code, message) => unsent.SetResult(code));
            Assert.Equal((short)OperationCode.Add, await unsent.Task.WaitAsync(Wait));

            // Both bad inputs throw synchronously from SendRequest: a null request gives
            // ArgumentNullException, and a selector returning null gives
            // InvalidOperationException.
            Assert.Throws<ArgumentNullException>(() => network.SendRequest(o => o.Add, (AddRequest)null!));
            Assert.Throws<InvalidOperationException>(() => network.SendRequest<AddRequest, AddResponse>(o => null!, new AddRequest(1)));
        }

        [Fact]
        public async Task SendRequestAsyncCompletesWithResponseOrError()
        {
            var network = Create<ErrorCode>();
            var result = await Send(network, 2, 3);
            Assert.True(result.Success);
            Assert.Equal(5, result.Response!.Sum);

            // An empty list is refused, so the container holds ErrorCode.Empty and the back end's
            // message instead of a response.
            var refused = await Send(network);
            Assert.False(refused.Success);
            Assert.Equal((ErrorCode.Empty, "empty list"), (refused.Error.ErrorCode, refused.Error.DebugMessage));
            // Code 7 maps equally to an int-backed enum.
            Assert.Equal(IntErrorCode.Empty, (await Send(Create<IntErrorCode>())).Error.ErrorCode);
        }

        [Fact]
        public async Task RequestErrorHandlerDecidesOnFailures()
        {
            var network = Create<ErrorCode>();
            // With NeedResend, the refusal busy (code 9) and then an HttpRequestException each
            // lead to a second attempt, which finds no queued failure and returns 5.
            network.RequestErrorHandler = new ErrorHandler(ErrorHandleResult.NeedResend);
            _failures.Enqueue(new OperationException<short>("busy", 9, null));
            Assert.Equal(5, (await Send(network, 2, 3)).Response!.Sum);
            _failures.Enqueue(new HttpRequestException("unreachable"));
            Assert.Equal(5, (await Send(network, 2, 3)).Response!.Sum);

            // With Unhandled, a network error surfaces as RequestSendUnsuccessfulException
            // carrying operation code 3 and NetworkError.
            network.RequestErrorHandler = new ErrorHandler(ErrorHandleResult.Unhandled);
            _failures.Enqueue(new HttpRequestException("unreachable"));
            var unsent = await Assert.ThrowsAsync<RequestSendUnsuccessfulException>(() => Send(network, 2, 3));
            Assert.Equal(((short)OperationCode.Add, SendResult.NetworkError), (unsent.Code, unsent.SendResult));

            // An exception that is neither a refusal nor a network error reaches the caller as the
            // same instance when the handler leaves it unhandled.
            var broken = new FormatException("broken");
            _failures.Enqueue(broken);
            Assert.Same(broken, await Assert.ThrowsAsync<FormatException>(() => Send(network, 2, 3)));

            // A value outside the defined ErrorHandleResult members makes the network throw
            // InvalidOperationException.
            network.RequestErrorHandler = new ErrorHandler((ErrorHandleResult)42);
            _failures.Enqueue(broken);
            await Assert.ThrowsAsync<InvalidOperationException>(() => Send(network, 2, 3));
        }

        [Fact]
        public async Task ProcessOperationReplacesTheRequest()
        {
            // AddingTenNetwork appends 10 to 2, 3, so the back end sums 15.
            var result = await new AddingTenNetwork(_backEnd).SendRequestAsync(o => o.Add, new AddRequest(2, 3)).WaitAsync(Wait);
            Assert.Equal(15, result.Response!.Sum);
        }

        [Fact]
        public void SubscribedHandlerGetsPushedEvents()
        {
            var network = Create<ErrorCode>();
            var received = new List<string>();
            // The method group received.Add becomes the handler, so the list records every event
            // that reaches it.
            Sellerix.Protocol.Client.EventHandler<string> handler = received.Add;
            network.SubscribeEvent(e => e.Changed, handler);
            _binding.Push(_events.Changed, "first");
            network.UnsubscribeEvent(e => e.Changed, handler);
            _binding.Push(_events.Changed, "second");
            Assert.Equal(new[] { "first" }, received);
        }

        [Fact]
        public async Task MatchAndAsExceptionTakeTheRightBranch()
        {
            var network = Create<ErrorCode>();
            static string Describe(AddResponse response) => $"sum {response.Sum}";
            static string DescribeError(ErrorCode code, string? message) => $"{code}: {message}";
            Assert.Equal("sum 5", (await Send(network, 2, 3)).Match(Describe, DescribeError));
            Assert.Equal("Empty: empty list", (await Send(network)).Match(Describe, DescribeError));
            // Match also works on the pending task, without awaiting the container first.
            Assert.Equal("sum 9", await network.SendRequestAsync(o => o.Add, new AddRequest(4, 5)).Match(Describe, DescribeError).WaitAsync(Wait));
            Assert.Equal("Empty: empty list", await network.SendRequestAsync(o => o.Add, new AddRequest()).Match(Describe, DescribeError).WaitAsync(Wait));

            // AsException carries the back end message and the mapped error code.
            var refused = (await Send(network)).Error.AsException();
            Assert.Equal(("empty list", ErrorCode.Empty), (refused.Message, refused.ErrorCode));
            // When the message is null, the exception message is the enum name.
            Assert.Equal("Empty", new ErrorContainer<ErrorCode>(ErrorCode.Empty, null).AsException().Message);
        }

        [Fact]
        public async Task NetworkingModuleTimesOut()
        {
            // A 2-second latency against a 50 ms timeout makes Task.WhenAny finish on the delay
            // first, so the result is Timeout; the callbacks are null, so none run.
            _backEnd.Latency = TimeSpan.FromSeconds(2);
            var info = new RequestInfo<Session>(new Operations<ErrorCode>().Add, new AddRequest(1), new BaseHttpCallbacks(null, null, null), _backEnd, new Session());
            Assert.Equal(SendResult.Timeout, await new NetworkListener().NetworkingModule.SendRequest(info, 50));
        }
    }
}
