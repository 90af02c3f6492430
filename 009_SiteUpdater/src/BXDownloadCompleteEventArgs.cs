/*
 * Event data for a finished download, with read-write properties for a success flag, a failure
 * exception and message, and a string-keyed map of BXUpdaterVersion values; nothing checks that
 * these agree.
 */
using System;
using System.Collections.Generic;

namespace SiteUpdater
{
    public class BXDownloadCompleteEventArgs : EventArgs
    {
        private bool updateSucceeded;
        private Exception failureException;
        private string errorMessage;
        /// <summary>
        /// Stays null until set; the getter returns this same dictionary instance, so every handler
        /// sees changes made through it.
        /// </summary>
        private Dictionary<string, BXUpdaterVersion> newVersions;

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
        public Dictionary<string, BXUpdaterVersion> NewVersions
        {
            get { return newVersions; }
            set { newVersions = value; }
        }
    }
}
