/*
 * Base for fields that stand for a related entity: each supplies that entity's scheme, a
 * join-state adapter and the relationship kind.
 */
namespace Nordenex.DataLayer
{
    public abstract class BXSchemeRelationshipField : BXSchemeFieldBase
    {
        public abstract BXSchemeBase GetScheme();

        #region BXJoinedEntityAdapter

        public abstract IBXJoinedEntityAdapter CreateJoinStateAdapter();

        #endregion

        #region GetRelationsip

        public abstract BXSchemeRelationship GetRelationship();
        #endregion
    }
}
