/*
 * Stand-in for the AgentModel library's specifications: a rule that a candidate meets or not.
 */
namespace AgentModel.Specifications;

public interface ISpecification<in T>
{
    bool IsSatisfied(T candidate);
}