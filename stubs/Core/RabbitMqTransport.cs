// Stand-in for the maker's Core library (Core.RabbitMqTransport): publishes each message as JSON on a durable
// RabbitMQ queue named after the message type's full name, through RabbitMQ.Client.
using System.Text;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using RabbitMQ.Client;

namespace Core.RabbitMqTransport;

public interface IBusPublisher<in T>
{
    Task Publish(T message);
}

public class RabbitMqBusPublisher<T>(IConfiguration configuration) : IBusPublisher<T>
{
    public async Task Publish(T message)
    {
        var factory = new ConnectionFactory
        {
            Uri = new Uri(configuration.GetConnectionString("RabbitMq") ?? "amqp://guest:guest@localhost:5672/")
        };
        await using var connection = await factory.CreateConnectionAsync();
        await using var channel = await connection.CreateChannelAsync();
        var queue = typeof(T).FullName!;
        await channel.QueueDeclareAsync(queue, durable: true, exclusive: false, autoDelete: false);
        await channel.BasicPublishAsync(string.Empty, queue, true, new BasicProperties { Persistent = true },
            Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(message)));
    }
}
