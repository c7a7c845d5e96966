namespace TaskManager.Application;

public enum InjectingAgentType
{
    TaskRepositoryAgentScheme,
}

/// <summary>
/// Names which agent the application hands in for a constructor parameter typed only as IAgent.
/// </summary>
[AttributeUsage(AttributeTargets.Parameter)]
public sealed class InjectAgentAttribute : Attribute
{
    public InjectAgentAttribute(InjectingAgentType agentType)
    {
        AgentType = agentType;
    }

    public InjectingAgentType AgentType { get; }
}
