using System;
using System.Collections.Generic;

using Nordenex.Modules;

namespace Nordenex.DataLayer
{
    /// <summary>
    /// Результат операции.
    /// </summary>
    public class BXModifyStatus
    {
        private BXModifyStatusResult result;
        /// <summary>
        /// Результат операции.
        /// </summary>
        public BXModifyStatusResult Result
        {
            get { return result; }
            set { result = value; }
        }
        private List<Exception> exceptions;
        /// <summary>
        /// Исключения в случае возникновения ошибки в процессе выполнения операции.
        /// </summary>
        public List<Exception> Exceptions
        {
            get { return exceptions; }
        }

        /// <summary>
        /// Создает объект описания результата операции.
        /// </summary>
        public BXModifyStatus()
        {
            // Exceptions stays null until the first exception is added; readers must handle a null
            // list.
            result = BXModifyStatusResult.Undefined;
            exceptions = null;
        }

        /// <summary>
        /// Создает объект описания результата операции.
        /// </summary>
        /// <param name="result">Результат операции.</param>
        public BXModifyStatus(BXModifyStatusResult result) : this()
        {
            this.result = result;
        }

        /// <summary>
        /// Создает объект описания результата операции.
        /// </summary>
        /// <param name="result">Результат операции.</param>
        /// <param name="exception">Объект исключения.</param>
        public BXModifyStatus(BXModifyStatusResult result, Exception exception)
            : this(result)
        {
            // A null exception argument is still stored as a list entry.
            exceptions = new List<Exception>();
            exceptions.Add(exception);
        }

        /// <summary>
        /// Добавляет объект исключения.
        /// </summary>
        public void AddException(Exception exception)
        {
            if (exceptions == null)
            {
                exceptions = new List<Exception>();
            }
            exceptions.Add(exception);
        }

        /// <summary>
        /// Добавляет объект исключения.
        /// </summary>
        public void AddException(BXModifyStatusResult result, Exception exception)
        {
            // The exception is stored before the result changes, so Result always matches the most
            // recently added error.
            this.AddException(exception);
            this.result = result;
        }

        /// <summary>
        /// Выбрасывает исключение. По-умолчанию выбрасывает исключение только в случае возникновения ошибки.
        /// </summary>
        public void TryThrowException()
        {
            this.TryThrowException(true);
        }

        /// <summary>
        /// Выбрасывает исключение, если параметр throwErrorOnly равен false и результат операции не равен BXModifyStatusResult.Success.
        /// </summary>
        /// <param name="throwErrorOnly">Выбрасывает ли исключение только в случае ошибки. Если false, то выбрасывается исключение в случае если результат отличен от Success.</param>
        public void TryThrowException(bool throwErrorOnly)
        {
            // With the default true, only Error throws; Undefined and other non-Success results
            // return silently.
            if (throwErrorOnly && Result != BXModifyStatusResult.Error)
            {
                return;
            }

            // Reached when throwErrorOnly is false, or when the result is Error.
            if (Result != BXModifyStatusResult.Success)
            {
                // собираем исключения
                List<string> messages = new List<string>();
                if(this.Exceptions != null)
                {
                    foreach (Exception exception in this.Exceptions)
                    {
                        // Nested BXEventException messages are flattened one by one, so a rethrow
                        // keeps every message and not only the first.
                        if (exception is BXEventException)
                        {
                            foreach (string message in (exception as BXEventException).Messages)
                            {
                                messages.Add(message);
                            }
                        }
                        else
                        {
                            messages.Add(exception.Message);
                        }
                    }
                }

                // Throws even when no exceptions were collected; the resulting BXEventException
                // then has no messages and an empty Message.
                throw new BXEventException(messages);
            }
        }
    }
}
