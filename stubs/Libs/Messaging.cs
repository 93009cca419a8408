// Stand-in for the maker's message broker client: JSON over HTTP to the Omnia server stand-in's
// queues (stubs/OmniaServer).
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading;
using Braroro.Elvovia.TC.Libs.Abstractions.Logging;
using Braroro.Elvovia.TC.Libs.Messaging;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Braroro.Elvovia.TC.Libs.Messaging
{
    public class MessageEventArgs : EventArgs
    {
        public MessageEventArgs(string queue, string message)
        {
            Queue = queue;
            Message = message;
        }

        public string Queue { get; }

        /// <summary>
        /// The message as JSON.
        /// </summary>
        public string Message { get; }
    }

    public interface IMessageBroker : IDisposable
    {
        string Name { get; set; }

        event EventHandler<MessageEventArgs> MessageReceived;

        void Connect();

        void Subscribe(string queue);

        /// <summary>
        /// Sends the message as JSON; false when it was not taken.
        /// </summary>
        bool Send(string queue, object message);
    }
}

namespace Braroro.Elvovia.TC.Libs.PubSub
{
    /// <summary>
    /// Sends with POST {Endpoint}queues/{name}; each subscription polls GET {Endpoint}queues/{name}
    /// every second, which returns and removes the waiting messages as a JSON array.
    /// </summary>
    public class HttpMessageBroker : IMessageBroker
    {
        private readonly Uri endpoint;
        private readonly List<Timer> polls = new List<Timer>();
        private HttpClient client;
        private bool pollFailing;

        public HttpMessageBroker(IConfiguration configuration)
        {
            endpoint = new Uri(configuration["MessageBroker:Endpoint"]);
        }

        public string Name { get; set; }

        public event EventHandler<MessageEventArgs> MessageReceived;

        public void Connect()
        {
            client = new HttpClient { BaseAddress = endpoint };
        }

        public void Subscribe(string queue)
        {
            lock (polls)
                polls.Add(new Timer(_ => Poll(queue), null, 0, 1000));
        }

        public bool Send(string queue, object message)
        {
            try
            {
                var content = new StringContent(JsonConvert.SerializeObject(message), Encoding.UTF8, "application/json");
                return client.PostAsync("queues/" + queue, content).Result.IsSuccessStatusCode;
            }
            catch (Exception e)
            {
                Logger.Warn($"{Name} cannot send to {queue}: {e.GetBaseException().Message}");
                return false;
            }
        }

        private void Poll(string queue)
        {
            try
            {
                foreach (var message in JArray.Parse(client.GetStringAsync("queues/" + queue).Result))
                    MessageReceived?.Invoke(this, new MessageEventArgs(queue, message.ToString(Formatting.None)));
                pollFailing = false;
            }
            catch (Exception e)
            {
                // Logged once until a poll succeeds again.
                if (!pollFailing)
                    Logger.Warn($"{Name} cannot poll {queue}: {e.GetBaseException().Message}");
                pollFailing = true;
            }
        }

        public void Dispose()
        {
            lock (polls)
                polls.ForEach(t => t.Dispose());
            client?.Dispose();
        }
    }
}
