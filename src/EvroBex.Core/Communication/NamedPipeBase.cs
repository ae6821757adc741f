using System;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;
using Nito.AsyncEx;
using Serilog;
using Serilog.Events;
using EvroBex.Contracts;

namespace EvroBex.Core.Communication
{
    public abstract class NamedPipeBase<TMessageType> : IConnection<TMessageType> where TMessageType : Enum
    {
        protected readonly string name;
        protected readonly ILogger logger;
        protected readonly IMessageFactory messageFactory;
        protected PipeStream pipe;
        private readonly AsyncLock sendLock = new AsyncLock();
        private readonly CommunicationMessageAwaitManager<TMessageType> awaiterManager = new CommunicationMessageAwaitManager<TMessageType>();
        
        protected NamedPipeBase(string name, ILogger logger, IMessageFactory messageFactory)
        {
            this.name = name;
            this.logger = logger;
            this.messageFactory = messageFactory;
        }

        /// <summary>
        /// Initilize pipe
        /// </summary>
        public abstract bool Initialize();

        public event EventHandler Connected;
        public event EventHandler Disconnected;
        public event EventHandler<MessageBase<TMessageType>> MessageReceived;
        
        /// <summary>
        /// Loop for read messages from pipe
        /// </summary>
        protected async void ReadLoop()
        {
          
            try
            {
                byte[] headerBuffer = new byte[30];
                while (pipe != null && await pipe.ReadAtLeastAsync(headerBuffer, 30, false) == 30)
                {
                    var header = MessageHeader.FromByteArray(headerBuffer);
                    var read = 0;
                    var contentBuffer = new byte[header.ContentLength];
                    while (read < header.ContentLength)
                    {
                        var left = header.ContentLength - read;
                        var moved = await pipe.ReadAsync(contentBuffer, read, left);
                        if (moved == 0)
                            throw new EndOfStreamException();
                        read += moved;
                    }

                    var message = messageFactory.CreateMessage<TMessageType>(header, contentBuffer);
                    logger.Verbose("Message {messageId} of type {messageType} received.", message.MessageId,
                        message.Type);
                    if (!awaiterManager.Release(message, CancellationToken.None))
                        MessageReceived?.Invoke(this, message);
                }

                logger.Warning("client disconnected from named pipe {name}", name);
                Disconnected?.Invoke(this, EventArgs.Empty);
            }
            catch(ObjectDisposedException oe)
            {
                logger.Warning("client disconnected from named pipe {name}", name);
                Disconnected?.Invoke(this, EventArgs.Empty);
            }
            catch (Exception e)
            {
                logger.Warning(e, "can't read message from named pipe {name}", name);
                Disconnected?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Create and send message throught pipe.
        /// </summary>
        /// <param name="type">Message type</param>
        /// <param name="payload">Message payload</param>
        /// <param name="answerTo">Reference to original message, if it's an answer</param>
        public async Task SendMessage(TMessageType type, object payload, Guid? answerTo = null)
        {
            var message = messageFactory.CreateMessage(type, payload, answerTo);
            await SendMessage(message);
        }
        
        /// <summary>
        /// Create and send message throught pipe safe without exceptions
        /// </summary>
        /// <param name="type">Message type</param>
        /// <param name="payload">Message payload</param>
        /// <param name="answerTo">Reference to original message, if it's an answer</param>
        public async Task SendMessageSafe(TMessageType type, object payload, Guid? answerTo = null)
        {
            try
            {
                await SendMessage(type, payload, answerTo);
            }
            catch (Exception e)
            {
                logger.Verbose(e, "Failed to send message to name pipe {messageType} {@message}", type, payload);
            }
        }

        public async Task SendMessage(MessageBase<TMessageType> message)
        {
            using (await sendLock.LockAsync())
            {
                await message.WriteTo(pipe);
                await pipe.FlushAsync();
            }
        }

        /// <summary>
        /// Create simple and send message throught pipe and wait answer.
        /// </summary>
        /// <param name="type">Message type</param>
        /// <param name="payload">Message payload</param>
        /// <param name="answerTo">Reference to original message, if it's an answer</param>
        /// <param name="awaitTimeout">Custom timeout to await message (Default = 10)</param>

        public async Task<MessageBase<TMessageType>> SendMessageAndWaitResponse(TMessageType type, object payload, Guid? answerTo = null, TimeSpan? awaitTimeout = null)
        {
            var message = messageFactory.CreateMessage(type, payload, answerTo);
            
            var awaiter = await awaiterManager.RegisterMessage(message, awaitTimeout);
            await SendMessage(message);
            var answer = await awaiter.WaitResponse();
            logger.Debug("got message {@message}", answer);
            return answer;
        }

        /// <summary>
        /// Create simple and send message throught pipe and wait answer and parse it in payload.
        /// </summary>
        /// <param name="type">Message type</param>
        /// <param name="payload">Message payload</param>
        /// <param name="answerTo">Reference to original message, if it's an answer</param>
        /// <param name="awaitTimeout">Custom timeout to await message (Default = 10)</param>
        /// <typeparam name="T">Type of payload</typeparam>
        public async Task<T> SendMessageAndWaitResponse<T>(TMessageType type, object payload, Guid? answerTo = null, TimeSpan? awaitTimeout = null)
        {
            var answer = await SendMessageAndWaitResponse(type, payload, answerTo, awaitTimeout);
            return answer.To<T>();
        }
        
        /// <summary>
        /// Safe event invoke Connected to anyone
        /// </summary>
        protected void OnConnected()
        {
            Connected?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Safe event invoke Disconnected to anyone
        /// </summary>
        protected void OnDisconnected()
        {
            Disconnected?.Invoke(this, EventArgs.Empty);
        }
    }
}
