/*
 * Describes a one-to-many link from a parent entity to the rows of another entity type whose
 * LinkedField equals the parent's value under MainFieldKey. The non-generic class finds that
 * type's BXEntity`3 base by walking base types. It then reaches the base's static Fields scheme,
 * Delete and GetList through reflection. The sealed generic subclass makes the same calls
 * directly, and it is the only one of the two whose GetScheme and CreateJoinStateAdapter work.
 * Clone rebuilds the assignment chain so the copied field carries the join path of the place it is
 * cloned into.
 */
using System.Collections.Generic;
using Nordenex.Services.Text;

namespace Nordenex.DataLayer
{
    public class BXLinkedField : BXSchemeRelationshipField
    {
        System.Type entityType = null;
        System.Type baseEntityType = null;
        /// <summary>
        /// Filled on the first read of Scheme and never reset, so later changes to AssignTo do not
        /// reach it.
        /// </summary>
        BXSchemeBase schemeClone = null;
        string mainFieldKey = null;
        BXSchemeFieldBase linkedField = null;

        public override bool IsTableField
        {
            get { return false; }
        }

        public string MainFieldKey
        {
            get { return mainFieldKey; }
            set { mainFieldKey = value; }
        }

        public BXSchemeFieldBase LinkedField
        {
            get { return linkedField; }
            set { linkedField = value; }
        }

        public System.Type EntityType
        {
            get { return entityType; }
            set { entityType = value; }
        }

        public System.Type BaseEntityType
        {
            get
            {
                // The walk from entityType up the base types stops at the first type named
                // BXEntity`3, the generic with three type parameters. The result is cached; it
                // stays null when no such base exists, and then the walk runs again on the next
                // read.
                if (this.baseEntityType == null)
                {
                    this.baseEntityType = this.entityType;

                    while (this.baseEntityType != null && !"BXEntity`3".Equals(this.baseEntityType.Name))
                    {
                        this.baseEntityType = this.baseEntityType.BaseType;
                    }
                }

                return this.baseEntityType;
            }
        }

        public BXSchemeBase Scheme
        {
            get
            {
                if (schemeClone == null)
                {
                    System.Reflection.PropertyInfo pi = this.BaseEntityType.GetProperty("Fields");
                    // Fields is read as a static property, hence the null target.
                    BXSchemeBase typeScheme = (BXSchemeBase)pi.GetValue(null, null);

                    // The scheme is cloned with this field's assignments so each of its fields
                    // carries this link's join path in its query names.
                    schemeClone = typeScheme.Clone(AssignTo.ToArray());
                }

                return schemeClone;
            }
        }

        protected BXLinkedField(string name, System.Type entityType)
        {
            // An empty string is rejected the same way as null, both with ArgumentNullException.
            if (string.IsNullOrEmpty(name))
            {
                throw new System.ArgumentNullException("name");
            }

            if (entityType == null)
            {
                throw new System.ArgumentNullException("entityType");
            }

            this.Name = name;
            this.entityType = entityType;
        }

        public BXLinkedField(string name, System.Type entityType, BXSchemeFieldBase linkedField, string mainFieldKey)
            : this(name, entityType)
        {
            if (string.IsNullOrEmpty(mainFieldKey))
            {
                throw new System.ArgumentNullException("mainFieldKey");
            }

            if (linkedField == null)
            {
                throw new System.ArgumentNullException("linkedField");
            }

            this.mainFieldKey = mainFieldKey;
            this.linkedField = linkedField;
        }

        public BXLinkedField(string name, System.Type entityType, BXSchemeFieldBase linkedField, string mainFieldKey, BXSchemeFieldBase.BXAssignField assignTo)
            : this(name, entityType, linkedField, mainFieldKey)
        {
            if (assignTo == null)
            {
                throw new System.ArgumentNullException("assignTo");
            }

            this.AssignTo.Add(assignTo);
        }

        #region ICloneObject Members

        internal override BXSchemeFieldBase Clone(BXSchemeFieldBase.BXAssignField[] assignTo)
        {
            // Built from the same entity type, linked field and main key; the linked field object
            // is shared, not cloned.
            BXLinkedField cLField = new BXLinkedField(Name, entityType, linkedField, mainFieldKey);

            foreach (BXSchemeFieldBase.BXAssignField add in AssignTo)
            {
                // Each existing assignment gets a new BXAssignField whose target field is cloned
                // with the incoming assignments; this four-argument constructor leaves JoinType at
                // its Inner default.
                BXSchemeFieldBase.BXAssignField af = new BXSchemeFieldBase.BXAssignField(add.AssignTo.Clone(assignTo), add.JoinField, add.AssignAlias, add.SeparateQuery);
                // Keeps the origin key, which the constructor does not take.
                af.SetOriginFieldKey(add.GetOriginFieldKey());
                cLField.AssignTo.Add(af);
            }

            cLField.Key = this.Key;
            cLField.Table = this.Table;
            cLField.TableAlias = this.TableAlias;

            // Incoming assignments go after the copied ones, and QueryName builds its prefix in
            // list order; an existing alias A and an incoming alias B give a name like A_B_t.Col,
            // where t is the table alias and Col the Name.
            if (assignTo != null)
            {
                cLField.AssignTo.AddRange(assignTo);
            }

            return cLField;
        }

        #endregion

        internal virtual void DeleteEntities(IDictionary<string, object> parentEntityValues, BXSqlConnection con, BXSqlTransaction tran)
        {
            // Looks up the static Delete(BXFilter, BXSqlConnection, BXSqlTransaction) on the
            // entity base. It invokes that method with a filter matching LinkedField to the
            // parent's MainFieldKey value and passes the connection and transaction through.
            // parentEntityValues must hold MainFieldKey.
            System.Reflection.MethodInfo mi = this.BaseEntityType.GetMethod("Delete", new System.Type[] { typeof(BXFilter), typeof(BXSqlConnection), typeof(BXSqlTransaction) });
            mi.Invoke(null, new object[]{
                    new BXFilter(new BXFilterItem(this.LinkedField, BXSqlFilterOperators.Equal, parentEntityValues[this.MainFieldKey])),
                    con,
                    tran});
        }

        internal virtual T GetLinkedList<T>(IDictionary<string, object> parentEntityValues, IBXTextEncoder encoder)
        {
            // Same lookup for the static GetList(filter, order, select, query params, encoder);
            // only the filter and encoder are passed, the rest are null. The result is cast to T,
            // which must match the list type GetList returns.
            System.Reflection.MethodInfo mi = this.BaseEntityType.GetMethod("GetList", new System.Type[] {typeof(BXFilter), typeof(BXOrderBy), typeof(BXSelect), typeof(BXQueryParams), typeof(IBXTextEncoder)});
            return (T)mi.Invoke(null, new object[]{
                    new BXFilter(new BXFilterItem(this.LinkedField, BXSqlFilterOperators.Equal, parentEntityValues[this.MainFieldKey])),
                    null,
                    null,
                    null,
                    encoder});
        }

        /// <summary>
        /// The non-generic field can't produce a scheme or a join adapter through these members;
        /// they throw NotSupportedException and the generic subclass overrides them.
        /// </summary>
        public override BXSchemeBase GetScheme()
        {
            throw new System.NotSupportedException();
        }

        #region BXJoinedEntityAdapter

        public override IBXJoinedEntityAdapter CreateJoinStateAdapter()
        {
            throw new System.NotSupportedException();
        }

        #endregion

        #region GetRelationsip

        public override BXSchemeRelationship GetRelationship()
        {
            // A parent has many linked rows, unlike BXSchemeField, which reports OneToOne.
            return BXSchemeRelationship.OneToMany;
        }
        #endregion
    }

    /// <summary>
    /// Ties the entity, collection and scheme types together at compile time so the static BXEntity
    /// members can be called without reflection.
    /// </summary>
    public sealed class BXLinkedField<TLEClass, TLECollection, TLEScheme> : BXLinkedField
        where TLEClass : BXLinkedEntity<TLEClass, TLECollection, TLEScheme>, new()
        where TLECollection : BXEntityCollection<TLEClass, TLECollection, TLEScheme>, new()
        where TLEScheme : BXScheme<TLEScheme>, new()
    {
        /// <summary>
        /// The entity type is taken from TLEClass, so BaseEntityType walks from it.
        /// </summary>
        public BXLinkedField(string name, BXSchemeFieldBase linkedField, string mainFieldKey) : base(name, typeof(TLEClass), linkedField, mainFieldKey)
        {
        }

        public BXLinkedField(string name, BXSchemeFieldBase linkedField, string mainFieldKey, BXSchemeFieldBase.BXAssignField assignTo)
            : base(name, typeof(TLEClass), linkedField, mainFieldKey, assignTo)
        {
        }

        #region Delete

        internal override void DeleteEntities(IDictionary<string, object> parentEntityValues, BXSqlConnection con, BXSqlTransaction tran)
        {
            BXEntity<TLEClass, TLECollection, TLEScheme>.Delete(
                new BXFilter(new BXFilterItem(this.LinkedField, BXSqlFilterOperators.Equal, parentEntityValues[this.MainFieldKey])),
                con,
                tran);
        }

        #endregion

        #region ICloneObject Members
        /// <summary>
        /// Overridden so the copy stays this generic type; the base Clone would return a
        /// non-generic BXLinkedField whose GetScheme and CreateJoinStateAdapter throw. The steps
        /// match the base Clone.
        /// </summary>
        internal override BXSchemeFieldBase Clone(BXSchemeFieldBase.BXAssignField[] assignTo)
        {
            BXLinkedField<TLEClass, TLECollection, TLEScheme> cLField = new BXLinkedField<TLEClass, TLECollection, TLEScheme>(Name, LinkedField, MainFieldKey);

            foreach (BXSchemeFieldBase.BXAssignField add in AssignTo)
            {
                BXSchemeFieldBase.BXAssignField af = new BXSchemeFieldBase.BXAssignField(add.AssignTo.Clone(assignTo), add.JoinField, add.AssignAlias, add.SeparateQuery);
                af.SetOriginFieldKey(add.GetOriginFieldKey());
                cLField.AssignTo.Add(af);
            }

            cLField.Key = this.Key;
            cLField.Table = this.Table;
            cLField.TableAlias = this.TableAlias;

            if (assignTo != null)
            {
                cLField.AssignTo.AddRange(assignTo);
            }

            return cLField;
        }
        #endregion

        #region GetLinkedList
        internal override T GetLinkedList<T>(IDictionary<string, object> parentEntityValues, IBXTextEncoder encoder)
        {
            // The cast goes through object because the compiler can't relate GetList's return type
            // to T; a wrong T fails with InvalidCastException at run time.
            return (T)(object)BXEntity<TLEClass, TLECollection, TLEScheme>.GetList(
                new BXFilter(new BXFilterItem(this.LinkedField, BXSqlFilterOperators.Equal, parentEntityValues[this.MainFieldKey])),
                null,
                null,
                null,
                encoder);
        }
        #endregion

        #region BXJoinedEntityAdapter

        public override IBXJoinedEntityAdapter CreateJoinStateAdapter()
        {
            // The adapter is keyed by this field's Key.
            return new BXJoinedEntityStateAdapter<TLEClass, TLECollection, TLEScheme>(base.Key);
        }

        #endregion

        public override BXSchemeBase GetScheme()
        {
            // Returns the cached clone built by the Scheme property.
            return this.Scheme;
        }

        #region GetRelationsip

        public override BXSchemeRelationship GetRelationship()
        {
            return BXSchemeRelationship.OneToMany;
        }
        #endregion
    }
}
