/*
 * Describes a one-to-one link to another entity whose scheme is merged into queries through this
 * field's assignments. Scheme and CreateJoinStateAdapter both walk from schemeType up its base
 * types to the one named BXEntity`3 and use its static members by reflection. Scheme reads the
 * Fields scheme, clones it with this field's assignments and caches it. CreateJoinStateAdapter
 * calls a non-public static CreateJoinStateAdapter with Key. Unlike BXLinkedField, a missing
 * BXEntity`3 base throws InvalidOperationException.
 */
using System.Collections.Generic;

namespace Nordenex.DataLayer
{
    public class BXSchemeField : BXSchemeRelationshipField
    {
        System.Type schemeType;
        BXSchemeBase schemeClone = null;

        public override bool IsTableField
        {
            get { return false; }
        }

        public BXSchemeBase Scheme
        {
            get
            {
                // Built on the first read and cached; assignments added afterwards don't reach the
                // clone.
                if (schemeClone == null)
                {
                    System.Type t = schemeType;

                    // Look for an underlying BXEntity<T>
                    while (t != null && !"BXEntity`3".Equals(t.Name))
                    {
                        t = t.BaseType;
                    }

                    // Get scheme
                    if (t == null)
                    {
                        throw new System.InvalidOperationException("Could not find BXEntity`3 base type!");
                    }

                    System.Reflection.PropertyInfo pi = t.GetProperty("Fields");
                    BXSchemeBase typeScheme = (BXSchemeBase)pi.GetValue(null, null);

                    // Clone scheme and update scheme fields by adding additional assignments
                    schemeClone = typeScheme.Clone(AssignTo.ToArray());
                }

                return schemeClone;
            }
        }

        public override IBXJoinedEntityAdapter CreateJoinStateAdapter()
        {
            System.Type t = schemeType;

            // Look for an underlying BXEntity<T>
            while (t != null && !"BXEntity`3".Equals(t.Name))
            {
                t = t.BaseType;
            }

            if (t == null)
            {
                throw new System.InvalidOperationException("Could not find BXEntity`3 base type!");
            }

            // InvokeMember with Static, NonPublic and InvokeMethod reaches a non-public static
            // method; the target is null and the only argument is this field's Key.
            IBXJoinedEntityAdapter adapter = (IBXJoinedEntityAdapter)t.InvokeMember("CreateJoinStateAdapter",
                System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.InvokeMethod,
                null, null, new object[] { Key });

            return adapter;
        }

        public override BXSchemeBase GetScheme()
        {
            return this.Scheme;
        }

        public override BXSchemeRelationship GetRelationship()
        {
            return BXSchemeRelationship.OneToOne;
        }

        /// <summary>
        /// Empty names count as missing.
        /// </summary>
        protected BXSchemeField(string name, System.Type schemeType)
        {
            if (string.IsNullOrEmpty(name))
            {
                throw new System.ArgumentNullException("name");
            }
            if (schemeType == null)
            {
                throw new System.ArgumentNullException("scheme");
            }

            this.Name = name;
            this.schemeType = schemeType;
        }

        /// <summary>
        /// The public constructor requires one assignment, so a field built through it always joins
        /// through at least one.
        /// </summary>
        public BXSchemeField(string name, System.Type schemeType, BXSchemeFieldBase.BXAssignField assignTo)
            : this(name, schemeType)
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
            BXSchemeField ssField = new BXSchemeField(Name, schemeType);

            foreach (BXSchemeFieldBase.BXAssignField add in AssignTo)
            {
                // Unlike the BXLinkedField clones, this passes JoinType, so a Left or other join
                // survives cloning; each target field is cloned with the incoming assignments.
                BXSchemeFieldBase.BXAssignField af = new BXSchemeFieldBase.BXAssignField(add.AssignTo.Clone(assignTo), add.JoinField, add.AssignAlias, add.SeparateQuery, add.JoinType);
                af.SetOriginFieldKey(add.GetOriginFieldKey());
                ssField.AssignTo.Add(af);
            }

            ssField.Key = this.Key;
            ssField.Table = this.Table;
            ssField.TableAlias = this.TableAlias;

            // Incoming assignments are appended after the copied ones, so they come last in the
            // QueryName prefix.
            if (assignTo != null)
            {
                ssField.AssignTo.AddRange(assignTo);
            }

            return ssField;
        }

        #endregion
    }
}
