using System;
using System.Collections.Generic;
using System.Collections;

namespace Nordenex.Modules
{	
	/// <summary>
	/// Коллекция пунктов административного меню
	/// </summary>
	public class BXAdminMenuItemCollection : ICollection<BXAdminMenuItem>
	{
		/// <summary>
		/// collection of items
		/// </summary>
		private List<BXAdminMenuItem> _items;

		/// <summary>
		/// index for quick access to items
		/// </summary>
		private Dictionary<string, int> _index;

		/// <summary>
		/// indicates if collection is readonly
		/// </summary>
		private bool _readOnly = false;

		/// <summary>
		/// Items are kept in order in _items. _index maps each ItemId to its position and must be
		/// kept in step with every insert and removal.
		/// </summary>
		public BXAdminMenuItemCollection()
		{
			this._items = new List<BXAdminMenuItem>();
			this._index = new Dictionary<string, int>();
		}

		/// <summary>
		/// Sorts collection using specified comparer
		/// </summary>
		/// <param name="comparer"></param>
		public void Sort(IComparer<BXAdminMenuItem> comparer)
		{
			BXAdminMenuItem[] items = new BXAdminMenuItem[this.Count];
			this.CopyTo(items, 0);
			// Sorts a copy and then rebuilds both list and index. On a read-only collection Clear
			// throws first, so the items stay as they were.
			Array.Sort(items, 0, items.Length, comparer);
			this.Clear();
			this.AddRange(items);
		}

		/// <summary>
		/// Добавляет пункт в коллекцию
		/// </summary>
		/// <param name="item">пункт</param>
		public void Add(BXAdminMenuItem item)
		{
            if (item == null)
            {
                throw new ArgumentNullException("item");
            }
			if (this._readOnly)
				throw new NotSupportedException();

			this._items.Add(item);
			int index = this._items.Count - 1;

			try
			{
				// Rolls back the list append if the id is a duplicate, so the list and index stay
				// consistent. A null ItemId also throws here.
				this._index.Add(item.ItemId, index);
			}
			catch
			{
				this._items.RemoveAt(index);
				throw;
			}
		}

		/// <summary>
		/// add range of items
		/// </summary>
		/// <param name="collection">collection of admin menu items to add</param>
		public void AddRange(BXAdminMenuItemCollection collection)
		{
			foreach (BXAdminMenuItem item in collection)
			{
				this.Add(item);
			}
		}

		public void AddRange(BXAdminMenuItem[] arr)
		{
			for (int i = 0; i < arr.Length; i++)
			{
				this.Add(arr[i]);
			}
		}

		/// <summary>
		/// Очищает коллекцию
		/// </summary>
		public void Clear()
		{
			if (this._readOnly)
				throw new NotSupportedException();
			this._items.Clear();
			this._index.Clear();
		}


		/// <summary>
		/// return true if collction contains specified item
		/// </summary>
		/// <param name="item">item to check</param>
		/// <returns>True if item belongs to collecion, false otherwise</returns>
		public bool Contains(BXAdminMenuItem item)
		{
			// Matches by item equality, not by id.
			return this._items.Contains(item);
		}

		/// <summary>
		/// return true if collction contains item with specified identifier
		/// </summary>
		/// <param name="id">item identifier</param>
		/// <returns>True if item identifier belongs to collecion, false otherwise</returns>
		public bool Contains(string id)
		{
			return this._index.ContainsKey(id);
		}

		/// <summary>
		/// Копирует содержимое коллекции в массив
		/// </summary>
		/// <param name="array">массив элементов</param>
		/// <param name="arrayIndex">Индекст с которого осуществляется копирование</param>
		public void CopyTo(BXAdminMenuItem[] array, int arrayIndex)
		{
			((ICollection)this._items).CopyTo(array, arrayIndex);
		}

		/// <summary>
		/// index of item
		/// </summary>
		/// <param name="item">item</param>
		/// <returns>index of item</returns>
		public int IndexOf(BXAdminMenuItem item)
		{
			return this._items.IndexOf(item);
		}

		/// <summary>
		/// index of item
		/// </summary>
		/// <param name="id">item identifier</param>
		/// <returns>index of item</returns>
		public int IndexOf(string id)
		{
			// Throws KeyNotFoundException for an unknown id, unlike the string indexer, which
			// returns null.
			return this._index[id];
		}

		/// <summary>
		/// Вставляет элемент в коллекцию
		/// </summary>
		/// <param name="index">Индекс куда вставлять</param>
		/// <param name="item">Пункт меню</param>
		public void Insert(int index, BXAdminMenuItem item)
		{
            if (item == null)
            {
                throw new ArgumentNullException("item");
            }

			if (this._readOnly)
				throw new NotSupportedException();
			this._items.Insert(index, item);
			try
			{
				// The new item's id is added first so the shift loop below can skip it. The old
				// item that held this position also moves up by one.
				this._index.Add(item.ItemId, index);
			}
			catch
			{
				this._items.RemoveAt(index);
				throw;
			}

			// indexes after this item
			List<string> keys = new List<string>();
			foreach (KeyValuePair<string, int> key in this._index)
			{
				// For example, inserting at 1 into ids a@0, b@1, c@2 moves b to 2 and c to 3,
				// while the new item stays at 1.
				if (key.Value > index || key.Value == index && key.Key != item.ItemId)
				{
					keys.Add(key.Key);
				}
			}
			foreach (string key in keys)
			{
				this._index[key] = this._index[key] + 1;
			}
		}

		/// <summary>
		/// collection fixed size setting
		/// </summary>
		public bool IsFixedSize
		{
			get
			{
				return false;
			}
		}

		/// <summary>
		/// collection readonly checker
		/// </summary>
		public bool IsReadOnly
		{
			get
			{
				return this._readOnly;
			}
		}

		/// <summary>
		/// Удаление пункта с заданным идентификатором
		/// </summary>
		/// <param name="item">Удаляемый элемент</param>
		/// <returns>если true - то удаление успешно, если fasle - то объект не найден</returns>
		public bool Remove(BXAdminMenuItem item)
		{
			if (item != null)
				return this.Remove(item.ItemId);
			return false;
		}

		/// <summary>
		/// Удаление пункта с заданным идентификатором
		/// </summary>
		/// <param name="id">id удаляемого пункта меню</param>
		/// <returns>если true - то удаление успешно, если fasle - то объект не найден</returns>
		public bool Remove(string id)
		{
			if (this._readOnly)
				throw new NotSupportedException();
			if (id == null || !this._index.ContainsKey(id))
				return false;
			object oIndex = this._index[id];

			if (oIndex != null && oIndex is int)
			{
				int index = (int)oIndex;
				// Shifts every later position down by one after removal, keeping the index dense.
				if (index < this._items.Count)
				{
					this._items.RemoveAt(index);
					this._index.Remove(id);
					List<string> keys = new List<string>();
					foreach (KeyValuePair<string, int> key in this._index)
					{
						if (key.Value > index)
						{
							keys.Add(key.Key);
						}
					}
					foreach (string key in keys)
					{
						this._index[key] = this._index[key] - 1;
					}
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// remove item by index
		/// </summary>
		/// <param name="index">item index</param>
		/// <returns>if true - item removed, if false - item not found</returns>
		public bool RemoveAt(int index)
		{
			// Throws ArgumentOutOfRangeException for a bad index instead of returning false.
			string id = this._items[index].ItemId;
			return this.Remove(id);
		}

		/// <summary>
		/// Устанавливает режим "только чтение" для коллекции
		/// </summary>
		public void SetReadOnly()
		{
			// Read-only is one-way, since there is no way to clear it. The item setter does not
			// check the flag.
			if (!this._readOnly)
				this._readOnly = true;
		}

		/// <summary>
		/// indexer
		/// </summary>
		/// <param name="itemID">item identifier</param>
		public BXAdminMenuItem this[string itemID]
		{
			get
			{
				if (itemID == null || !this._index.ContainsKey(itemID))
					return null;
				object oIndex = this._index[itemID];
				if (oIndex != null && oIndex is int)
				{
					int index = (int)oIndex;
					if (index < this._items.Count)
					{
						return this._items[index];
					}
				}
				return null;
			}
			set
			{
				// Replaces the item in place without updating _index, so the new item should carry
				// the same ItemId. An unknown id throws.
				object oIndex = this._index[itemID];
				if (oIndex != null && oIndex is int)
				{
					int index = (int)oIndex;
					if (index < this._items.Count)
					{
						this._items[index] = value;
					}
				}
			}
		}

		/// <summary>
		/// indexer
		/// </summary>
		/// <param name="id">item sequence number</param>
		/// <returns>admin menu item</returns>
		public BXAdminMenuItem this[int id]
		{
			get
			{
				// Negative values are not caught and throw from the list.
				if (id < this._items.Count)
				{
					return this._items[id];
				}
				else
				{
					return null;
				}
			}
		}

		/// <summary>
		/// returns items count
		/// </summary>
		public int Count
		{
			get
			{
				return this._items.Count;
			}
		}

		/// <summary>
		/// collection synchronization checker
		/// </summary>
		public bool IsSynchronized
		{
			get
			{
				return false;
			}
		}

		/// <summary>
		/// synchronization root object
		/// </summary>
		public object SyncRoot
		{
			get
			{
				return this;
			}
		}

		#region IEnumerable<BXAdminMenuItem> Members

		public IEnumerator<BXAdminMenuItem> GetEnumerator()
		{
			return this._items.GetEnumerator();
		}

		#endregion

		#region IEnumerable Members

		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
		{
			return this._items.GetEnumerator();
		}

		#endregion
	}
}
