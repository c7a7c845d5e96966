/*
 * Stand-in for the AgentModel library's log line, sent to a log agent.
 */
namespace AgentModel;

public sealed record LogMessage(string Message);
