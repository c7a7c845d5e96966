/*
 * Stand-in for the AgentModel library's agent: it runs the handler registered for a message's type,
 * inline and without a lock, and hands a handler's exception to its error handler. An ask gives the
 * handler's reply back to the caller. Written from the data layer's calls alone.
 */
using AgentModel.Contract;

namespace AgentModel.Implementations;

public abstract class BaseReplyAgent : IAgent
{
    private readonly IAgent<Exception> _errorHandler;
    /// <summary>
    /// One handler a message type; registering a type again replaces its handler.
    /// </summary>
    private readonly Dictionary<Type, Func<object, Task<object?>>> _handlers = new();

    /// <param name="logAgent">Taken for the callers' sake; the stand-in writes no log.</param>
    protected BaseReplyAgent(IAgent<Exception> errorHandler, IAgent<LogMessage>? logAgent)
    {
        _errorHandler = errorHandler;
    }

    protected void RegisterHandler<T>(Func<T, Task> handler) =>
        _handlers[typeof(T)] = async message =>
        {
            await handler((T)message);
            return null;
        };

    protected void RegisterHandler<T>(Action<T> handler) =>
        RegisterHandler<T>(message =>
        {
            handler(message);
            return Task.CompletedTask;
        });

    protected void RegisterAskHandler<T, R>(Func<T, R> handler) =>
        _handlers[typeof(T)] = message => Task.FromResult<object?>(handler((T)message));

    protected void RegisterAskHandler<T, R>(Func<T, Task<R>> handler) =>
        _handlers[typeof(T)] = async message => await handler((T)message);

    public Task Send(object message) => Ask<object?>(message);

    /// <summary>
    /// Gives the reply of the handler registered for the message's type, or the default when
    /// the handler fails or none is registered; the exception then goes to the error handler.
    /// </summary>
    public async Task<R> Ask<R>(object message)
    {
        try
        {
            if (!_handlers.TryGetValue(message.GetType(), out var handler))
            {
                throw new InvalidOperationException($"{GetType().Name} has no handler for {message.GetType().Name}.");
            }

            return (R)(await handler(message))!;
        }
        catch (Exception ex)
        {
            await _errorHandler.Send(ex);
            return default!;
        }
    }
}
