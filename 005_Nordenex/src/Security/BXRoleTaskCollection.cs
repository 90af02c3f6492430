/*
 * A list of role tasks whose ToStringArray returns their TaskName values in list order, null names
 * included.
 */
using System;
using System.Collections.Generic;
using Nordenex.DataLayer;

namespace Nordenex.Security
{
    public class BXRoleTaskCollection : List<BXRoleTask>
    {
        public String[] ToStringArray()
        {
            List<String> strList = new List<string>();
            
            foreach (BXRoleTask task in this)
            {
                strList.Add(task.TaskName);
            }

            return strList.ToArray();
        }
    }
}
