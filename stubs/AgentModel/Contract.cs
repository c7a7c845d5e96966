/*
 * Stand-in for the AgentModel library's contracts: an agent is sent messages, and an event store and
 * a repository are agents. Written from the data layer's calls alone.
 */
namespace AgentModel.Contract;

public interface IAgent
{
    Task Send(object message);
}

public interface IAgent<in T>
{
    Task Send(T message);
}

/// <summary>
/// The base of a repository of TAggregate keyed by TKey.
/// </summary>
public abstract class RepositoryAgent<TAggregate, TKey> : Implementations.BaseReplyAgent
{
    protected RepositoryAgent(IAgent<Exception> errorHandler, IAgent<LogMessage>? logAgent) : base(
        errorHandler,
        logAgent)
    {
    }
}

public interface IEventStore : IAgent;
