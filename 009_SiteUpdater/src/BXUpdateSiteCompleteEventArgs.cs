/*
 * Carries the outcome of a site update to event handlers. It holds a success flag, the exception
 * and message on failure, and the new version of each module and language. Every value is a plain
 * settable property, so whoever raises the event fills it in.
 */
using System;
using System.Collections.Generic;

namespace SiteUpdater
{
    public class BXUpdateSiteCompleteEventArgs : EventArgs
    {
        bool updateSucceeded;
        Exception failureException;
        string errorMessage;
        /// <summary>
        /// Each dictionary maps a name to its new BXUpdaterVersion. It stays null unless the raiser
        /// assigns one.
        /// </summary>
        Dictionary<string, BXUpdaterVersion> newModuleVersions;
        Dictionary<string, BXUpdaterVersion> newLanguageVersions;

        public bool UpdateSucceeded
        {
            get { return updateSucceeded; }
            set { updateSucceeded = value; }
        }
        public Exception FailureException
        {
            get { return failureException; }
            set { failureException = value; }
        }
        public string ErrorMessage
        {
            get { return errorMessage; }
            set { errorMessage = value; }
        }
        public Dictionary<string, BXUpdaterVersion> NewModuleVersions
        {
            get { return newModuleVersions; }
            set { newModuleVersions = value; }
        }
        public Dictionary<string, BXUpdaterVersion> NewLanguageVersions
        {
            get { return newLanguageVersions; }
            set { newLanguageVersions = value; }
        }
    }
}
