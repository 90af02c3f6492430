using System;
using System.Collections.Generic;
using System.Web;
using System.Runtime.Remoting;

using Nordenex.DataTypes;
using Nordenex.DataLayer;

namespace Nordenex.Modules
{
    /// <summary>
    /// Enumerates possible result of execute command operation.
    /// </summary>
    public enum BXCommandResultType
    {
        Undefined = 0,
        /// <summary>
        /// The command succeeded; Success, Succes and AdministrativeMenuItems are other names of it.
        /// </summary>
        Ok = 1,
        Success = Ok,
        Succes = Ok,
        AdministrativeMenuItems = Ok,
        /// <summary>
        /// The command failed; the names below are other names of it.
        /// </summary>
        Error = 2,
        Failure = Error,
        Fail = Error,
        Failed = Error,
        Fatal = Error,
        UnknownError = Error,
        ExecutionAborted = Error,
        Cancel = 3,
        Warning = 4,
        Skipped = 5,
        NoActionRequired = 6,
        CommandCreated = 7
    }

    /// <summary>
    /// The command executing results.
    /// </summary>
    public class BXCommandResult
    {
        private BXCommandResultType _commandResult;

        private string _exceptionCode;
        private string _exceptionMessage;
        private Exception _exception;

        private object _result;

        /// <summary>
        /// Initializes a new instance of the <see cref="BXCommandResult"/> class with a specified command result type.
        /// </summary>
        /// <param name="pCommandResult">The result of command execution</param>
        public BXCommandResult(BXCommandResultType pCommandResult)
        {
            _commandResult = pCommandResult;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="BXCommandResult"/> class with a specified command result type
        /// and command result to return.
        /// </summary>
        /// <param name="pCommandResult">The result of command execution</param>
        /// <param name="pResult">The result to return after command execution</param>
        public BXCommandResult(BXCommandResultType pCommandResult, object pResult)
        {
            _commandResult = pCommandResult;

            _result = pResult;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="BXCommandResult"/> class with a specified command result type
        /// and exception details.
        /// </summary>
        /// <param name="pCommandResult">The result of command execution</param>
        /// <param name="pExceptionCode">The error code</param>
        /// <param name="pExceptionMessage">The error message</param>
        /// <param name="pException">The exception details</param>
        public BXCommandResult(BXCommandResultType pCommandResult, string pExceptionCode, string pExceptionMessage, Exception pException)
        {
            _commandResult = pCommandResult;

            _exceptionCode = pExceptionCode;
            _exceptionMessage = pExceptionMessage;
            _exception = pException;
        }

        /// <summary>
        /// The result of command execution.
        /// </summary>
        public BXCommandResultType CommandResult
        {
            get
            {
                return _commandResult;
            }

            set
            {
                _commandResult = value;
            }
        }

        /// <summary>
        /// The error code thrown in exceptions
        /// </summary>
        public string ExceptionCode
        {
            get
            {
                return _exceptionCode;
            }
            set
            {
                _exceptionCode = value;
            }
        }

        /// <summary>
        /// The error message thrown in exceptions.
        /// </summary>
        public string ExceptionMessage
        {
            get
            {
                return _exceptionMessage;
            }
            set
            {
                _exceptionMessage = value;
            }
        }

        /// <summary>
        /// Exception details.
        /// </summary>
        public Exception Exception
        {
            get
            {
                return _exception;
            }

            set
            {
                _exception = value;
            }
        }

        public object Result
        {
            get
            {
                return _result;
            }
            set
            {
                _result = value;
            }
        }
    }

    /// <summary>
    /// A message carried to listeners by BXMediator; listeners write results back into it by code.
    /// </summary>
    public class BXCommand
    {
        string _action;
        string _namespace;
        object _source;
        string[] _filter;

        CommandCallback callback;

        BXParamsBag<object> _parameters;

        string _exceptionCode;
        string _exceptionMessage;
        Exception _exception;

        Dictionary<string, BXCommandResult> _commandResultDict;

        /// <summary>
        /// the namespace 
        /// </summary>
        public string ActionNamespace
        {
            get
            {
                // A null namespace reads as empty so Action never gains a leading dot.
                if (string.IsNullOrEmpty(_namespace)) return string.Empty;
                return _namespace;
            }
            set
            {
                _namespace = value;
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="BXCommand"/> class.
        /// </summary>
        public BXCommand()
        {
            _parameters = new BXParamsBag<object>();
            _commandResultDict = new Dictionary<string, BXCommandResult>();
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="BXCommand"/> class.
        /// </summary>
        /// <param name="action">The action to execute.</param>
        public BXCommand(string action)
            : this()
        {
            if (string.IsNullOrEmpty(action))
            {
                throw new ArgumentNullException("action");
            }

            this.Action = action;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="BXCommand"/> class.
        /// </summary>
        /// <param name="action">The action to execute.</param>
        /// <param name="filterNS">The list of namespaces which you would like to receive message from.</param>
        public BXCommand(string action, string[] filterNS)
            : this(action)
        {
            // A null or empty namespace filter is rejected; use the single-argument constructor
            // for no filter.
            if (filterNS == null || filterNS.Length <= 0)
            {
                throw new ArgumentNullException("filterNS");
            }

            this.FilterListeners = filterNS;
        }

        /// <summary>
        /// The action to execute.
        /// </summary>
        public string Action
        {
            get
            {
                string strTmp = string.Empty;
                // Action is the namespace plus a dot plus the raw action, e.g. namespace "A.B" and
                // action "Save" give "A.B.Save".
                if (!string.IsNullOrEmpty(this.ActionNamespace)) strTmp = this.ActionNamespace + ".";
                return strTmp + _action;
            }
            set
            {
                _action = value;
            }
        }

        /// <summary>
        /// The filter of namespaces which you would like to receive messages from.
        /// </summary>
        public string[] FilterListeners
        {
            get
            {
                return _filter;
            }
            set
            {
                _filter = value;
            }
        }

        /// <summary>
        /// The parameters list for action.
        /// </summary>
        public BXParamsBag<object> Parameters
        {
            get
            {
                return _parameters;
            }
        }

        /// <summary>
        /// Gets the result status of command.
        /// </summary>
        public BXCommandResultType CommandResult
        {
            get
            {
                // No results gives Undefined; otherwise this is the value of the last one
                // enumerated, not a combination of all.
                BXCommandResultType result = BXCommandResultType.Undefined;

                if (this.CommandResultDictionary.Count == 0)
                {
                    return result;
                }

                foreach (BXCommandResult cmdResult in this.CommandResultDictionary.Values)
                {
                    result = cmdResult.CommandResult;
                }

                return result;
            }
        }

        /// <summary>
        /// Gets the exception message set by the action performer.
        /// </summary>
        public string ExceptionMessage
        {
            get
            {
                return _exceptionMessage;
            }
        }

        /// <summary>
        /// Gets the exception code set by the action performer.
        /// </summary>
        public string ExceptionCode
        {
            get
            {
                return _exceptionCode;
            }
        }

        /// <summary>
        /// Gets the exception set by the action performer.
        /// </summary>
        public Exception Exception
        {
            get
            {
                return _exception;
            }
        }

        /// <summary>
        /// Gets the dictionary of the command result set by the action performer.
        /// </summary>
        public Dictionary<string, BXCommandResult> CommandResultDictionary
        {
            get
            {
                return _commandResultDict;
            }
        }

        /// <summary>
        /// The source sent the action.
        /// </summary>
        public object Source
        {
            get
            {
                return _source;
            }
            set
            {
                _source = value;
            }
        }

        public CommandCallback CallbackFunction
        {
            get
            {
                return this.callback;
            }

            set
            {
                this.callback = value;
            }
        }

        /// <summary>
        /// Adds the new command result to the result dictionary that the listener sets.
        /// </summary>
        /// <param name="code">The operation code.</param>
        /// <param name="commandResult">The <see cref="BXCommandResult"/> object.</param>
        public void AddCommandResult(string code, BXCommandResult commandResult)
        {
            // The first result for a code is kept and later ones for the same code are dropped,
            // while the exception fields below always take the latest call.
            if (!this.CommandResultDictionary.ContainsKey(code))
            {
                this.CommandResultDictionary.Add(code, commandResult);
            }

            _exceptionCode = commandResult.ExceptionCode;
            _exceptionMessage = commandResult.ExceptionMessage;
            _exception = commandResult.Exception;
        }

        /// <summary>
        /// Adds the new command result to result dictionary that the listener sets.
        /// </summary>
        /// <param name="code">The operation code.</param>
        /// <param name="commandResultType">The operation result.</param>
        public void AddCommandResult(string code, BXCommandResultType commandResultType)
        {
            if (!this.CommandResultDictionary.ContainsKey(code))
            {
                this.CommandResultDictionary.Add(code, new BXCommandResult(commandResultType));
            }

            // A result without error details clears any error recorded by an earlier listener.
            _exceptionCode = null;
            _exceptionMessage = null;
            _exception = null;
        }

        /// <summary>
        /// Adds the new command result to result dictionary that the listener sets.
        /// </summary>
        /// <param name="code">The operation code.</param>
        /// <param name="commandResultType">The operation result.</param>
        /// <param name="exceptionCode">The exception code.</param>
        /// <param name="exceptionMessage">The exception message.</param>
        /// <param name="exception">The <see cref="Exception"/> object.</param>
        public void AddCommandResult(string code, BXCommandResultType commandResultType, string exceptionCode, string exceptionMessage, Exception exception)
        {
            if (!this.CommandResultDictionary.ContainsKey(code))
            {
                this.CommandResultDictionary.Add(code, new BXCommandResult(commandResultType, exceptionCode, exceptionMessage, exception));
            }

            _exceptionCode = exceptionCode;
            _exceptionMessage = exceptionMessage;
            _exception = exception;
        }

        /// <summary>
        /// Adds a parameters.
        /// </summary>
        public virtual BXCommand AddP(string key, Object value)
        {
            this.Parameters.Add(key, value);
            return this;
        }

        /// <summary>
        /// Removes a parameters.
        /// </summary>
        public virtual BXCommand RemoveP(string key)
        {
            if (this.Parameters.ContainsKey(key))
            {
                this.Parameters.Remove(key);
            }

            return this;
        }

        /// <summary>
        /// Removes all parameter.
        /// </summary>
        public virtual BXCommand ClearP()
        {
            this.Parameters.Clear();
            return this;
        }

        /// <summary>
        /// Sends the action.
        /// </summary>
        public virtual BXCommand Send()
        {
            // Sending without a caller always clears the namespace, so the bare action name is
            // sent.
            this.ActionNamespace = string.Empty;
            this.Send((Type)null);
            return this;
        }

        /// <summary>
        /// Sends the action with a source.
        /// </summary>
        /// <param name="caller">The action-caller.</param>
        public virtual BXCommand Send(object caller)
        {
            this.Send(caller, true);
            return this;
        }

        /// <summary>
        /// Sends the action with a source type.
        /// </summary>
        /// <param name="caller">The source type</param>
        public virtual BXCommand Send(Type caller)
        {
            try
            {
                // A type sender sets no source object; a null type keeps any namespace already
                // set.
                this.Source = null;
                if (caller != null)
                {
                    this.ActionNamespace = caller.FullName;
                }
            }
            catch
            { }

            BXMediator.SendMessage(this);
            return this;
        }

        /// <summary>
        /// Sends the action with a source.
        /// </summary>
        /// <param name="caller">The command sender.</param>
        /// <param name="nsPrefix">Whether to add a namespace for the command sender.</param>
        public virtual BXCommand Send(object caller, bool nsPrefix)
        {
            this.Source = caller;

            // With nsPrefix false the namespace is cleared; with true and a null caller any
            // earlier namespace is kept.
            if (!nsPrefix)
            {
                this.ActionNamespace = string.Empty;
            }

            if (nsPrefix && caller != null)
            {
                try
                {
                    Type type = caller.GetType();
                    // The namespace becomes the caller's full type name, so Action becomes for
                    // example "Ns.Cls.Save".
                    this.ActionNamespace = type.FullName;
                }
                catch
                { }
            }

            BXMediator.SendMessage(this);
            return this;
        }

        public object Callback(params object[] parameters)
        {
            // With no callback set this returns null instead of throwing.
            if (this.callback != null)
            {
                return this.callback(parameters);
            }

            return null;
        }

        public delegate object CommandCallback(params object[] parameters);
    }
}
