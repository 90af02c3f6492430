using System;
using System.Collections.Generic;

namespace Nordenex.DataLayer
{
	/// <summary>
	/// Base of the joined entity mappers. A mapper knows the joined fields of one path, adds what
	/// they need to the list query, and later builds the joined entities from the loaded row: each
	/// mapping names a value of the joined entity and the key it was loaded under in the parent.
	/// </summary>
	public abstract class BXJoinedEntityMapper : IBXJoinedEntityMapper
	{
		protected string _path;
		private BXSchemeBase _rootScheme = null;
		private BXEntity _parent = null;
		private bool _ignoreNulls = false;
		private BXJoinedEntityMapper _topMapper = null;
		private Dictionary<string, string> _mappings = null;

		protected BXJoinedEntityMapper(string path)
		{
			Path = path;
		}

		public string Path
		{
			get { return _path; }
			set
			{
				if (string.IsNullOrEmpty(value))
					throw new ArgumentException("Is not defined!", "value");
				_path = value;
			}
		}

		public BXSchemeBase RootScheme
		{
			get { return _rootScheme; }
			set { _rootScheme = value; }
		}

		public BXEntity Parent
		{
			get { return _parent; }
			set { _parent = value; }
		}

		public bool IgnoreNulls
		{
			get { return _ignoreNulls; }
			set { _ignoreNulls = value; }
		}

		/// <summary>
		/// The mapper of the enclosing path, or null at the top.
		/// </summary>
		public BXJoinedEntityMapper TopMapper
		{
			get { return _topMapper; }
			set { _topMapper = value; }
		}

		/// <summary>
		/// Name of a joined entity value and the parent value key it comes from, in the order added.
		/// </summary>
		protected IDictionary<string, string> Mappings
		{
			get { return _mappings ?? (_mappings = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase)); }
		}

		public abstract BXSchemeRelationship Relationship { get; }

		public abstract void RegisterField(BXSchemeFieldBase field, string fieldPath);

		public abstract bool IsFieldRegistered(BXSchemeFieldBase field, string fieldPath);

		public abstract void BuildSelectList(BXSelectList list);

		public abstract void BuildFromList(IList<BXFrom> list);

		public abstract object Clone();

		public void AddMapping(string name, string sourceAlias)
		{
			if (string.IsNullOrEmpty(name))
				throw new ArgumentException("Is not defined!", "name");
			if (string.IsNullOrEmpty(sourceAlias))
				throw new ArgumentException("Is not defined!", "sourceAlias");

			Mappings[name] = sourceAlias;
		}

		/// <summary>
		/// Copies the mappings and settings into a clone.
		/// </summary>
		protected void CopyTo(BXJoinedEntityMapper target)
		{
			if (target == null)
				throw new ArgumentNullException("target");

			foreach (KeyValuePair<string, string> mapping in Mappings)
				target.Mappings[mapping.Key] = mapping.Value;
			target._rootScheme = _rootScheme;
			target._ignoreNulls = _ignoreNulls;
			target._topMapper = _topMapper;
		}

		/// <summary>
		/// Hands the parent's values that this mapper reads on to a joined entity, so that the
		/// entity can map its own joined entities.
		/// </summary>
		public virtual void TransferValues(BXEntity parent, BXEntity child)
		{
			if (parent == null)
				throw new ArgumentNullException("parent");
			if (child == null)
				throw new ArgumentNullException("child");

			IDictionary<string, object> source = parent.GetValues();
			IDictionary<string, object> target = child.GetValues();
			foreach (KeyValuePair<string, string> mapping in Mappings)
			{
				object value;
				if (source.TryGetValue(mapping.Value, out value))
					target[mapping.Value] = value;
			}
		}

		/// <summary>
		/// Builds the joined entity from the parent's row: one entity whose values are the mapped
		/// ones. A row whose mapped values are all null (an outer join that found nothing) gives no
		/// entity unless IgnoreNulls is set.
		/// </summary>
		public virtual BXEntity[] Map<E, C, S>()
			where E : BXEntity<E, C, S>, new()
			where C : BXEntityCollection<E, C, S>, new()
			where S : BXScheme<S>, new()
		{
			if (_parent == null)
				throw new InvalidOperationException("Parent entity is not found!");

			IDictionary<string, object> source = _parent.GetValues();
			E entity = new E();
			IDictionary<string, object> target = entity.GetValues();
			bool found = false;
			bool hasValue = false;
			foreach (KeyValuePair<string, string> mapping in Mappings)
			{
				object value;
				if (!source.TryGetValue(mapping.Value, out value))
					continue;

				found = true;
				if (value != null)
					hasValue = true;
				target[mapping.Key] = value;
			}

			if (!found)
				return null;
			if (!hasValue && !_ignoreNulls)
				return new BXEntity[0];

			entity.IsNew = false;
			entity.TextEncoder = _parent.TextEncoder;
			return new BXEntity[] { entity };
		}
	}
}
