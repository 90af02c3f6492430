/*
 * A typed collection of BXSite entities that takes its DataTable conversion, bulk value setting
 * and bulk saving from BXEntityCollection.
 */
using System.Collections.Generic;

using Nordenex;
using Nordenex.DataLayer;

using Nordenex.DataTypes;

namespace Nordenex
{
    public class BXSiteCollection : Nordenex.DataLayer.BXEntityCollection<BXSite, BXSiteCollection, BXSite.Scheme>
    {
        public BXSiteCollection (): base() {}
        public BXSiteCollection(List<BXSite> list)
            : base(list)
        {
        }
    }
}
