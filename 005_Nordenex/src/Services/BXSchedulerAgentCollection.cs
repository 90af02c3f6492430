/*
 * Declares the entity collection type for scheduler agents, adding only a parameterless
 * constructor to the generic base.
 */
using Nordenex;
using Nordenex.DataLayer;
using System.Data.SqlClient;
using Nordenex.Services;

namespace Nordenex.Services
{
    public class BXSchedulerAgentCollection : BXEntityCollection<BXSchedulerAgent, BXSchedulerAgentCollection, BXSchedulerAgent.Scheme>
    {
        public BXSchedulerAgentCollection()
            : base()
        {
        }
    }
}
