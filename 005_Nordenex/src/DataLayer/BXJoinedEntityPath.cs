using System;
using System.Collections.Generic;
namespace Nordenex.DataLayer
{
	/// <summary>
	/// Класс представляет путь к связанной сущности (<see cref="Nordenex.DataLayer.BXJoinedEntity"/>).
	/// Путь состоит из частей, разделенных слешем "/". Например: "Product/Section" (Section - дочерняя 
	/// по отношению к Product).
	/// </summary>
	public class BXJoinedEntityPath
	{
		private List<string> _parts;

		/// <summary>
		/// Инициализирует новый экземпляр класса <see cref="Nordenex.DataLayer.BXJoinedEntityPath"/>.
		/// </summary>
		public BXJoinedEntityPath()
		{ }
		/// <summary>
		/// Инициализирует новый экземпляр класса <see cref="Nordenex.DataLayer.BXJoinedEntityPath"/>
		/// на основе заданного поля.
		/// </summary>
		/// <param name="field">Поле - представитель пути к сущности, соответствующей этому полю.</param>
		public BXJoinedEntityPath(BXSchemeFieldBase field)
		{
			SetByField(field);
		}
		/// <summary>
		/// Инициализирует новый экземпляр класса <see cref="Nordenex.DataLayer.BXJoinedEntityPath"/>
		/// копированием другого экземпляра.
		/// </summary>
		/// <param name="path">Экземпляр, содержимое которого будет скопировано.</param>
		/// <exception cref="System.ArgumentNullException"><paramref name="path"/> равно null.</exception>
		public BXJoinedEntityPath(BXJoinedEntityPath path)
		{
			if (path == null)
				throw new System.ArgumentNullException("path");
			this.InternalParts.AddRange(path.InternalParts);
		}

		/// <summary>
		/// Разбирает заданную строку представляющую путь к связанной сущности и возвращает новый экземпляр <see cref="Nordenex.DataLayer.BXJoinedEntityPath"/>, 
		/// соответствующей этой строке.
		/// </summary>
		/// <param name="path">Строка, описывающая путь к связанной сущности.</param>
		/// <returns>Коллекция.</returns>
		public static BXJoinedEntityPath Parse(string path)
		{
			BXJoinedEntityPath jep = new BXJoinedEntityPath();
			if (!string.IsNullOrEmpty(path))
				jep.InternalParts.AddRange(path.Split('/'));
			return jep;
		}

		private List<string> InternalParts
		{
			get
			{
				// The parts list is created on first access, so every member can use it without a
				// null check.
				return _parts ?? (_parts = new List<string>());
			}
		}
		/// <summary>
		/// Добавляет заданную часть в начало пути.
		/// </summary>
		/// <param name="part">Часть, которую требуется добавить в начало пути.</param>
		public BXJoinedEntityPath AddToStart(string part)
		{
			if (string.IsNullOrEmpty(part))
				throw new ArgumentException("Is not specified!", "part");
			this.InternalParts.Insert(0, part);
			return this;
		}
		/// <summary>
		/// Добавляет заданную часть в конец пути.
		/// </summary>
		/// <param name="part">Часть, которую требуется добавить в конец пути.</param>
		public BXJoinedEntityPath AddToEnd(string part)
		{
			if (string.IsNullOrEmpty(part))
				throw new ArgumentException("Is not specified!", "part");
			this.InternalParts.Add(part);
			return this;
		}
		/// <summary>
		/// Очищает путь.
		/// </summary>
		public BXJoinedEntityPath Clear()
		{
			this.InternalParts.Clear();
			return this;
		}
		/// <summary>
		/// Устанавливает путь так, чтобы он указывал на сущность, соответствующую заданному полю.
		/// </summary>
		/// <param name="field">Поле.</param>
		public void SetByField(BXSchemeFieldBase field)
		{
			if (field == null)
				throw new ArgumentNullException("field");
			this.Clear();

			// Only the first assignment is followed at each level; any further entries in AssignTo
			// are ignored.
			BXSchemeFieldBase.BXAssignField af = field.AssignTo.Count > 0 ? field.AssignTo[0] : null;
			if (af == null)
				return;

			// The walk goes from the field outwards to its origin, and each key is put at the
			// front, so the finished path reads from the outermost entity down to the field's own
			// entity.
			do
			{
				this.AddToStart(af.GetOriginFieldKey());
				// The chain stops at the first level where the assignment's target or its AssignTo
				// list is missing or empty.
				af = (af.AssignTo != null && af.AssignTo.AssignTo != null && af.AssignTo.AssignTo.Count > 0) ? af.AssignTo.AssignTo[0] : null;
			} while (af != null);
		}

		/// <summary>
		/// Возвращает путь к родительской сущности.
		/// </summary>
		public BXJoinedEntityPath GetParent()
		{
			BXJoinedEntityPath result = new BXJoinedEntityPath();
			// A path of one part has no parent, so the result is an empty path rather than a path
			// with that part removed.
			if (this.Length > 1)
			{
				result.InternalParts.AddRange(this.InternalParts);
				result.InternalParts.RemoveAt(this.InternalParts.Count - 1);
			}
			return result;
		}
		/// <summary>
		/// Отсекает часть пути справа и возвращает отсеченную.
		/// </summary>
		/// <returns>Отсеченная часть пути.</returns>
		public string TruncateTail()
		{
			// On an empty path nothing is removed and the empty string is returned, the same value
			// Tail gives.
			if (this.InternalParts.Count == 0)
				return string.Empty;

			int lastItemIndex = this.InternalParts.Count - 1;

			string lastPart = this.InternalParts[lastItemIndex];
			this.InternalParts.RemoveAt(lastItemIndex);
			return lastPart;
		}
		/// <summary>
		/// Возвращает последнюю часть пути.
		/// </summary>
		public string Tail
		{
			get
			{
				if (this.InternalParts.Count > 0)
					return this.InternalParts[this.InternalParts.Count - 1];
				return string.Empty;
			}
		}
		/// <summary>
		/// Возвращает длину пути.
		/// </summary>
		public int Length
		{
			get
			{
				return this.InternalParts.Count;
			}
		}
		/// <summary>
		/// Возвращает часть пути по её индексу.
		/// </summary>
		public string this[int index]
		{
			get
			{
				List<string> parts = this.InternalParts;
				if (index < 0 || index >= parts.Count)
					throw new ArgumentOutOfRangeException("index");
				return this.InternalParts[index];
			}
		}
		/// <summary>
		/// Возвращает путь, представленный коллекцией.
		/// </summary>
		public override string ToString()
		{
			return string.Join("/", InternalParts.ToArray());
		}
		/// <summary>
		/// Возвращает пусть, обрезанный с конца до указанного количества частей.
		/// </summary>
		/// <param name="length">Количество частей, до которого необходимо обрезать строку-представитель пути.</param>
		public string ToString(int length)
		{
			// length must be between 0 and Length; it counts parts, not characters. Example:
			// "Product/Section/Name" with length 2 gives "Product/Section".
			return string.Join("/", InternalParts.ToArray(), 0, length);
		}
	}
}
