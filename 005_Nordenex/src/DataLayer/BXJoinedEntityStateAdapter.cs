/*
 * Walks a path of joined entities from a parent entity, using a singly linked chain of adapters in
 * which each link handles one join name. Execute maps the parent's joined entities through the
 * mapper found for JoinName. For each mapped entity it calls Descend on the map and, if a next
 * link exists, runs that link with the entity as its parent. Results therefore collect the
 * entities reached at the end of the chain. Parent must be set before Execute, and only the head
 * of the chain needs it set by the caller.
 */
using System;
using System.Collections.Generic;

#pragma warning disable 1591

namespace Nordenex.DataLayer
{
    public class BXJoinedEntityStateAdapter<EntityType, EntityCollectionType, EntryScheme> : IBXJoinedEntityAdapter
        where EntityType : BXEntity<EntityType, EntityCollectionType, EntryScheme>, new()
        where EntityCollectionType : BXEntityCollection<EntityType, EntityCollectionType, EntryScheme>, new()
        where EntryScheme : BXScheme<EntryScheme>, new()
    {
        /// <summary>
        /// Following link in the chain. Execute overwrites its Parent for each entity it maps.
        /// </summary>
        private IBXEntityAdapter _next = null;
        private BXEntity _parent = null;
        private bool _ignoreNulls = false;
        private string _joinName = string.Empty;
        /// <summary>
        /// Entities gathered by the last Execute. It is created on first use by InternalResult and
        /// cleared at the start of each Execute.
        /// </summary>
        private List<BXEntity> _result = null;

        public BXJoinedEntityStateAdapter(string joinName)
        {
            JoinName = joinName;
        }

        /// <summary>
        /// Null or empty names throw, so the constructor also rejects them.
        /// </summary>
        public string JoinName
        {
            get { return (_joinName); }
            set
            {
                if (string.IsNullOrEmpty(value))
                    throw (new ArgumentException("Is not defined!", "value"));
                _joinName = value;
            }
        }

        public IBXEntityAdapter Next
        {
            get { return (_next); }
            set { _next = value; }
        }

        /// <summary>
        /// Walks to the tail, so A.AppendNext(B) followed by A.AppendNext(C) gives A→B→C. It
        /// returns this, the link it was called on, not the appended one.
        /// </summary>
        public IBXEntityAdapter AppendNext(IBXEntityAdapter next)
        {
            if (_next == null)
                _next = next;
            else
                _next.AppendNext(next);
            return (this);
        }

        public bool Execute()
        {
            if (_parent == null)
                throw (new InvalidOperationException("Parent entity is not found!"));
            // Clearing comes before the early false returns, so a failed run leaves Result empty
            // rather than holding stale data.
            InternalResult.Clear();
            IBXJoinedEntityMap m = _parent.JoinedEntityMap;
            if (m == null)
                return (false);
            IBXJoinedEntityMapper jem = m.FindByPath(JoinName);
            if (jem == null)
                return (false);
            jem.Parent = _parent;
            jem.IgnoreNulls = _ignoreNulls;
            BXEntity[] entities = jem.Map<EntityType, EntityCollectionType, EntryScheme>();
            if (entities == null)
                return (false);
            // An empty mapping counts as success with no results, while a null mapping counts as
            // failure.
            if (entities.Length == 0)
                return (true);
            // Only the last link keeps its own mapped entities. A middle link collects the results
            // of its successor for every entity instead.
            if (_next == null)
                InternalResult.AddRange(entities);
            foreach (BXEntity entity in entities)
            {
                // Descend is called for every mapped entity, whether or not a next link exists.
                m.Descend(_parent, entity, JoinName);
                if (_next != null)
                {
                    _next.Parent = entity;
                    // A successor that returns false for one entity adds nothing for it, and the
                    // loop goes on with the remaining entities.
                    if (_next.Execute())
                        InternalResult.AddRange(_next.Result);
                }
            }
            return (true);
        }

        public BXEntity Parent
        {
            get { return (_parent); }
            set { _parent = value; }
        }

        public bool IgnoreNullValues
        {
            get { return (_ignoreNulls); }
            set { _ignoreNulls = value; }
        }

        private List<BXEntity> InternalResult { get { return (_result == null ? _result = new List<BXEntity>() : _result); } }

        public BXEntity[] Result
        {
            get
            {
                return (InternalResult.ToArray());
            }
        }

        /// <summary>
        /// Keeps only the entries that cast to T0, in their original order. Entries of other types
        /// are silently left out.
        /// </summary>
        public T0[] GetResult<T0>() where T0 : BXEntity
        {
            List<BXEntity> assembly = InternalResult;
            List<T0> rslt = new List<T0>();
            foreach (BXEntity entry in assembly)
            {
                T0 e = entry as T0;
                if (e != null)
                    rslt.Add(e);
            }
            return (rslt.ToArray());
        }

        /// <summary>
        /// Recurses down to the tail link and returns its Result. That is the result of the final
        /// join step only.
        /// </summary>
        public BXEntity[] GetLastResult()
        {
            if (_next == null)
                return (Result);
            return (_next.GetLastResult());
        }
    }
}

#pragma warning restore 1591
