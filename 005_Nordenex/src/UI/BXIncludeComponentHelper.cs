using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.Compilation;

using Nordenex.IO;
using Nordenex.Components;

namespace Nordenex.UI
{
    /// <summary>
    /// Исключение для отсутствующего файла.
    /// </summary>
    public abstract class FileException : Exception
    {
        /// <summary>
        /// Путь к файлу.
        /// </summary>
        protected string _filePath = string.Empty;
        /// <summary>
        /// Путь к файлу.
        /// </summary>
        public string FilePath
        {
            get
            {
                return _filePath;
            }
        }

        /// <summary>
        /// Создает исключение для отсутствующего файла.
        /// </summary>
        /// <param name="filePath">Путь к файлу.</param>
        protected FileException(string filePath)
            : base()
        {
            _filePath = filePath;
        }
    }

    /// <summary>
    /// Исключение для отсутствующего файла.
    /// </summary>
    public class FileIsNotFoundException : FileException
    {
        /// <summary>
        /// Создает исключение для отсутствующего файла.
        /// </summary>
        /// <param name="filePath">Путь к файлу.</param>
        public FileIsNotFoundException(string filePath)
            : base(filePath)
        {
        }
    }

    /// <summary>
    /// Исключение для пустого файла.
    /// </summary>
    public class FileIsEmptyException : FileException
    {
        /// <summary>
        /// Создает исключение для пустого файла.
        /// </summary>
        /// <param name="filePath">Путь к файлу.</param>
        public FileIsEmptyException(string filePath)
            : base(filePath)
        {
        }
    }

    /// <summary>
    /// Исключение для объекта внутри файла.
    /// </summary>
    public abstract class ElementException : Exception
    {
        /// <summary>
        /// Путь к файлу.
        /// </summary>
        protected string _filePath = string.Empty;
        /// <summary>
        /// Путь к файлу.
        /// </summary>
        public string FilePath
        {
            get
            {
                return _filePath;
            }
        }
        /// <summary>
        /// ID объекта.
        /// </summary>
        protected string _elementID = string.Empty;
        /// <summary>
        /// ID объекта.
        /// </summary>
        public string ElementID
        {
            get
            {
                return _elementID;
            }
        }

        /// <summary>
        /// Создает исключение для объекта внутри файла.
        /// </summary>
        /// <param name="filePath">Путь к файлу.</param>
        /// <param name="elementID">ID объекта.</param>
        protected ElementException(string filePath, string elementID)
            : base()
        {
            _filePath = filePath;
            _elementID = elementID;
        }
    }

    /// <summary>
    /// Исключение для отсутствующего объекта внутри файла.
    /// </summary>
    public class ElementIsNotFoundException : ElementException
    {
        /// <summary>
        /// Создает исключение для отсутствующего объекта внутри файла.
        /// </summary>
        /// <param name="filePath">Путь к файлу.</param>
        /// <param name="elementID">ID объекта.</param>
        public ElementIsNotFoundException(string filePath, string elementID)
            : base(filePath, elementID)
        {
        }
    }

    /// <summary>
    /// Исключение для объекта содержащего ошибку в аттрибутах.
    /// </summary>
    public class ElementAttributesParsingException : ElementException
    {
        /// <summary>
        /// Создает исключение для объекта содержащего ошибку в аттрибутах.
        /// </summary>
        /// <param name="filePath">Путь к файлу.</param>
        /// <param name="elementID">ID объекта.</param>
        public ElementAttributesParsingException(string filePath, string elementID)
            : base(filePath, elementID)
        {
        }
    }

    /// <summary>
    /// Исключение для объекта черт имя компонента.
    /// </summary>
    public class ElementComponentNameIsNotFoundException : ElementException
    {
        /// <summary>
        /// Создает исключение для объекта внутри файла.
        /// </summary>
        /// <param name="filePath">Путь к файлу.</param>
        /// <param name="elementID">ID объекта.</param>
        public ElementComponentNameIsNotFoundException(string filePath, string elementID)
            : base(filePath, elementID)
        {
        }
    }

    /// <summary>
    /// Исключение для объекта черт имя компонента.
    /// </summary>
    public abstract class ComponentException : Exception
    {
        /// <summary>
        /// Имя компонента.
        /// </summary>
        protected string _name = string.Empty;
        /// <summary>
        /// Имя компонента.
        /// </summary>
        public string Name
        {
            get
            {
                return _name;
            }
        }

        /// <summary>
        /// Создает исключение для объекта черт имя компонента.
        /// </summary>
        /// <param name="name">Имя компонента.</param>
        protected ComponentException(string name)
            : base()
        {
            _name = name;
        }
    }

    /// <summary>
    /// Исключение для объекта черт имя компонента.
    /// </summary>
    public class ComponentPathIsNotFoundException : ComponentException
    {
        /// <summary>
        /// Создает исключение для объекта черт имя компонента.
        /// </summary>
        /// <param name="name">Имя компонента.</param>
        public ComponentPathIsNotFoundException(string name)
            : base(name)
        {
        }
    }

    /// <summary>
    /// Исключение для объекта черт имя компонента.
    /// </summary>
    public class ComponentCreationFailedException : ComponentException
    {
        /// <summary>
        /// Путь к файлу.
        /// </summary>
        protected string _filePath = string.Empty;
        /// <summary>
        /// Путь к файлу.
        /// </summary>
        public string FilePath
        {
            get
            {
                return _filePath;
            }
        }

        /// <summary>
        /// Создает исключение для объекта черт имя компонента.
        /// </summary>
        /// <param name="name">Имя компонента.</param>
        /// <param name="filePath">Путь к файлу.</param>
        public ComponentCreationFailedException(string name, string filePath)
            : base(name)
        {
            _filePath = filePath;
        }
    }

    /// <summary>
    /// Помощник при работе с BXComponent-ами внутри файла.
    /// </summary>
    public static class BXIncludeComponentHelper
    {
        private static readonly string _startTag = "<bx:IncludeComponent";
        /// <summary>
        /// {0} is inserted unescaped into the pattern, so regex characters in elementID change the
        /// match; id may use either quote style.
        /// </summary>
        private static readonly string _startTagWithIdTemplate = @"<bx\:IncludeComponent\s*[^>]*(?:id\s*=\s*""{0}""|id\s*=\s*'{0}')";
        /// <summary>
        /// \G makes the matches contiguous: parsing stops at the first text that is not an
        /// attribute, such as "&gt;".
        /// </summary>
        private static readonly Regex _rxComponentAttributes =
            new Regex(
                    @"\G(?:\s*(?<attrname>\w[-\w:]*)(?:" +
            // значение в кавычках
                    @"\s*=\s*\""(?<attrval>[^\""]*)\""" + '|' +
                    @"\s*=\s*'(?<attrval>[^']*)'" + '|' +
                    @"\s*=\s*\""(?<attrval><%\s*\$.*?%>)\""" + '|' +
                    @"\s*=\s*'(?<attrval><%\s*\$.*?%>)'" + '|' +
                    @"\s*=\s*(?<attrval>[^\s=/>]*)" + '|' +
            // может и без них
                    @"(?<attrval>\s*?)))",
                    RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.Compiled | RegexOptions.Singleline);

        /// <summary>
        /// Читает компнента из файла.
        /// </summary>
        /// <param name="filePath">Путь к файлу с компонентом.</param>
        /// <param name="elementID">ID компонента внутри файла.</param>
        /// <param name="requiredParameters">Множество необходимых параметров.</param>
        /// <returns>Сформированный компонент.</returns>
        /// <exception cref="System.ArgumentException">Если filePath или elementID равны null или пустой строке.</exception>
        /// <exception cref="Nordenex.UI.FileIsNotFoundException">Если файл не найден.</exception>
        /// <exception cref="Nordenex.UI.FileIsEmptyException">Если файл пустой.</exception>
        /// <exception cref="Nordenex.UI.ElementIsNotFoundException">Если компонент не найден.</exception>
        /// <exception cref="Nordenex.UI.ElementAttributesParsingException">Если найден компонент, но не читаются аттрибуты.</exception>
        /// <exception cref="Nordenex.UI.ElementComponentNameIsNotFoundException">Если найден компонент, но не определено имя компонента.</exception>
        /// <exception cref="Nordenex.UI.ComponentPathIsNotFoundException">Если не определен путь к компоненту.</exception>
        /// <exception cref="Nordenex.UI.ComponentCreationFailedException">Если не создался экземпляр компонента.</exception>
        [SuppressMessage("Microsoft.Security", "CA2122:DoNotIndirectlyExposeMethodsWithLinkDemands")]
        public static BXComponent ReadFromFile(string filePath, string elementID, string[] requiredParameters)
        {
            if (string.IsNullOrEmpty(filePath))
            {
                throw new ArgumentException("Is not defined!", "filePath");
            }
            if (string.IsNullOrEmpty(elementID))
            {
                throw new ArgumentException("Is not defined!", "elementID");
            }

            if (!BXSecureIO.FileExists(filePath))
            {
                throw new FileIsNotFoundException(filePath);
            }
            string fileContent = BXSecureIO.FileReadAllText(filePath);
            if (string.IsNullOrEmpty(fileContent))
            {
                throw new FileIsEmptyException(filePath);
            }

            // The first tag whose id matches is used, even when others follow.
            Regex rxComponentById = new Regex(string.Format(_startTagWithIdTemplate, elementID), RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.Singleline);
            Match mComponent = rxComponentById.Match(fileContent);
            if (!mComponent.Success)
            {
                throw new ElementIsNotFoundException(filePath, elementID);
            }
            int position = mComponent.Index;
            // Attribute parsing starts right after "<bx:IncludeComponent", whatever the tag's
            // exact casing.
            string componentInnerText = fileContent.Substring(position + _startTag.Length);
            Match mComponentAttributes = _rxComponentAttributes.Match(componentInnerText);
            if (!mComponentAttributes.Success)
            {
                throw new ElementAttributesParsingException(filePath, elementID);
            }

            string componentName = string.Empty;
            Dictionary<string, string> parsedAttributes = null;
            for (; mComponentAttributes.Success; mComponentAttributes = mComponentAttributes.NextMatch())
            {
                string attrName = mComponentAttributes.Groups["attrname"].Value.ToLowerInvariant();
                string attrValue = mComponentAttributes.Groups["attrval"].Value;
                // Expressions like <%$ ... %> are kept as written; other values are HTML-decoded.
                if (!BXDynamicExpressionHelper.IsExpression(attrValue))
                {
                    attrValue = HttpUtility.HtmlDecode(attrValue);
                }
                if (string.Equals(attrName, "componentname", StringComparison.Ordinal))
                {
                    componentName = attrValue;
                }
                else if (!string.Equals(attrName, "runat", StringComparison.Ordinal) &&
                    !string.Equals(attrName, "id", StringComparison.Ordinal))
                {
                    // A null or empty requiredParameters means all attributes are kept; otherwise
                    // only the listed names, ignoring case.
                    if (requiredParameters == null ||
                        requiredParameters.Length == 0 ||
                        Array.FindIndex(requiredParameters, (item) => string.Equals(item, attrName, StringComparison.OrdinalIgnoreCase)) >= 0)
                    {
                        if (parsedAttributes == null)
                        {
                            parsedAttributes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                        }
                        // A repeated attribute keeps its last value.
                        parsedAttributes[attrName] = attrValue;
                    }
                }
            }

            if (string.IsNullOrEmpty(componentName))
            {
                throw new ElementComponentNameIsNotFoundException(filePath, elementID);
            }

            string componentPath = BXComponentManager.GetPath(componentName);
            if (string.IsNullOrEmpty(componentPath))
            {
                throw new ComponentPathIsNotFoundException(componentName);
            }

            BXComponent component = (BXComponent)BuildManager.CreateInstanceFromVirtualPath(componentPath, typeof(BXComponent));
            if (component == null)
            {
                throw new ComponentCreationFailedException(componentName, componentPath);
            }

            component.ID = elementID;
            component.Name = componentName;

            // The definition is preloaded and the parameters reset before assigning values, then
            // the full definition is loaded so that it applies to the parsed parameters.
            component.ForcePreLoadComponentDefinition();
            component.ResetParameters();
            if (parsedAttributes != null)
            {
                foreach (string key in parsedAttributes.Keys)
                {
                    component.Parameters[key] = parsedAttributes[key];
                }
            }
            component.ForceLoadComponentDefinition();

            return component;
        }

        /// <summary>
        /// Читает компнента из файла.
        /// </summary>
        /// <param name="filePath">Путь к файлу с компонентом.</param>
        /// <exception cref="System.ArgumentException">Если filePath или elementID равны null или пустой строке.</exception>
        public static BXComponent ReadFromFile(string filePath, string elementID)
        {
            return ReadFromFile(filePath, elementID, null);
        }
    }
}
