/*
 * Base class for the per-tag BB-code handlers that the parser calls. The parser offers each tag to
 * AcceptsTag, then calls Open for an opening tag and Close with the content for the matching
 * closing tag. Open's return value is the content mode, which decides whether the parser handles
 * the inner content itself or hands it raw to Close. Produce gives a fresh copy, and Init must
 * attach the output writer before any output method is used. The protected Transfer and Process
 * helpers forward to that writer.
 */
namespace Nordenex.CommunicationUtility {
	/// <summary>
	/// Обработчик BB-кода для определённого тега. Из него получается обработчик для
	/// синтаксического анализатора <see cref="BXBBCodeParser"/>. На вход подаётся имя тега и
	/// опция, на выхов - режим содержимого тега.
	/// </summary>
	/// <seealso cref="BXBBCodeParser"/>
	public abstract class BXBBCodeTagProcessor : IBXBBCodeTagProcessorFactory {

		// private fields --------------------------------------------------------

		private IBXBBCodeTagWriter writer;


		// public methods --------------------------------------------------------

		/// <summary>
		/// Создаёт копию обработчика. Копия может параллельно использоваться
		/// в других потоках (разбора других запросов и т.д.).
		/// </summary>
		public abstract BXBBCodeTagProcessor Produce();


		// internal methods ------------------------------------------------------

		internal void Init(IBXBBCodeTagWriter writer) {
			// Until this runs the writer is null, so TagWriter returns null and the Transfer and
			// Process helpers throw; only code in this assembly can call it because it is
			// internal.
			this.writer = writer;
		}


		// protected methods -----------------------------------------------------

		/// <summary>
		/// Возвращает процессор вывода, с помощью которого можно выводить результат
		/// обработки.
		/// </summary>
		protected IBXBBCodeTagWriter TagWriter {
			// Subclasses write markup through TagWriter.Writer and route text through
			// TagWriter.Transfer or TagWriter.Process.
			get { return writer; }
		}

		/// <summary>
		/// Выводит необработанный текст.
		/// </summary>
		/// <param name="content"></param>
		protected void Transfer(string content) {
			// Covers the whole string; a null content throws on reading Length.
			writer.Transfer(content, 0, content.Length);
		}

		/// <summary>
		/// Выводит необработанный текст.
		/// </summary>
		/// <param name="content"></param>
		/// <param name="start"></param>
		/// <param name="length"></param>
		protected void Transfer(string content, int start, int length) {
			writer.Transfer(content, start, length);
		}

		/// <summary>
		/// Обрабатывает текст полностью.
		/// </summary>
		/// <param name="content"></param>
		protected void Process(string content) {
			// Passes null as the filter argument; subclasses that need a filter call
			// TagWriter.Process directly.
			writer.Process(content, 0, content.Length, null);
		}

		/// <summary>
		/// Обрабатывает часть текста.
		/// </summary>
		/// <param name="content"></param>
		/// <param name="start"></param>
		/// <param name="length"></param>
		protected void Process(string content, int start, int length) {
			writer.Process(content, start, length, null);
		}

		/// <summary>
		/// Проверяет, принимает ли обработчик данный тег.
		/// </summary>
		/// <param name="tagNameLowerCase">Имя тега в нижнем регистре. Для закрывающих тегов - пустая строка.</param>
		/// <param name="option">Опция тега, если есть. Для закрывающих тегов - всегда <see langword="null"/>.</param>
		/// <param name="opening">Для открывающих тегов - <see langword="true"/>, для закрывающих - <see langword="false"/>.</param>
		/// <returns></returns>
		public virtual bool AcceptsTag(string tagNameLowerCase, string option, bool opening) {
			// The default accepts every tag offered, so a subclass that does not override this
			// takes all tags.
			return true;
		}

		/// <summary>
		/// Метод вызывается при нахождении открывающего тега. Метод низкоуровневый и работает
		/// напрямую с потоком вывода. В подавляющем большинстве случаев он не переопределяется, а
		/// используется дефолтовая реализация.
		/// </summary>
		/// <param name="tagNameLowerCase">Имя тега с открывающей кавычкой в нижнем регистре.</param>
		/// <param name="level">Уровень вложенности, это же значение будет передано в <see cref="Close"/>.</param>
		/// <param name="option">Опция тега.</param>
		public virtual BXBBCodeContentMode Open(string tagNameLowerCase, int level, string option) {
			// The default writes nothing and lets the parser pass nested content through as a
			// block.
			return BXBBCodeContentMode.PassthroughBlock;
		}

		/// <summary>
		/// Метод вызывается при нахождении закрывающего тега. Метод низкоуровневый и работает
		/// напрямую с потоком вывода. В подавляющем большинстве случаев он не переопределяется, а
		/// используется дефолтовая реализация.
		/// </summary>
		/// <param name="tagNameLowerCase">Имя тега с закрывающей кавычкой в нижнем регистре.</param>
		/// <param name="level">Уровень вложенности, соответствующий уровню вызова <see cref="Open"/>.</param>
		/// <param name="content">Группа содержимого тега, для которой был вызван метод <see cref="Open"/>.</param>
		/// <param name="start">Номер в группе, с которого начинается содержимое.</param>
		/// <param name="length">Длина содержимого.</param>
		/// <returns></returns>
		public virtual void Close(string tagNameLowerCase, int level, string content, int start, int length) {
		}
	}
}
