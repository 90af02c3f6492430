/*
 * Describes a requirement that another module be installed, optionally at a minimum version. A
 * dependency is first filled from an XML node by Init, which reads its id and version attributes.
 * It is then checked by Validate, which looks the module up through the module factory. When a
 * check fails, Validate leaves a localized message in ValidationError for the caller to show.
 */
using System;
using System.Xml;
using Nordenex;
using Nordenex.Main;
using Nordenex.Modules;

namespace Nordenex.Modules
{
    /// <summary>
    /// Subclasses read their settings in Init and check them in Validate; ValidationError stays
    /// null until a subclass sets it after a failed check.
    /// </summary>
    public abstract class BXModuleDependency
    {
        #region Private fields
        private string validationError = null;
        #endregion

        #region Public properies
        /// <summary>
        /// Validation error
        /// </summary>
        public string ValidationError
        {
            get { return validationError; }
            set { validationError = value; }
        }
        #endregion

        #region Public methods
        /// <summary>
        /// Module dependency initialization
        /// </summary>
        /// <param name="xmlNode">Xml node</param>
        /// <returns>True if initialization was successfull</returns>
        public abstract bool Init(XmlNode xmlNode);
        /// <summary>
        /// Validate module dependency
        /// </summary>
        /// <returns>True if check was successfull</returns>
        public abstract bool Validate();
        #endregion
    }

    public class BXModuleVersionDependency : BXModuleDependency
    {
        #region Private fields
        private string moduleId = string.Empty;
        private string version = string.Empty;
        #endregion

        #region Public properties

        public BXModuleVersionDependency() { }

        /// <summary>
        /// Version
        /// </summary>
        public string Version
        {
            get { return version; }
            set { version = value; }
        }

        /// <summary>
        /// Module Id
        /// </summary>
        public string ModuleId
        {
            get { return moduleId; }
            set { moduleId = value; }
        }
        #endregion

        #region Public methods
        /// <summary>
        /// Module dependency initialization
        /// </summary>
        /// <param name="xmlNode">Xml node</param>
        /// <returns>True if initialization was successfull</returns>
        public override bool Init(XmlNode xmlNode)
        {
            // A null node gives false without touching the fields.
            if (xmlNode == null) return false;

            XmlAttribute xmlId       = xmlNode.Attributes["id"];
            XmlAttribute xmlVersion  = xmlNode.Attributes["version"];

            // An absent attribute leaves its field as it was, so an instance initialized twice
            // keeps values from the earlier node.
            if (xmlId != null) moduleId = xmlId.Value;
            if (xmlVersion != null) version = xmlVersion.Value;

            // Only the id is required: a node with a version but a missing or empty id fails,
            // while an id with no version succeeds.
            return !string.IsNullOrEmpty(moduleId);
        }
        
        /// <summary>
        /// Validate module dependency
        /// </summary>
        /// <returns>True if check was successfull</returns>
        public override bool Validate()
        {
            BXModule module = BXModuleFactory.GetFactory().GetModule(moduleId);
            
            // A module the factory does not return and one that is known but not installed produce
            // the same message.
            if (module == null || !module.IsInstalled)
            {
                ValidationError = string.Format(BXMain.GetModuleMessage("Modules", "Error.ModuleIsNotInstalled"), BXModuleManager.GetModuleName(moduleId));
                return false;
            }
            
            // The version check runs only when both the required and installed versions are given;
            // if either is empty, any installed version passes.
            if (!string.IsNullOrEmpty(version) && !string.IsNullOrEmpty(module.Version))
            {
                Version version1 = new Version(version);
                Version version2 = new Version(module.Version);

                // Example: required 2.1 against installed 2.0.5 gives 2.1 > 2.0.5, so the check
                // fails, while required 2.0 against 2.0.5 passes; each string must parse as
                // System.Version or its constructor throws.
                if (version1 > version2)
                {
                    ValidationError = string.Format(BXMain.GetModuleMessage("Modules", "Error.ModuleVersionIsRequired"), BXModuleManager.GetModuleName(moduleId), version1);
                    return false;
                }
            }

            return true;
        }
        #endregion
    }
}
