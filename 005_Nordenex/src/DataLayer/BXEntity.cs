/*
 * Defines the abstract base for persisted entities: derived types supply save, create, update and
 * delete, each also with an overload taking a connection and transaction, plus value export and
 * copying, a joined-entity map and a text encoder.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Security.Permissions;
using System.Security;
using System.Collections;
using Nordenex.Services.Js;
using Nordenex.Services.Text;

namespace Nordenex.DataLayer
{
    /// <summary>
    /// Marked serializable and holds no state of its own; every member shown here is abstract.
    /// </summary>
    [Serializable]
    public abstract class BXEntity
    {
            #region public abstract methods

            public abstract void Save();
            public abstract void Save(BXSqlConnection conn, BXSqlTransaction trans);

            public abstract void Create();
            public abstract void Create(BXSqlConnection conn, BXSqlTransaction trans);

            public abstract void Update();
            public abstract void Update(BXSqlConnection conn, BXSqlTransaction trans);

            public abstract void Delete();
            public abstract void Delete(BXSqlConnection conn, BXSqlTransaction trans);

            public abstract IDictionary<string, object> GetValues();
            public abstract bool TrySetValues(BXEntity sourceEntity, string sourceKeyPrefix);

            protected internal abstract IBXJoinedEntityMap JoinedEntityMap { get; set; }

            public abstract IBXTextEncoder TextEncoder { get; protected internal set; }
            #endregion
    }
}
