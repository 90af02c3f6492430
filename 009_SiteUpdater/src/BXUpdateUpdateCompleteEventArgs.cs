/*
 * Carries the outcome of an update as a success flag plus an optional exception and message. All
 * three are plain settable properties filled in by whoever raises the event.
 */
using System;

namespace SiteUpdater
{
    public class BXUpdateUpdateCompleteEventArgs : EventArgs
    {
        bool updateSucceeded;
        Exception failureException;
        string errorMessage;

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
    }
}
