using System;
using System.Collections.Generic;

namespace Nordenex.DataLayer
{
	/// <summary>
	/// Maps a one-to-one joined path: its fields are selected as columns of the main row (through
	/// the joins to their table) and copied into the joined entity.
	/// </summary>
	public class BXJoinedEntityStateInjectionMapper : BXJoinedEntityMapper
	{
		private List<BXSchemeFieldBase> _fields = new List<BXSchemeFieldBase>();
		/// <summary>
		/// The parent's field that holds the joined entity's key.
		/// </summary>
		private BXSchemeFieldBase _keyField = null;

		public BXJoinedEntityStateInjectionMapper(string path)
			: base(path)
		{
		}

		public override BXSchemeRelationship Relationship
		{
			get { return BXSchemeRelationship.OneToOne; }
		}

		public override void RegisterField(BXSchemeFieldBase field, string fieldPath)
		{
			if (field == null)
				throw new ArgumentNullException("field");

			if (_keyField == null && RootScheme != null)
			{
				// The joined entity's key is not selected through the join: the scheme hands out
				// the parent's column instead. It is mapped from that column.
				BXSchemeBase scheme = RootScheme.GetNestedScheme(_path);
				BXSchemeFieldBase.BXAssignField join = (scheme != null && scheme.AssignField.Length != 0) ? scheme.AssignField[0] : null;
				BXSchemeFieldBase key = join != null ? scheme.GetRawFieldByName(join.JoinField) : null;
				if (key != null && join.AssignTo != null)
				{
					_keyField = join.AssignTo;
					AddMapping(key.Key, _keyField.GetQueryAlias(false));
				}
			}

			if (_fields.Contains(field))
				return;

			_fields.Add(field);
			AddMapping(field.Key, field.GetQueryAlias(false));
		}

		public override bool IsFieldRegistered(BXSchemeFieldBase field, string fieldPath)
		{
			if (field == null)
				throw new ArgumentNullException("field");

			return _fields.Contains(field);
		}

		public override void BuildSelectList(BXSelectList list)
		{
			if (list == null)
				throw new ArgumentNullException("list");

			if (_keyField != null)
				list.AddIfNotContains(new BXSelectListItemField(_keyField));
			foreach (BXSchemeFieldBase field in _fields)
				list.AddIfNotContains(new BXSelectListItemField(field));
		}

		/// <summary>
		/// Adds the joins to the fields' table; they reach the main FROM through the select.
		/// </summary>
		public override void BuildFromList(IList<BXFrom> list)
		{
			if (list == null)
				throw new ArgumentNullException("list");

			foreach (BXSchemeFieldBase field in _fields)
			{
				foreach (BXFrom from in BXFrom.GetFrom(field))
				{
					if (!list.Contains(from))
						list.Add(from);
				}
			}
		}

		public override object Clone()
		{
			BXJoinedEntityStateInjectionMapper mapper = new BXJoinedEntityStateInjectionMapper(_path);
			CopyTo(mapper);
			mapper._fields.AddRange(_fields);
			mapper._keyField = _keyField;
			return mapper;
		}
	}
}
