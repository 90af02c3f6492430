/*
 * Declares a sealed collection type for BXCustomFieldEnum entities by closing the generic
 * BXEntityCollection base over the entity type, the collection itself and the entity's Scheme.
 */
using Nordenex.Security;
using Nordenex.DataLayer;
using System.Runtime.Serialization.Formatters.Binary;
using System.Xml.Serialization;
using System.Data.SqlClient;
using Nordenex.DataTypes;


namespace Nordenex
{
    public sealed class BXCustomFieldEnumCollection : BXEntityCollection<BXCustomFieldEnum, BXCustomFieldEnumCollection, BXCustomFieldEnum.Scheme>
    { }
}
