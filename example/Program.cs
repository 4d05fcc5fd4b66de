/*
 * Runs the library end to end against in-memory stubs. It registers an Add handler on a
 * StubBackEnd, builds a CustomNetwork over it with a StubEventBinding, and sends one sum through
 * callbacks. It then sends two more through SendRequestAsync, the second with an empty list that
 * the back end refuses. Last, it subscribes to Notice, pushes an event, unsubscribes, pushes again
 * and prints how many handlers the second push reached.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Sellerix.Protocol.BaseNetwork;
using Sellerix.Protocol.Client;
using Sellerix.Protocol.CustomOperations;
using Sellerix.Protocol.Http.Client.CustomNetwork;
using Sellerix.Protocol.Http.Operations;
using Sellerix.Protocol.Http.RequestAndResponse;
using Sellerix.Types.Interfaces;
using Stubs;

namespace Example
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
        public int Sum { get; }

        public AddResponse(int sum)
        {
            Sum = sum;
        }
    }

    public enum OperationCode
    {
        Add = 1,
    }

    public enum ErrorCode
    {
        EmptyList = 1,
    }

    public class Session : ISessionPersistence
    {
    }

    public class ChangedDTO : IBaseDTO
    {
    }

    public class Operations
    {
        /// <summary>
        /// Convert.ToInt32 stores code 1 on the operation, and StubBackEnd.Send looks up handlers
        /// by that number, so it must match the key given to Register.
        /// </summary>
        public BaseHttpOperation<AddRequest, AddResponse, OperationCode, ErrorCode, Session> Add { get; } = new(OperationCode.Add);
    }

    public class Events
    {
        public EventItem<string> Notice { get; } = new();
    }

    public static class Program
    {
        public static async Task Main(string[] args)
        {
            // Each argument goes through int.Parse, so a non-numeric one throws FormatException;
            // with no arguments the list 2, 3, 4 sums to 9.
            var numbers = args.Length > 0 ? args.Select(int.Parse).ToArray() : new[] { 2, 3, 4 };

            var backEnd = new StubBackEnd<Session>();
            // An empty list is refused with OperationException<short> code 1, which the network
            // reports as ErrorCode.EmptyList.
            backEnd.Register<AddRequest, AddResponse>((int)OperationCode.Add, request => request.Numbers.Length == 0
                ? throw new OperationException<short>("no numbers to add", (short)ErrorCode.EmptyList, null)
                : new AddResponse(request.Numbers.Sum()));
            var events = new Events();
            var binding = new StubEventBinding<ChangedDTO>();
            var network = new CustomNetwork<Operations, Events, ChangedDTO, Session, OperationCode, ErrorCode>(
                new Session(), new Operations(), events, new NetworkListener(), binding, backEnd);

            // SendRequest reports only through callbacks, and NetworkingModule runs the fail
            // callback instead of the success one on a refusal, so each path completes this source
            // once and Main can await it.
            var done = new TaskCompletionSource();
            network.SendRequest(o => o.Add, new AddRequest(numbers),
                response => Console.WriteLine($"SendRequest: sum = {response.Sum}"),
                (code, message) =>
                {
                    Console.WriteLine($"SendRequest: error {code}: {message}");
                    done.SetResult();
                },
                () => done.SetResult());
            await done.Task;

            static string Describe(AddResponse response) => $"sum = {response.Sum}";
            static string DescribeError(ErrorCode code, string? message) => $"error {code} ({(int)code}): {message}";
            Console.WriteLine($"SendRequestAsync: {await network.SendRequestAsync(o => o.Add, new AddRequest(numbers)).Match(Describe, DescribeError)}");
            // With no numbers the back end refuses, so this prints the DescribeError text, e.g.
            // error EmptyList (1): no numbers to add.
            Console.WriteLine($"SendRequestAsync, empty list: {await network.SendRequestAsync(o => o.Add, new AddRequest()).Match(Describe, DescribeError)}");

            var reached = 0;
            Sellerix.Protocol.Client.EventHandler<string> onNotice = notice =>
            {
                reached++;
                Console.WriteLine($"event: {notice}");
            };
            network.SubscribeEvent(e => e.Notice, onNotice);
            binding.Push(events.Notice, "prices updated");
            // The count is reset after the first push so that the line printed below covers only
            // the push made after unsubscribing.
            reached = 0;
            network.UnsubscribeEvent(e => e.Notice, onNotice);
            binding.Push(events.Notice, "stock updated");
            Console.WriteLine($"event after UnsubscribeEvent reached {reached} handlers");
        }
    }
}
