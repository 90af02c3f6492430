/*
 * Security exception raised for a file operation that is not permitted. It keeps the path and the
 * operation name, and its Message is a fixed English sentence built once in the constructor from
 * both.
 */
using System;
using System.Security;

namespace Nordenex.Security
{
    public class BXFilePermissionException : SecurityException
    {
        private string path;
        private string operation;
        private string message;
        public BXFilePermissionException(string path, string operation)
        {
            this.path = path;
            this.operation = operation;
            message = String.Format("Unauthorized operation '{0}' for path '{1}'", operation, path);
        }

        public string Path
        {
            get { return path; }
        }
        public string Operation
        {
            get { return operation; }
        }

        public override string Message
        {
            get
            {
                return message;
            }
        }
    }
}
