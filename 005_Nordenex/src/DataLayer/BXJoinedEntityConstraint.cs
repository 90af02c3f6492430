using System;
using System.Collections.Generic;
namespace Nordenex.DataLayer
{
	/// <summary>
	/// Представляет ограничение связанной сущности (<see cref="Nordenex.DataLayer.BXJoinedEntity"/>). 
	/// Ограничиниями для связанных сущностей крассифицируются условия для связанных (дочернтих) сущностей, 
	/// согласно которым дочерняя сущность является связанной со своей родительской сущностью.
	/// </summary>
	public class BXJoinedEntityConstraint
	{
		private BXSchemeFieldBase _parentField;
		private BXSchemeFieldBase _childField;

		/// <summary>
		/// Инициализирует новый экземпляр класса  <see cref="Nordenex.DataLayer.BXJoinedEntityConstraint"/>
		/// </summary>
		public BXJoinedEntityConstraint()
		{ }
		/// <summary>
		/// Инициализирует новый экземпляр класса  <see cref="Nordenex.DataLayer.BXJoinedEntityConstraint"/> 
		/// полями, участвующими в связке родительской и дочерней сущности. 
		/// </summary>
		/// <param name="parentField">Поле родительской сущности, определяющее, связанную с родительской сущностью, дочернюю сущность.</param>
		/// <param name="childField">Поле дочерней сущности.</param>
		public BXJoinedEntityConstraint(BXSchemeFieldBase parentField, BXSchemeFieldBase childField)
		{
			_parentField = parentField;
			_childField = childField;
		}

		/// <summary>
		/// Возвращает или устанавливает поле родительской сущности.
		/// </summary>
		public BXSchemeFieldBase ParentField
		{
			get { return _parentField; }
			set { _parentField = value; }
		}
		/// <summary>
		/// Возвращает или устанавливает поле дочерней сущности.
		/// </summary>
		public BXSchemeFieldBase ChildField
		{
			get { return _childField; }
			set { _childField = value; }
		}
		/// <summary>
		/// Проверяет выполнение ограничения. Проверка реализуется на основе сравнения 
		/// значений свойств полей, определяющих связи между сущностями родитеской сущности
		/// и сущности подлежащей проверке.
		/// </summary>
		/// <param name="parent">Родительская сущность.</param>
		/// <param name="child">Сущность, относящаяся к родительской и подлежащая проверке.</param>
		/// <returns>true - сущность прошла проверку, false - не прошла.</returns>
		/// <seealso cref="Nordenex.DataLayer.BXEntityRelationConstraintInfo"/>
		public bool Check(BXEntity parent, BXEntity child)
		{
			if (parent == null)
				throw new System.ArgumentNullException("parent");
			if (child == null)
				throw new System.ArgumentNullException("child");

			if (_parentField == null)
				throw new System.InvalidOperationException("Could not find parent field!");
			if (_childField == null)
				throw new System.InvalidOperationException("Could not find child field!");

			// Fields of different data types never match, so the check fails before any values are
			// read.
			if (!object.Equals(_parentField.DataType, _childField.DataType))
				return false;

			// Both value maps are read in full just to look up one key each.
			IDictionary<string, object> parentValues = parent.GetValues(),
				childValues = child.GetValues();

			
			object parentValue;
			// A missing key or a null value on either side counts as not related, so two nulls
			// never match each other.
			if (!parentValues.TryGetValue(_parentField.Key, out parentValue) || parentValue == null)
				return false;

			object childValue;
			if (!childValues.TryGetValue(_childField.Key, out childValue) || childValue == null)
				return false;

			// object.Equals uses the value's own Equals, so boxed numbers of different CLR types
			// (an int and a long, say) compare unequal even when the numbers are the same.
			bool result = object.Equals(parentValue, childValue);

			return result;
		}
	}
}
