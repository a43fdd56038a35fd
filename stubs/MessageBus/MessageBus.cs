// Stand-in for the message bus library: the members TagTool calls, over a RabbitMQ broker through RabbitMQ.Client.
using System;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Threading;
using RabbitMQ.Client;

namespace NationalInstruments.Skyline.Interfaces
{
    /// <summary>
    /// an answer that may carry an error
    /// </summary>
    public interface IHasError
    {
        bool HasError { get; }

        string Error { get; }
    }
}

namespace NationalInstruments.Skyline.MessageBus
{
    /// <summary>
    /// start and end of the bus library; the broker client needs nothing set up or torn down
    /// </summary>
    public static class SystemControl
    {
        public static void Initialize()
        {
        }

        public static void Shutdown()
        {
        }
    }

    /// <summary>
    /// where the broker is and how to sign in, the broker's default account on this machine unless set
    /// </summary>
    public class AmqpConfiguration
    {
        public string Host { get; set; } = "localhost";

        public int Port { get; set; } = 5672;

        public string User { get; set; } = "guest";

        public string Password { get; set; } = "guest";
    }

    /// <summary>
    /// reads named configurations, each from the file ~/.config/amqp/&lt;id&gt;.json
    /// </summary>
    public static class AmqpConfigurationManager
    {
        public static AmqpConfiguration GetConfiguration(string id, bool throwIfMissing)
        {
            string file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "amqp", id + ".json");
            if (File.Exists(file) == false)
            {
                if (throwIfMissing)
                {
                    throw new FileNotFoundException("No AMQP configuration '" + id + "': " + file + " not found", file);
                }

                return null;
            }

            return JsonSerializer.Deserialize<AmqpConfiguration>(File.ReadAllText(file));
        }
    }

    /// <summary>
    /// an open connection to the broker that a configuration names
    /// </summary>
    public sealed class AmqpConnectionManager : IDisposable
    {
        public AmqpConnectionManager(AmqpConfiguration configuration, string name = null)
        {
            var factory = new ConnectionFactory()
            {
                HostName = configuration.Host,
                Port = configuration.Port,
                UserName = configuration.User,
                Password = configuration.Password,
                ClientProvidedName = name
            };
            Connection = factory.CreateConnection();
        }

        public IConnection Connection { get; }

        public void Dispose()
        {
            Connection.Dispose();
        }
    }

    public class MessageServiceBuilder
    {
        public MessageServiceBuilder(string name)
        {
            Name = name;
        }

        public string Name { get; }

        public AmqpConnectionManager ConnectionManager { get; set; }
    }

    /// <summary>
    /// a message for the tag service that it answers with a <see cref="GenericMessage"/>
    /// </summary>
    public abstract class RoutedMessage
    {
        public string Workspace { get; set; }
    }

    /// <summary>
    /// a request for the tag service that it answers with a <see cref="GenericResponse"/>
    /// </summary>
    public abstract class RequestMessage
    {
        public string Workspace { get; set; }
    }

    public class GenericMessage : Interfaces.IHasError
    {
        public bool HasError { get; set; }

        public string Error { get; set; }
    }

    public class GenericResponse : GenericMessage
    {
        /// <summary>
        /// the response as JSON, read by the To...Response() conversions
        /// </summary>
        public string Body { get; set; }
    }

    /// <summary>
    /// sends messages to the tag service's queue and waits for their answers on a queue of its own
    /// </summary>
    public sealed class MessageService : IDisposable
    {
        public const string TagServiceQueue = "TagService";

        static readonly TimeSpan ReplyTimeout = TimeSpan.FromSeconds(10);

        readonly AmqpConnectionManager _ownConnectionManager;
        readonly IModel _channel;
        readonly string _replyQueue;

        public MessageService(string name)
            : this(new MessageServiceBuilder(name))
        {
        }

        public MessageService(MessageServiceBuilder builder)
        {
            var connectionManager = builder.ConnectionManager;
            if (connectionManager == null)
            {
                connectionManager = _ownConnectionManager = new AmqpConnectionManager(new AmqpConfiguration(), builder.Name);
            }

            _channel = connectionManager.Connection.CreateModel();
            _replyQueue = _channel.QueueDeclare().QueueName;
        }

        public GenericMessage PublishSynchronousMessage(RoutedMessage message)
        {
            return Publish<GenericMessage>(message);
        }

        public GenericResponse PublishSynchronousMessage(RequestMessage message)
        {
            return Publish<GenericResponse>(message);
        }

        public void Dispose()
        {
            _channel.Dispose();
            _ownConnectionManager?.Dispose();
        }

        /// <summary>
        /// the answer, or null when none comes in time
        /// </summary>
        T Publish<T>(object message)
            where T : GenericMessage
        {
            var properties = _channel.CreateBasicProperties();
            properties.Type = message.GetType().Name;
            properties.ReplyTo = _replyQueue;
            properties.CorrelationId = Guid.NewGuid().ToString();
            _channel.BasicPublish(string.Empty, TagServiceQueue, properties, JsonSerializer.SerializeToUtf8Bytes(message, message.GetType()));

            for (var waited = Stopwatch.StartNew(); waited.Elapsed < ReplyTimeout; Thread.Sleep(10))
            {
                var reply = _channel.BasicGet(_replyQueue, true);
                if (reply != null && reply.BasicProperties.CorrelationId == properties.CorrelationId)
                {
                    return JsonSerializer.Deserialize<T>(reply.Body.Span);
                }
            }

            return null;
        }
    }
}
