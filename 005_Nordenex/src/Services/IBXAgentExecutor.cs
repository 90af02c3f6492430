using Nordenex.DataTypes;

namespace Nordenex.Services
{
	/// <summary>
	/// The work of a scheduler agent; returning false drops the agent from this pass.
	/// </summary>
	public interface IBXAgentExecutor
	{
		bool Execute(BXSchedulerAgent agent, BXParamsBag<object> parameters);
	}
}
