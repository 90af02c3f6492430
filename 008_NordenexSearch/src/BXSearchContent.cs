/*
 * Keeps one search-index entry as a bag of named column values, and runs one background thread
 * that rebuilds the whole index and can resume it later. BXSearchContent copies only schema-known
 * columns from a data reader. Its setters normalize dates, searchable text and tags, and set dirty
 * flags for tags and file permission; Update passes the entry to BXSearchContentManager.
 * BXSearchContentIndexer's worker copies the shared recovery state, sends an index-all command
 * whose callback records progress per key, and finally writes that state to a file or deletes the
 * file. Start fills the state under the same lock the worker needs before copying it, so the
 * worker sees recovered progress.
 */
namespace Nordenex.Search
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.IO;
    using System.Text;
    using System.Threading;
    using Nordenex.DataLayer;
    using Nordenex.DataTypes;
    using Nordenex.IO;
    using Nordenex.Modules;
    using Nordenex.Services;
    using Nordenex.Services.Text;

    public class BXSearchContent
    {
        /// <summary>
        /// Equals the number of ParamN properties below, Param1 and Param2.
        /// </summary>
        internal const int CustomParamCount = 2;

        /// <summary>
        /// Every property, including the BXOperationPermission view, reads and writes this bag by
        /// column name; cleared dates are stored as null.
        /// </summary>
        internal BXParamsBag<object> fields = new BXParamsBag<object>();
        /// <summary>
        /// Null until Sites is first read, then loaded by Id and cached; changes to the list set no
        /// dirty flag.
        /// </summary>
        internal List<string> sites;
        private List<string> tags = new List<string>();
        private BXOperationPermission operationPermission;
        /// <summary>
        /// Set to true by SetTags and by a changed FilePermission, and never reset in this class.
        /// </summary>
        internal bool tagsDirty;
        internal bool filePermissonDirty;

        /// <summary>
        /// Holds no values of its own: it reads and writes the owner's bag under keys starting with
        /// "operation", so it shares state with its entry.
        /// </summary>
        public class BXOperationPermission
        {
            private BXSearchContent owner;

            public string OperationName
            {
                get
                {
                    return owner.fields.Get<string>("operationLoweredName");
                }
                set
                {
                    // Stored lowercased with the invariant culture, so "Read" and "READ" both
                    // become "read"; null stays null.
                    owner.fields["operationLoweredName"] = value == null ? null : value.ToLowerInvariant();
                }
            }

            public string ModuleId
            {
                get
                {
                    return owner.fields.Get<string>("operationModuleId", string.Empty);
                }
                set
                {
                    // Null is stored as an empty string.
                    owner.fields["operationModuleId"] = value ?? string.Empty;
                }
            }

            public string ExternalId
            {
                get
                {
                    return owner.fields.Get<string>("operationExternalId", string.Empty);
                }
                set
                {
                    owner.fields["operationExternalId"] = value ?? string.Empty;
                }
            }

            public BXOperationPermission(BXSearchContent owner)
            {
                this.owner = owner;
            }
        }

        /// <summary>
        /// Both other constructors chain here so the permission view always exists.
        /// </summary>
        private BXSearchContent()
        {
            operationPermission = new BXOperationPermission(this);
        }

        /// <summary>
        /// A new entry starts with only its id; every other field stays absent until set.
        /// </summary>
        internal BXSearchContent(int id)
            : this()
        {
            fields.Add("id", id);
        }

        internal BXSearchContent(BXSqlDataReader data)
            : this()
        {
            // Columns whose names are not keys in the manager's schema are dropped.
            for (int i = 0; i < data.FieldCount; i++)
                if (BXSearchContentManager.schema.ContainsKey(data.GetName(i)))
                    fields.Add(data.GetName(i), data.GetValue(i));
        }

        public int Id
        {
            get
            {
                // Unboxes directly, so "id" must hold a boxed int; a reader without an id column
                // makes this throw.
                return (int)fields["id"];
            }
        }

        public DateTime ContentDate
        {
            get
            {
                return fields.Get<DateTime>("contentDate");
            }
            set
            {
                // DateTime.MinValue and DateTime.MaxValue both mean "no date" and are stored as
                // null.
                fields["contentDate"] = value == DateTime.MinValue || value == DateTime.MaxValue ? null : (object)value;
            }
        }

        public string ModuleId
        {
            get
            {
                return fields.Get<string>("moduleId");
            }
            set
            {
                fields["moduleId"] = value;
            }
        }

        public string ItemGroup
        {
            get
            {
                return fields.Get<string>("itemGroup");
            }
            set
            {
                fields["itemGroup"] = value;
            }
        }

        public string ItemId
        {
            get
            {
                return fields.Get<string>("itemId");
            }
            set
            {
                fields["itemId"] = value;
            }
        }

        public string Title
        {
            get
            {
                return fields.Get<string>("title");
            }
            set
            {
                fields["title"] = value;
            }
        }

        public string Body
        {
            get
            {
                return fields.Get<string>("body");
            }
            set
            {
                fields["body"] = value;
            }
        }

        public string SearchableContent
        {
            get
            {
                return fields.Get<string>("searchableContent");
            }
        }

        public DateTime DateFrom
        {
            get
            {
                // A missing dateFrom reads back as MinValue, the open lower bound, matching the
                // setter that stores MinValue as null.
                return fields.Get<DateTime>("dateFrom", DateTime.MinValue);
            }
            set
            {
                fields["dateFrom"] = value == DateTime.MinValue || value == DateTime.MaxValue ? null : (object)value;
            }
        }

        public DateTime DateTo
        {
            get
            {
                // A missing dateTo reads back as MaxValue, the open upper bound.
                return fields.Get<DateTime>("dateTo", DateTime.MaxValue);
            }
            set
            {
                fields["dateTo"] = value == DateTime.MinValue || value == DateTime.MaxValue ? null : (object)value;
            }
        }

        public List<string> Sites
        {
            get
            {
                if (sites == null)
                    sites = BXSearchContentManager.LoadSites(Id);
                return sites;
            }
        }

        public BXOperationPermission OperationPermission
        {
            get
            {
                return operationPermission;
            }
        }

        public string FilePermission
        {
            get
            {
                return fields.Get<string>("filePermission");
            }
            set
            {
                object v;
                // The flag is raised when the key is absent or the new value differs by ordinal
                // comparison, so writing the same string twice flags only once.
                if (!fields.TryGetValue("filePermission", out v) || !string.Equals((string)v, value))
                    filePermissonDirty = true;
                fields["filePermission"] = value;
            }
        }

        public string Param1
        {
            get
            {
                return fields.Get<string>("param1");
            }
            set
            {
                fields["param1"] = value;
            }
        }

        public string Param2
        {
            get
            {
                return fields.Get<string>("param2");
            }
            set
            {
                fields["param2"] = value;
            }
        }

        public ReadOnlyCollection<string> Tags
        {
            get
            {
                // A read-only view of the sorted, deduplicated list; change it through SetTags.
                return tags.AsReadOnly();
            }
        }

        public void Update()
        {
            BXSearchContentManager.Update(this);
        }

        /// <summary>
        /// Null or empty text is stored as given; otherwise whitespace is compacted, the ends are
        /// trimmed and the text is uppercased with the invariant culture.
        /// </summary>
        public void SetSearchableContent(string text)
        {
            if (!string.IsNullOrEmpty(text))
            {
                text = BXStringUtility.CompactWhitespace(text);
                text = text.Trim();
                text = text.ToUpperInvariant();
            }
            fields["searchableContent"] = text;
        }

        public void SetTags(IEnumerable<string> tags)
        {
            ProcessTags(tags, this.tags);
            // Set even when the new tags equal the old ones or are null.
            tagsDirty = true;
        }

        /// <summary>
        /// Rebuilds tagList in sorted order without duplicates. BinarySearch returns the bitwise
        /// complement of the insert position when a tag is missing. For example, with [a, c] and
        /// tag b it returns ~1, so b goes in at 1, giving [a, b, c]; tag c again returns 2 and is
        /// skipped. Tags that normalize to null are skipped, and null input leaves the list empty.
        /// </summary>
        internal static void ProcessTags(IEnumerable<string> tags, List<string> tagList)
        {
            tagList.Clear();
            if (tags == null)
                return;
            foreach (string tag in tags)
            {
                string t = BXContentTag.NormalizeTag(tag);
                if (t == null)
                    continue;
                int index = tagList.BinarySearch(t);
                if (index < 0)
                    tagList.Insert(~index, t);
            }
        }
    }

    public static class BXSearchContentIndexer
    {
        /// <summary>
        /// App-relative path, mapped to a physical path at each use.
        /// </summary>
        private const string IndexerStateFilePath = "~/nordenex/modules/search/state.temp";

        /// <summary>
        /// threadSync guards worker and stateSync guards state; Start takes them in that order.
        /// </summary>
        private static object threadSync = new object();
        private static object stateSync = new object();
        private static Thread worker;
        /// <summary>
        /// Recovery state: each key maps to a pair of a string and a done flag, as reported by the
        /// index command's callback.
        /// </summary>
        private static Dictionary<string, BXPair<string, bool>> state = new Dictionary<string, BXPair<string, bool>>();
        /// <summary>
        /// Created fresh for each run and handed out only to the worker thread through
        /// TryGetStemCache.
        /// </summary>
        private static Dictionary<string, BXParamsBag<string>> stemCacheDic;

        private static void Process(object parameters)
        {
            try
            {
                stemCacheDic = new Dictionary<string, BXParamsBag<string>>();

                // A is the physical state-file path and B asks for a fresh rebuild.
                BXPair<string, bool> p = (BXPair<string, bool>)parameters;
                Dictionary<string, BXPair<string, bool>> workingState = new Dictionary<string, BXPair<string, bool>>();
                bool fromStart = p.B;
                lock (stateSync)
                {
                    foreach (KeyValuePair<string, BXPair<string, bool>> l in state)
                        workingState.Add(l.Key, new BXPair<string, bool>(l.Value));
                    // An empty recovered state also counts as a fresh start, so the existing index
                    // is deleted before reindexing.
                    fromStart = fromStart || workingState.Count == 0;
                }
                try
                {
                    BXCommand command = new BXCommand("Nordenex.Search.IndexAll");
                    if (fromStart)
                        BXSearchContentManager.DeleteAll(null);
                    command.Parameters.Add("recoveryState", workingState);
                    // The callback receives key, string and done flag in that order and overwrites
                    // the shared entry under the lock, so ReadState sees progress while the run is
                    // active.
                    command.CallbackFunction = delegate(object[] ps)
                    {
                        lock (stateSync)
                            state[(string)ps[0]] = new BXPair<string, bool>((string)ps[1], (bool)ps[2]);
                        return null;
                    };
                    command.Send();
                    lock (stateSync)
                    {
                        // State is cleared only when every entry is done. With {a: done, b: not
                        // done} both stay and are saved, so a later Start(false) can pass them
                        // back as recoveryState.
                        bool b = false;
                        foreach (KeyValuePair<string, BXPair<string, bool>> l in state)
                        {
                            if (!l.Value.B)
                            {
                                b = true;
                                break;
                            }
                        }
                        if (!b)
                            state.Clear();
                    }
                }
                catch (ThreadAbortException) { }
                catch (Exception e)
                {
                    // The inner catches log failures and let the finally block run, so state is
                    // still saved after an abort or an error.
                    BXLogService.LogAll(e, default(BXLogFlags), BXLogMessageType.ERROR, "BXSearchContentIndexer.Process");
                }
                finally
                {
                    // Releases the per-run cache; SaveState then writes the current state, or
                    // deletes the file once the state is empty.
                    stemCacheDic.Clear();
                    stemCacheDic = null;
                    SaveState(p.A);
                }
            }
            catch (ThreadAbortException) { }
            catch (Exception e)
            {
                BXLogService.LogAll(new BXLogMessage(e, default(BXLogFlags), BXLogMessageType.ERROR, "BXSearchContentIndexer.Process"));
            }
        }

        private static void SaveState(string path)
        {
            lock (stateSync)
            {
                // An empty state means there is nothing to resume, so an old file is removed.
                if (state.Count == 0)
                {
                    if (File.Exists(path))
                        File.Delete(path);
                    return;
                }
                // Pairs become two-element object arrays for the serializer; RecoverState reads
                // the same shape back.
                Dictionary<string, object[]> l = new Dictionary<string, object[]>();
                foreach (KeyValuePair<string, BXPair<string, bool>> p in state)
                    l.Add(p.Key, new object[] { p.Value.A, p.Value.B });
                File.WriteAllText(path, BXSerializer.Serialize(l), Encoding.UTF8);
            }
        }

        private static void RecoverState(string path, Dictionary<string, BXPair<string, bool>> state)
        {
            if (File.Exists(path))
            {
                string s = File.ReadAllText(path, Encoding.UTF8);
                IDictionary l = BXSerializer.Deserialize(s) as IDictionary;
                if (l != null)
                {
                    foreach (DictionaryEntry e in l)
                        state[e.Key.ToString()] = new BXPair<string, bool>((string)((object[])e.Value)[0], (bool)((object[])e.Value)[1]);
                }
            }
        }

        public static void Start(bool fromStart)
        {
            lock (threadSync)
            {
                // A new thread is created only when there is none or the last one stopped or
                // aborted.
                if (worker == null || (worker.ThreadState & (ThreadState.Stopped | ThreadState.Aborted)) != 0)
                {
                    worker = new Thread(Process);
                    worker.Name = "BXSearchContentIndexer";
                }
                try
                {
                    string path = BXPath.MapPath(IndexerStateFilePath);
                    lock (stateSync)
                    {
                        // The worker starts before state is filled, but it blocks on stateSync
                        // until this block exits. If the thread is already running, Start throws
                        // ThreadStateException, which is caught below, and state is left
                        // unchanged.
                        worker.Start(new BXPair<string, bool>(path, fromStart));
                        state.Clear();
                        if (!fromStart)
                            RecoverState(path, state);
                    }
                }
                catch (ThreadStateException)
                {
                }
            }
        }

        public static void Stop()
        {
            lock (threadSync)
            {
                if (worker == null)
                    return;
                try
                {
                    // Abort raises ThreadAbortException in the worker, which Process catches; its
                    // finally block still saves the state.
                    worker.Abort();
                }
                catch (ThreadStateException)
                {
                }
            }
        }

        internal static Dictionary<string, BXParamsBag<string>> TryGetStemCache()
        {
            // Callers on any other thread get null and work without the cache.
            if (worker != null && Thread.CurrentThread == worker)
                return stemCacheDic;
            return null;
        }

        /// <summary>
        /// Fills indexerState with a copy of the live state while the worker runs, or with the
        /// saved file's contents otherwise; returns whether the worker is running.
        /// </summary>
        public static bool ReadState(Dictionary<string, BXPair<string, bool>> indexerState)
        {
            indexerState.Clear();
            bool indexerRunning = false;
            lock (threadSync)
            {
                // Unstarted, stopped or aborted threads count as not running.
                indexerRunning =
                    worker != null
                    && (worker.ThreadState == System.Threading.ThreadState.Running
                    || (worker.ThreadState & System.Threading.ThreadState.WaitSleepJoin) > 0);
            }
            lock (stateSync)
            {
                if (!indexerRunning)
                    RecoverState(BXPath.MapPath(IndexerStateFilePath), indexerState);
                else
                {
                    foreach (KeyValuePair<string, BXPair<string, bool>> p in state)
                        indexerState.Add(p.Key, new BXPair<string, bool>(p.Value));
                }
                return indexerRunning;
            }
        }
    }
}
