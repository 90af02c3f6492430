/*
 * Reads a module's XML descriptor into a settings object. The constructor takes the name and
 * version from the given file, then reads dependencies.config from the same directory into the
 * dependency list. A missing descriptor leaves every field at its empty default, so Loaded reports
 * false. A missing dependencies file only leaves the list empty. Installed comes from neither file
 * and can only be set from inside the assembly.
 */
using System;
using System.Xml;
using System.IO;
using System.Collections.Generic;

namespace Nordenex.Modules
{
    public class BXModuleConfig
    {
        private bool installed;
        private string moduleId = string.Empty;
        private string version = string.Empty;
        private List<BXModuleDependency> dependencies = new List<BXModuleDependency>();
        /// <summary>
        /// Only the /module/name and /module/version elements are read, and either one may be
        /// absent. If the file exists but is not well-formed XML, the exception from
        /// XmlDocument.Load reaches the caller.
        /// </summary>
        public BXModuleConfig(string path)
        {
            FileInfo file = new FileInfo(path);
            // Returning here also skips the dependency file, because that file is located relative
            // to this descriptor's directory.
            if (!file.Exists)
                return;

            using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read))
            {
                using (XmlReader xr = XmlReader.Create(fs))
                {
                    XmlDocument doc = new XmlDocument();
                    doc.Load(xr);

                    XmlNode nameNode = doc.SelectSingleNode("/module/name");
                    if (nameNode != null)
                    {
                        moduleId = nameNode.InnerText;
                    }

                    XmlNode versionNode = doc.SelectSingleNode("/module/version");
                    if (versionNode != null)
                    {
                        version = versionNode.InnerText;
                    }

                    // For a descriptor at Modules/main/module.config this reads
                    // Modules/main/dependencies.config.
                    GetDependencies(Path.Combine(file.Directory.FullName,"dependencies.config"));
                }
            }
        }

        /// <summary>
        /// Each module element directly under the root dependencies element becomes a version
        /// dependency. One whose Init returns false is dropped, and the others are appended to the
        /// existing list in document order.
        /// </summary>
        private void GetDependencies(string path)
        {
            if (!File.Exists(path))
                return;
            using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read))
            {
                using (XmlReader xr = XmlReader.Create(fs))
                {
                    XmlDocument doc = new XmlDocument();
                    doc.Load(xr);

                    XmlNode root = doc.SelectSingleNode("/dependencies");
                    if (root != null)
                    {
                        XmlNodeList modules = root.SelectNodes("module");
                        if (modules != null)
                        {
                            foreach(XmlNode module in modules)
                            {
                                BXModuleVersionDependency dependency = new BXModuleVersionDependency();
                                if (dependency.Init(module))
                                    dependencies.Add(dependency);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Идентификатор модуля
        /// </summary>
        public string ModuleId
        {
            get { return moduleId; }
        }
        /// <summary>
        /// Версия модуля
        /// </summary>
        public string Version
        {
            get { return version; }
        }

        /// <summary>
        /// Зависимости модуля
        /// </summary>
        public List<BXModuleDependency> Dependencies
        {
            get { return dependencies; }
            // Assigning replaces the whole list, including anything read from dependencies.config.
            set { dependencies = value; }
        }

        public bool Installed
        {
            get { return installed; }
            internal set { installed = value; }
        }

        public bool Loaded
        {
            // Both values must be non-empty, so a descriptor with a name but no version still
            // counts as not loaded.
            get { return !string.IsNullOrEmpty(version) && !string.IsNullOrEmpty(moduleId); }
        }
    }
}
