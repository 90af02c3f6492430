using System;
using System.Collections.Generic;

using Nordenex;

namespace Nordenex.Modules
{
    /// <summary>
    /// Exception для кидания пользовательских сообщений об ошибках
    /// </summary>
    public class BXEventException : Exception
    {
        private List<string> _messages;

        /// <summary>
        /// Создает исключение
        /// </summary>
        public BXEventException()
        {
            _messages = new List<string>();
        }

        /// <summary>
        /// Создает исключение
        /// </summary>
        /// <param name="message">Сообщение об ошибке</param>
        public BXEventException(string message)
            : this()
        {
            _messages.Add(message);
        }

        /// <summary>
        /// Создает исключение
        /// </summary>
        /// <param name="messages">Список сообщений</param>
        public BXEventException(string[] messages)
            : this()
        {
            // A null array throws here; null elements are kept as entries.
            foreach (string message in messages)
            {
                _messages.Add(message);
            }
        }

        /// <summary>
        /// A null list throws from ToArray before the base constructor runs.
        /// </summary>
        public BXEventException(List<string> messages)
            : this(messages.ToArray())
        { }

        /// <summary>
        /// Список сообщений
        /// </summary>
        public List<string> Messages
        {
            get { return _messages; }
        }

        /// <summary>
        /// Первое сообщение об ошибке
        /// </summary>
        public override string Message
        {
            get
            {
                // Message reports only the first entry; read Messages for all of them.
                if (_messages.Count > 0)
                {
                    return _messages[0];
                }
                else
                {
                    return string.Empty;
                }
            }
        }
    }
}
