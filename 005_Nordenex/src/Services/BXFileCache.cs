/*
 * Stores cache entries on disk as XML files, one file per key, behind the IBXCache surface.
 * GetNodePathByName maps a dotted key to a directory for each leading segment under basedir and
 * startdir, plus a file named from the hash of the last segment. Insert creates those directories
 * through VerifyPath and CreatePath, serializes the value with BXASerializer into a
 * SerializationResult that carries a BXFCRestriction, and writes it to the file. Get and GetList
 * read the file back, check its expiration with ValidateFCEntry, delete the file when it has
 * expired, and otherwise deserialize it. Expirations are kept as invariant-culture strings, and
 * sentinel strings stand for no expiration.
 */
using System;
using System.Xml;
using System.Xml.Serialization;
using System.IO;
using System.Text;
using System.Collections.Generic;
using System.Web.Caching;
using System.Globalization;

using Nordenex.IO;
using Nordenex.DataLayer;

namespace Nordenex.Services
{
    /// <summary>
    /// Holds the expiration settings stored with each cache entry. Name, the expirations and
    /// Priority are written as XML attributes. PhysicalSize, LastAccessTime and refData are filled
    /// at runtime and are left out of the XML.
    /// </summary>
    [Serializable]
    public class BXFCRestriction
    {
        [XmlAttribute("Name")]
        public string Name;
        [XmlAttribute("AbsoluteExpiration")]
        public string AbsoluteExpiration;
        [XmlAttribute("SlidingExpiration")]
        public string SlidingExpiration;

        [XmlAttribute("Priority")]
        public System.Web.Caching.CacheItemPriority Priority = System.Web.Caching.CacheItemPriority.Normal;

        [XmlIgnore]
        public long PhysicalSize;
        [XmlIgnore]
        public DateTime LastAccessTime;
        [XmlIgnore]
        public BXASerializer.SerializationResult refData;

        public BXFCRestriction()
        {
        }

        /// <summary>
        /// Empty expiration arguments are replaced by the string forms of NoAbsoluteExpiration and
        /// NoSlidingExpiration. ValidateFCEntry compares against those same strings to decide that
        /// an entry never expires.
        /// </summary>
        public BXFCRestriction(string name, string absoluteExpiration, string slidingExpiration, CacheItemPriority priority)
        {
            Name = name;
            if (string.IsNullOrEmpty(absoluteExpiration)) absoluteExpiration = BXFileCache.NoAbsoluteExpiration.ToString(System.Globalization.CultureInfo.InvariantCulture.DateTimeFormat);
            if (string.IsNullOrEmpty(slidingExpiration)) slidingExpiration = BXFileCache.NoSlidingExpiration.ToString();
            AbsoluteExpiration = absoluteExpiration;
            SlidingExpiration = slidingExpiration;
            this.Priority = priority;
        }
    }

    public class BXFileCache: IBXCache
    {
        protected const string fileExt = "cache";
        /// <summary>
        /// The virtual application path of the cache root. The delete paths in Remove and
        /// RemoveGroup must contain it, or they throw.
        /// </summary>
        protected string basedir;
        /// <summary>
        /// The per-caller subdirectory with a leading slash. It is empty when no caller was given
        /// or when the caller's name had no allowed characters.
        /// </summary>
        protected string startdir;
        /// <summary>
        /// MaxValue and Zero act as sentinels, and their string forms are what entries store when
        /// an expiration is not set.
        /// </summary>
        public static readonly DateTime NoAbsoluteExpiration = DateTime.MaxValue;
        public static readonly TimeSpan NoSlidingExpiration = TimeSpan.Zero;

        public BXFileCache()
        {
            basedir = @"~/nordenex/cache";
            startdir = string.Empty;
        }

        /// <summary>
        /// The caller name is lowercased, underscores become hyphens, and every character outside
        /// a-z, 0-9 and hyphen is dropped. Example: "My_Module.V2" becomes "my-modulev2", giving
        /// startdir "/my-modulev2".
        /// </summary>
        public BXFileCache(string caller): this()
        {
            StringBuilder sb = new StringBuilder();
            caller = caller.Replace('_', '-').ToLowerInvariant();

            for (int i = 0; i < caller.Length; i++)
            {
                if ((caller[i] >= 'a' && caller[i] <= 'z') || (caller[i] >= '0' && caller[i] <= '9') || (caller[i] == '-'))
                {
                    sb.Append(caller[i]);
                }
            }
            if (sb.Length > 0)
            {
                startdir = @"/" + sb.ToString();
            }
        }

        /// <summary>
        /// Uses the type's short Name without its namespace, so types with the same name in
        /// different namespaces share one directory.
        /// </summary>
        public BXFileCache(Type caller): this(caller.Name)
        {
        }

        #region Path transformation logic

        /// <summary>
        /// Every segment except the last becomes a lowercased directory name and may contain only
        /// a-z, 0-9 and hyphen; otherwise an empty string is returned. The last segment is
        /// lowercased and turned into a file name from its string hash. It is character-checked
        /// only when it is the only segment. Example: "Menu.Top" gives basedir + startdir +
        /// "/menu/&lt;hash of top&gt;.cache".
        /// </summary>
        public virtual string GetNodePathByName(string key)
        {
            if (string.IsNullOrEmpty(key)) return string.Empty;
            // Empty segments are dropped, so "a..b" maps like "a.b". A key made only of dots
            // leaves no parts, and parts[parts.Length - 1] then throws IndexOutOfRangeException.
            string[] parts = key.Split(new char[]{'.'}, StringSplitOptions.RemoveEmptyEntries);
            StringBuilder sb = new StringBuilder();
            string fileName = null;
            for (int i = 0; i < parts.Length - 1; ++i)
            {
                sb.Append(@"/");
                string partname = parts[i].ToLowerInvariant();
                for (int j = 0; j < partname.Length; ++j)
                {
                    if (!((partname[j] >= 'a' && partname[j] <= 'z') || (partname[j] >= '0' && partname[j] <= '9') || (partname[j] == '-')))
                    {
                        return string.Empty;
                    }
                }
                sb.Append(partname);
            }

            fileName = parts[parts.Length - 1].ToLowerInvariant();
            if (parts.Length == 1)
            {
                for (int j = 0; j < fileName.Length; ++j)
                {
                    if (!((fileName[j] >= 'a' && fileName[j] <= 'z') || (fileName[j] >= '0' && fileName[j] <= '9') || (fileName[j] == '-')))
                    {
                        return string.Empty;
                    }
                }
            }

            // The hash is widened to long before a negative value is multiplied by -2, so even
            // int.MinValue does not overflow. Example: -5 becomes 10, which is the same name a
            // hash of 10 gets.
            long hash_code = fileName.GetHashCode();
            if (hash_code < 0)
            {
                hash_code = hash_code * (-2);
            }
            // VerifyPath looks for this same ".cache" text to cut the file name off a path.
            sb.Append(@"/" + hash_code + ".cache");

            return BXPath.Combine(basedir, startdir, sb.ToString());
        }

        /// <summary>
        /// Checks the directory chain for a cache path, and creates it when build is true. The path
        /// is made virtual-relative and a trailing file part after a ".cache" match is cut off. The
        /// basedir and startdir prefixes are then stripped once their directories are confirmed.
        /// The remaining segments are created or checked one by one under basedir plus startdir.
        /// </summary>
        public virtual bool VerifyPath(string path, bool build)
        {
            path = BXPath.ToVirtualRelativePath(path);
            if (path.LastIndexOf(".cache") > -1)
            {
                int i = path.LastIndexOf(@"/");
                if (i > -1) path = path.Substring(0, i); else return false;
            }
            // When the path contains basedir, the root folder is created if it is missing and
            // build is true. A file with the root's name, or build being false, makes the check
            // fail.
            if (path.IndexOf(basedir) > -1)
            {
                string localpath = BXPath.ToPhysicalPath(basedir);
                if (!Directory.Exists(localpath))
                {
                    if (!File.Exists(localpath) && build != false)
                    {
                        Directory.CreateDirectory(localpath);
                    }
                    else
                    {
                        return false;
                    }
                }
                path = path.Substring(path.IndexOf(basedir) + basedir.Length);
            }
            // An empty startdir is found at index 0, so this branch also runs when there is no
            // caller directory, and it strips nothing.
            if (path.IndexOf(startdir) > -1)
            {
                string localpath = BXPath.ToPhysicalPath(BXPath.Combine(basedir, startdir));
                if (!Directory.Exists(localpath))
                {
                    if (!build) return false;
                    if (!CreatePath(basedir, startdir)) return false;
                }
                path = path.Substring(path.IndexOf(startdir) + startdir.Length);
            }

            if (build)
            {
                CreatePath(BXPath.Combine(basedir, startdir), path);
            }
            else
            {
                // Without build, each remaining segment must already exist as a directory, checked
                // from the outermost one inward.
                string[] parts = path.Split(new char[]{'/'}, StringSplitOptions.RemoveEmptyEntries);
                string localpath = BXPath.ToPhysicalPath(BXPath.Combine(basedir, startdir));
                if (!Directory.Exists(localpath)) return false;
                for (int i = 0; i < parts.Length; ++i)
                {
                    localpath = BXPath.Combine(localpath, parts[i]);
                    if (!Directory.Exists(localpath)) return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Checks only that the file exists. Expiration is not considered here, so an expired file
        /// still counts until Get removes it.
        /// </summary>
        public virtual bool VerifyFile(string key)
        {
            string path = BXPath.ToPhysicalPath(GetNodePathByName(key));
            return File.Exists(path);
        }

        /// <summary>
        /// Creates each missing segment of path under parent, which must already exist. Backslashes
        /// are turned into slashes first. A directory that cannot be created makes the method
        /// return false, and the segments created before it stay in place.
        /// </summary>
        protected bool CreatePath(string parent, string path)
        {
            path = path.Replace('\\', '/');
            string[] parts = path.Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            string localpath = BXPath.ToPhysicalPath(parent);
            if (!Directory.Exists(localpath)) return false;
            for (int i = 0; i < parts.Length; ++i)
            {
                localpath = BXPath.Combine(localpath, parts[i]);
                if (!Directory.Exists(localpath))
                {
                    DirectoryInfo di = null;
                    try
                    {
                        di = Directory.CreateDirectory(localpath);
                    }
                    catch { }
                    if (di == null) return false;
                }
            }
            return true;
        }

        #endregion

        #region File cache logic

        /// <summary>
        /// Returns true whenever a file existed at path, even if deleting it failed and the error
        /// was only logged.
        /// </summary>
        protected virtual bool RemoveFCEntryFromDisk(string path)
        {
            if (File.Exists(path))
            {
                try
                {
                    File.Delete(path);
                }
                catch (Exception e)
                {
                    BXLogService.Info(BXLogService.ExceptionResponseText(e));
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// The entry is serialized to an in-memory string first, and the file is then created or
        /// truncated and written. File errors are logged rather than thrown, so the caller returns
        /// normally even when nothing was written. Serialization errors are not caught and reach
        /// the caller.
        /// </summary>
        protected virtual void WriteFCEntryToDisk(string path, BXASerializer.SerializationResult fce)
        {
            StringWriter sw = new StringWriter();
            XmlSerializer xs = new XmlSerializer(typeof(BXASerializer.SerializationResult));
            xs.Serialize(sw, fce);
            sw.Flush();
            xs = null;
            string content = sw.ToString();
            sw.Close();

            try
            {
                using (StreamWriter sw1 = File.CreateText(path))
                {
                    sw1.Write(content);
                    sw1.Close();
                }
            }
            catch (Exception e)
            {
                BXLogService.Info(BXLogService.ExceptionResponseText(e));
            }
        }


        /// <summary>
        /// Reads the whole file as text and records its size and its previous last-access time. I/O
        /// errors are logged and give null. XML that cannot be deserialized throws from
        /// Deserialize.
        /// </summary>
        protected virtual BXASerializer.SerializationResult ReadFCEntryToDisk(string path)
        {
            if (!File.Exists(path)) return null;
            long physical_size = 0;
            DateTime last_access = DateTime.Now;
            StringReader sr = null;
            try
            {
                last_access = File.GetLastAccessTime(path);
                FileStream fs = File.OpenRead(path);
                StreamReader reader = new StreamReader(fs);
                sr = new StringReader(reader.ReadToEnd());
                physical_size = reader.BaseStream.Length;
                reader.Close();
                fs.Close();
                // Stamping the access time after the read means the next read measures its sliding
                // window from now.
                File.SetLastAccessTime(path, DateTime.Now);
            }
            catch (Exception e)
            {
                BXLogService.Info(BXLogService.ExceptionResponseText(e));
            }
            if (sr == null) return null;
            XmlSerializer xs = new XmlSerializer(typeof(BXASerializer.SerializationResult));
            object obj = xs.Deserialize(sr);
            sr.Close();
            xs = null;
            if (obj != null && obj is BXASerializer.SerializationResult)
            {
                BXASerializer.SerializationResult fce = obj as BXASerializer.SerializationResult;
                // The runtime-only restriction fields, which the XML leaves out, are refilled here
                // from the file's metadata.
                fce.Restriction.PhysicalSize = physical_size;
                fce.Restriction.LastAccessTime = last_access;
                fce.Meta.ReSyncMapper();
                return fce;
            }
            return null;
        }

        /// <summary>
        /// Absolute expiration takes priority when it is set: the entry is invalid once now is past
        /// it, and sliding expiration is then not checked. Otherwise, with a sliding interval, the
        /// entry is invalid once now passes LastAccessTime plus the interval. Example: a sliding
        /// interval of 00:10:00 and a last access at 12:00 make a read at 12:11 invalid.
        /// </summary>
        protected virtual bool ValidateFCEntry(BXASerializer.SerializationResult entry)
        {
            // The comparison is on the stored strings, so the sentinel is recognized only when it
            // was written in this same invariant format.
            if (entry.Restriction.AbsoluteExpiration != NoAbsoluteExpiration.ToString(System.Globalization.CultureInfo.InvariantCulture.DateTimeFormat))
            {
                DateTime absx = DateTime.Parse(entry.Restriction.AbsoluteExpiration, System.Globalization.CultureInfo.InvariantCulture.DateTimeFormat);
                DateTime now = DateTime.Now;

                if (now.CompareTo(absx) > 0) return false;
            }
            else if (entry.Restriction.SlidingExpiration != NoSlidingExpiration.ToString())
            {
                TimeSpan slidingInterval = TimeSpan.Parse(entry.Restriction.SlidingExpiration);
                DateTime newAbsoluteExpiration = entry.Restriction.LastAccessTime.Add(slidingInterval);

                if (DateTime.Now.CompareTo(newAbsoluteExpiration) > 0) return false;
            }
            return true;
        }


        #endregion

        #region IBXCache implementation

        /// <summary>
        /// If a file for the key already exists, Get's result is returned and nothing is written;
        /// otherwise the value is inserted and null is returned. When the existing file has
        /// expired, Get deletes it and returns null, and the new value is not stored.
        /// </summary>
        public object Add(string key, object value, CacheDependency dependencies, DateTime absoluteExpiration, TimeSpan slidingExpiration, CacheItemPriority priority, CacheItemRemovedCallback onRemoveCallback)
        {
            if (VerifyFile(key)) return Get(key);

            string path = GetNodePathByName(key);

            if (string.IsNullOrEmpty(path)) throw new ArgumentOutOfRangeException("Key generates following path: " + path);

            path = BXPath.ToPhysicalPath(path);
            // This line is reached only when VerifyFile found no file, so the delete normally
            // finds nothing. A true result is logged as an overwrite.
            if (RemoveFCEntryFromDisk(path))
            {
                BXLogService.Warning("BXFileCache, cache entry overwrite during add op: key = " + key + ", path = " + path);
            }
            Insert(key, value, dependencies, absoluteExpiration, slidingExpiration, priority, onRemoveCallback);

            // no previous result exists
            return null;
        }

        /// <summary>
        /// Returns the first deserialized object. It returns null when the key has no file, the
        /// file cannot be read or holds no objects, or the entry has expired. An expired entry's
        /// file is deleted.
        /// </summary>
        public object Get(string key)
        {
            if (!VerifyFile(key)) return null;

            string path = GetNodePathByName(key);
            if (string.IsNullOrEmpty(path)) throw new ArgumentOutOfRangeException("Key generates following path: " + path);
            path = BXPath.ToPhysicalPath(path);

            if (File.Exists(path))
            {
                BXASerializer.SerializationResult entry = ReadFCEntryToDisk(path);
                if (entry == null) return null;
                if (!ValidateFCEntry(entry))
                {
                    RemoveFCEntryFromDisk(path);
                    return null;
                }
                BXASerializer sz = new BXASerializer();
                object[] objects = sz.Deserialize(entry);
                sz = null;
                entry = null;
                if (objects != null && objects.Length > 0)
                {
                    return objects[0];
                }
            }

            return null;
        }

        /// <summary>
        /// Follows the same lookup and expiration steps as Get, but returns the whole deserialized
        /// array instead of its first element.
        /// </summary>
        public object[] GetList(string key)
        {
            if (!VerifyFile(key)) return null;

            string path = GetNodePathByName(key);
            if (string.IsNullOrEmpty(path)) throw new ArgumentOutOfRangeException("Key generates following path: " + path);
            path = BXPath.ToPhysicalPath(path);

            if (File.Exists(path))
            {
                BXASerializer.SerializationResult entry = ReadFCEntryToDisk(path);
                if (entry != null)
                {
                    if (!ValidateFCEntry(entry))
                    {
                        RemoveFCEntryFromDisk(path);
                        return null;
                    }
                    BXASerializer sz = new BXASerializer();
                    return sz.Deserialize(entry);
                }
            }

            return null;
        }
        
        /// <summary>
        /// The shorter Insert overloads fill in no absolute and no sliding expiration, Normal
        /// priority, and null for the dependencies and the callback, then end in the full overload.
        /// </summary>
        public void Insert(string key, object value)
        {
            Insert(key, value, null);
        }

        public void Insert(string key, object value, CacheDependency dependencies)
        {
            Insert(key, value, dependencies, NoAbsoluteExpiration, NoSlidingExpiration);
        }

        public void Insert(string key, object value, CacheDependency dependencies, DateTime absoluteExpiration, TimeSpan slidingExpiration)
        {
            Insert(key, value, dependencies, absoluteExpiration, slidingExpiration, CacheItemPriority.Normal, null);
        }

        public void Insert(string key, object value, CacheDependency dependencies, DateTime absoluteExpiration, TimeSpan slidingExpiration, CacheItemPriority priority, CacheItemRemovedCallback onRemoveCallback)
        {
            string path = GetNodePathByName(key);

            if (string.IsNullOrEmpty(path)) throw new ArgumentOutOfRangeException("Key generates following path: " + path);
            // With build true, VerifyPath creates basedir, startdir and the key's group folders
            // before the file is written.
            if (!VerifyPath(path, true)) throw new ArgumentOutOfRangeException("Path can't be validated: " + path);

            path = BXPath.ToPhysicalPath(path);
            // Any previous file for the key is deleted first, so Insert always replaces the stored
            // entry.
            RemoveFCEntryFromDisk(path);

            BXASerializer.SerializationResult entry = new BXASerializer.SerializationResult(new BXASerializer());
            entry.Serialize(value);
            entry.Name = key;
            // The expirations are stored as invariant-format strings so that ValidateFCEntry can
            // compare them with the sentinel strings and parse them back.
            entry.Restriction = new BXFCRestriction(key, absoluteExpiration.ToString(System.Globalization.CultureInfo.InvariantCulture.DateTimeFormat),
                slidingExpiration.ToString(), priority);
            // refData links the restriction back to its entry. It is marked XmlIgnore, so the link
            // does not survive a write and a read.
            entry.Restriction.refData = entry;
            WriteFCEntryToDisk(path, entry);
        }


        /// <summary>
        /// Inserts object directly as a file cache entry.
        /// </summary>
        public void Insert(string key, BXASerializer.SerializationResult entry)
        {
            // A null entry is ignored. An entry with no restriction gets one with no expiration
            // and Normal priority. An existing restriction keeps its expirations and only takes
            // the key as its name.
            if (entry == null) return;
            string path = GetNodePathByName(key);

            if (string.IsNullOrEmpty(path)) throw new ArgumentOutOfRangeException("Key generates following path: " + path);
            if (!VerifyPath(path, true)) throw new ArgumentOutOfRangeException("Path can't be validated: " + path);

            path = BXPath.ToPhysicalPath(path);
            RemoveFCEntryFromDisk(path);

            entry.Name = key;
            if (entry.Restriction == null)
            {
                entry.Restriction = new BXFCRestriction(key, NoAbsoluteExpiration.ToString(System.Globalization.CultureInfo.InvariantCulture.DateTimeFormat),
                    NoSlidingExpiration.ToString(), CacheItemPriority.Normal);
            }
            else
            {
                entry.Restriction.Name = key;
            }
            entry.Restriction.refData = entry;
            WriteFCEntryToDisk(path, entry);
        }


        public object Remove(string key)
        {
            if (string.IsNullOrEmpty(key)) return null;
            // The value is read first, so an expired entry yields null and its file is deleted by
            // Get before the explicit delete below.
            object value = Get(key);
                      
            string path = GetNodePathByName(key);
            // With build true, this creates the key's folders when they are missing, even though
            // only a delete follows.
            if (!VerifyPath(path, true)) throw new ArgumentOutOfRangeException("Path can't be validated: " + path);
            // After backslashes are normalized, the path must not contain ".." and must contain
            // basedir; otherwise InvalidOperationException is thrown. Delete errors that come
            // later are only logged.
            if (path.IndexOf("..") > -1 || (path.Replace('\\', '/')).IndexOf(basedir.Replace('\\', '/')) < 0) throw new InvalidOperationException("Security error for path: " + path);
            
            path = BXPath.ToPhysicalPath(path);
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch (Exception e)
            {
                BXLogService.Info(BXLogService.ExceptionResponseText(e));
            }

            
            return value;
        }

        /// <summary>
        /// Deletes everything inside the folder for a dotted group, which is mapped like the
        /// directory part of a key. Example: "Menu.Top" clears basedir + startdir + "/menu/top".
        /// Unlike GetNodePathByName, a disallowed character here throws instead of returning empty.
        /// The folder itself stays, and the result is 0.
        /// </summary>
        public int RemoveGroup(string group)
        {
            if (string.IsNullOrEmpty(group)) return 0;
            string[] parts = group.Split(new char[]{'.'}, StringSplitOptions.RemoveEmptyEntries);
            StringBuilder sb = new StringBuilder();

            if (parts == null) return 0;

            for (int i = 0; i < parts.Length; ++i)
            {
                sb.Append(@"/");
                string partname = parts[i].ToLowerInvariant();
                for (int j = 0; j < partname.Length; ++j)
                {
                    if (!((partname[j] >= 'a' && partname[j] <= 'z') || (partname[j] >= '0' && partname[j] <= '9') || (partname[j] == '-')))
                    {
                        throw new InvalidOperationException("Security error for path element: " + partname);
                    }
                }
                sb.Append(partname);
            }

            string path = BXPath.Combine(basedir, startdir, sb.ToString());
            if (path.IndexOf("..") > -1 || (path.Replace('\\', '/')).IndexOf(basedir.Replace('\\', '/')) < 0) throw new InvalidOperationException("Security error for path: " + path);
            path = BXPath.ToPhysicalPath(path);
           
            try
            {
                if (Directory.Exists(path))
                {
                    // delete all inner files and directories in the tree
                    RemoveAllIn(path);
                }
            }
            catch (Exception e)
            {
                BXLogService.Info(BXLogService.ExceptionResponseText(e));
            }
            return 0;
        }

        /// <summary>
        /// Clears the whole cache root, including every caller's startdir folder, and leaves
        /// basedir itself in place. Errors, such as a missing root, are logged.
        /// </summary>
        public void RemoveAll()
        {
            // delete all inner files and directories in the tree

            try
            {
                string path = BXPath.ToPhysicalPath(basedir);
                RemoveAllIn(path);
            }
            catch (Exception e)
            {
                BXLogService.Info(BXLogService.ExceptionResponseText(e));
            }
        }

        /// <summary>
        /// Deletes the subdirectories recursively, then the files directly in path. The first
        /// failure stops the rest and propagates to the caller, which logs it.
        /// </summary>
        protected void RemoveAllIn(string path)
        {
            string[] dirs = Directory.GetDirectories(path);
            string[] files = Directory.GetFiles(path);

            foreach (string dir in dirs)
            {
                Directory.Delete(dir, true);
            }
            foreach (string file in files)
            {
                File.Delete(file);
            }
        }

        public IBXCache<T> GetTyped<T>()
        {
            throw new Exception("The method or operation is not implemented.");
        }

        public bool SetCacheOpt(string option, object value)
        {
            throw new Exception("The method or operation is not implemented.");
        }

        public object GetCacheOpt(string option)
        {
            throw new Exception("The method or operation is not implemented.");
        }

        public int Count
        {
            get { throw new Exception("The method or operation is not implemented."); }
        }

        public long EffectivePercentagePhysicalMemoryLimit
        {
            get { throw new Exception("The method or operation is not implemented."); }
        }

        public long EffectivePrivateBytesLimit
        {
            get { throw new Exception("The method or operation is not implemented."); }
        }

        public object this[string key]
        {
            get
            {
                return Get(key);
            }
            // The setter stores the value with no expiration through the two-argument Insert.
            set
            {
                Insert(key, value);
            }
        }

        public string CacheID
        {
            get { return "BXFileCache"; }
        }

        public System.Collections.IEnumerator GetEnumerator()
        {
            throw new Exception("The method or operation is not implemented.");
        }



        #endregion

    }
}
