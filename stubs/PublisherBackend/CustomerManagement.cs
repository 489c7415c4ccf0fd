// Stand-in for the back end's customer management and customer communications modules: customers and their
// emails kept in memory, the existence check, the email look-up and the balance-updated notification.
using System.Collections.Concurrent;
using Core.Exceptions;
using MediatR;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using PublisherBackend.BalanceCalculation;
using PublisherBackend.Model.Enums;

namespace PublisherBackend.CustomerManagement.Contracts
{
    public class InMemoryCustomers
    {
        private readonly ConcurrentDictionary<(Guid, string), string?> _emails = new();

        public void Add(Guid publisherId, string customerId, string? email = null) => _emails[(publisherId, customerId)] = email;

        public bool Exists(Guid publisherId, string customerId) => _emails.ContainsKey((publisherId, customerId));

        public string? GetEmail(Guid publisherId, string customerId) =>
            _emails.TryGetValue((publisherId, customerId), out var email) ? email : throw new NotFoundException();
    }

    public static class CheckCustomersExist
    {
        public sealed record Query(List<string> CustomerIds, Guid PublisherId) : IRequest<bool>;

        public class QueryHandler(InMemoryCustomers customers) : IRequestHandler<Query, bool>
        {
            public Task<bool> Handle(Query request, CancellationToken cancellationToken) =>
                Task.FromResult(request.CustomerIds.All(x => customers.Exists(request.PublisherId, x)));
        }
    }
}

namespace PublisherBackend.CustomerManagement.Contracts.Balance.GenerateBalanceUpdatedEvent
{
    public sealed record Command(Guid PublisherId, string CustomerId, string Currency) : IRequest;

    public class CommandHandler(ICustomerBalanceCalculator calculator, ILogger<CommandHandler> logger) : AsyncRequestHandler<Command>
    {
        protected override async Task Handle(Command request, CancellationToken cancellationToken)
        {
            var balance = await calculator.GetCustomerBalance(request.CustomerId, request.PublisherId, true);
            logger.LogInformation("Balance of customer {CustomerId} in {Currency} updated: {Amount}",
                request.CustomerId, request.Currency, balance.GetValueOrDefault(request.Currency));
        }
    }
}

namespace PublisherBackend.CustomerCommunications.Contracts
{
    public class DefEmail
    {
        public string? Email { get; set; }
    }
}

namespace PublisherBackend.CustomerCommunications.Contracts.Get
{
    using PublisherBackend.CustomerManagement.Contracts;

    public sealed record Query(string CustomerId, Guid PublisherId, CustomerCommunicationType Type, string? Channel, bool OnlyConfirmed)
        : IRequest<Result>;

    public sealed record Result(string Value);

    public class QueryHandler(InMemoryCustomers customers) : IRequestHandler<Query, Result>
    {
        public Task<Result> Handle(Query request, CancellationToken cancellationToken) =>
            Task.FromResult(new Result(JsonConvert.SerializeObject(new DefEmail { Email = customers.GetEmail(request.PublisherId, request.CustomerId) })));
    }
}
