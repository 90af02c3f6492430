using System.Web.UI;

namespace Nordenex
{
    /// <summary>
    /// Взаимодействие со слоем представления Public Model-View-Presenter
    /// </summary>
    public abstract class BXCustomTypePublicView
    {
        /// <summary>
        /// Set by Init; the GetHtml and Render overloads assume Init ran first.
        /// </summary>
        protected BXCustomProperty property;
        protected BXCustomField field;

        /// <summary>
        /// Инициализирует класс с необходимыми настройками
        /// </summary>
        /// <param name="property">Дополнительные свойства</param>
        /// <param name="field">Описание дополнительного поля</param>
        public virtual void Init(BXCustomProperty property, BXCustomField field)
        {
            this.property = property;
            this.field = field;
        }

        /// <summary>
        /// Взятие представления  HTML-вставки свойства объекта для публичного использования.
        /// </summary>
        /// <returns>Строка с HTML-вставкой поля.</returns>
        public string GetHtml()
        {
            // The overloads without arguments use no unique id and ", " as the separator between
            // the values of a multiple field.
            return GetHtml(null, ", ");
        }

        /// <summary>
        /// Взятие представления  HTML-вставки свойства объекта для публичного использования.
        /// </summary>
        /// <param name="seperatorHtml">Строка для разделения значений множественных свойств.</param>
        /// <returns>Строка с HTML-вставкой поля.</returns>
        public string GetHtml(string seperatorHtml)
        {
            // Passes a null unique id; when several views are on one page and need working
            // JavaScript, use the overload that takes a distinct id.
            return GetHtml(null, seperatorHtml);
        }

        /// <summary>
        /// Взятие представления  HTML-вставки свойства объекта для публичного использования.
        /// </summary>
        /// <param name="uniqueId">Для функционирования JavaScript значение должно отличаться друг от друга</param>
        /// <param name="separatorHtml">Строка для разделения значений множественных свойств.</param>
        /// <returns>Строка с HTML-вставкой поля.</returns>
        public abstract string GetHtml(string uniqueId, string separatorHtml);

        /// <summary>
        /// Приводит коллекцию свойств в визуальный вид и выводим их в поток.
        /// </summary>
        public void Render(HtmlTextWriter writer)
        {
            // Same defaults as GetHtml(): a null id and ", " between values.
            Render(null, ", ", writer);
        }

        /// <summary>
        /// Приводит коллекцию свойств в визуальный вид и выводим их в поток.
        /// </summary>
        public void Render(string separatorHtml, HtmlTextWriter writer)
        {
            Render(null, separatorHtml, writer);
        }

        /// <summary>
        /// Приводит коллекцию свойств в визуальный вид и выводим их в поток.
        /// </summary>
        /// <param name="uniqueId">Для функционирования JavaScript значение должно отличаться друг от друга</param>
        /// <param name="separatorHtml">Строка для разделения значений множественных свойств.</param>
        /// <param name="writer">Выводимый поток</param>
        public virtual void Render(string uniqueId, string separatorHtml, HtmlTextWriter writer)
        {
            // Rendering always goes through GetHtml, so a derived class only needs to override
            // this to write directly to the stream.
            writer.Write(GetHtml(uniqueId, separatorHtml));
        }

        /// <summary>
        /// Lets callers skip rendering a field that holds no values.
        /// </summary>
        public abstract bool IsEmpty { get; }
    }
}
