namespace Nordenex.DataLayer
{
    /// <summary>
    /// Класс схемного описания релейшена к связанным сущностям.
    /// </summary>
    public class BXSchemeCustomField : BXSchemeRelationshipField
    {
        /// <summary>
        /// Определяет, что данный релейшен не посится к поству сущности.
        /// </summary>
        public  override bool IsTableField
        {
            get { return false; }
        }

        private string customFieldKey = null;
        /// <summary>
        /// Ключ пользовательского свойства.
        /// </summary>
        public string CustomFieldKey
        {
            get { return customFieldKey; }
        }

        private BXSchemeFieldBase joinField = null;
        /// <summary>
        /// Поле связанной сущности.
        /// </summary>
        public BXSchemeFieldBase JoinField
        {
            get { return joinField; }
        }

        /// <summary>
        /// Создает схемное описание релейшена на основе поля связанной сущности.
        /// </summary>
        /// <param name="joinField">Связанные поля.</param>
        public BXSchemeCustomField(string customFieldKey, string name, BXSchemeFieldBase joinField)
        {
            // Name goes through BXCustomField.CorrectName while Key keeps the raw name, so the two
            // can differ; the assign field below is keyed by that raw name too.
            this.customFieldKey = customFieldKey;
            Name = BXCustomField.CorrectName(name);
            Key = name;
            this.joinField = joinField;
            // Each custom field key gets its own table, e.g. key "blog" maps to table b_cts_blog,
            // joined under the fixed alias cccts.
            Table = string.Format("b_cts_{0}", customFieldKey);
            TableAlias = "cccts";
            // Left join on ValueId, so an entity with no custom value row still comes back, with
            // the field empty.
            BXSchemeFieldBase.BXAssignField assignField = new BXSchemeFieldBase.BXAssignField(joinField, "ValueId", "ct", false, BXSchemeJoinType.Left);
            assignField.SetOriginFieldKey(name);
            this.AssignTo.Add(assignField);
        }

        internal override BXSchemeFieldBase Clone(BXSchemeFieldBase.BXAssignField[] assignTo)
        {
            // The constructor adds its own assign field, so the clone starts with that entry and
            // any passed entries are appended after it, not in its place.
            BXSchemeCustomField clone = new BXSchemeCustomField(this.CustomFieldKey, this.Key, this.JoinField);
            // Key is copied again so that it stays identical to the source key.
            clone.Key = this.Key;
            clone.Table = this.Table;
            clone.TableAlias = this.TableAlias;
            if (assignTo != null)
                clone.AssignTo.AddRange(assignTo);
            return clone;
        }

        /// <summary>
        /// Возвращает схему.
        /// </summary>
        public override BXSchemeBase GetScheme()
        {
            // This field maps to a custom table rather than an entity scheme, so scheme lookup and
            // join adapters are not supported here.
            throw new System.NotSupportedException();
        }

        /// <summary>
        /// Создает сопровождающую сущность.
        /// </summary>
        /// <returns>Адаптер сопровождающей сущности.</returns>
        public override IBXJoinedEntityAdapter CreateJoinStateAdapter()
        {
            throw new System.NotSupportedException();
        }

        /// <summary>
        /// Возвращает тип отношения.
        /// </summary>
        /// <returns>Тип отношения.</returns>
        public override BXSchemeRelationship GetRelationship()
        {
            return BXSchemeRelationship.OneToOne;
        }
    }
}
