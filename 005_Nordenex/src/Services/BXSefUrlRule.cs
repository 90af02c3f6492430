using System;
using System.Text.RegularExpressions;

namespace Nordenex.Services
{
	/// <summary>
	/// A thin wrapper over shared rule data; setters mark the owning site dirty only when the data
	/// is attached to the manager.
	/// </summary>
	public class BXSefUrlRule : ICloneable
	{
		internal BXSefUrlRuleData data;

		/// <summary>
		/// 	<para>Возвращает или задает имя компонента.</para>
		/// </summary>
		/// <returns>
		///		<para>-</para>
		/// </returns>
		public string ComponentName
		{
			get { return data.ComponentName; }
			set { data.ComponentName = value; Mark(); }
		}

		/// <summary>
		/// 	<para>Возвращает или задает шаблон маршрута.</para>
		/// </summary>
		/// <returns>
		///		<para>-</para>
		/// </returns>
		public string Path
		{
			get { return data.Path; }
			set { data.Path = value; Mark(); }
		}

		/// <summary>
		/// 	<para>Возвращает или задает идентификатор сайта.</para>
		/// </summary>
		/// <returns>
		///		<para>-</para>
		/// </returns>
		public string SiteId
		{
			get { return data.SiteId; }
			set
			{
				string prevSideId = data.SiteId;
				data.SiteId = value;
				// The data is already changed before the manager moves it, so the manager finds
				// the new list from data.SiteId.
				ChangeSite(data, prevSideId);
			}
		}

		/// <summary>
		/// 	<para>Возвращает или задает регулярное выражение для сопоставления пути сегменту пути.</para>
		/// </summary>
		/// <returns>
		///		<para>-</para>
		/// </returns>
		public string MatchExpression
		{
			get
			{
				return data.MatchExpression;
			}
			set
			{
				data.MatchExpression = value;
				// Clears the compiled regex so MatchRegex rebuilds it from the new expression.
				data.CachedRegex = null;
				Mark();
			}
		}

		/// <summary>
		/// Возвращает или задает значение, определяющее, нужно ли игнорировать данное правило для обычных страниц (не SEF).
		/// </summary>
		public bool Ignore
		{
			get { return data.Ignore; }
			set
			{
				data.Ignore = value;
				Mark();
			}
		}

		/// <summary>
		/// 	<para>Возвращает или задает новый путь к сегменту пути.</para>
		/// </summary>
		/// <returns>
		///		<para>-</para>
		/// </returns>
		public string ReplaceExpression
		{
			get { return data.ReplaceExpression; }
			set { data.ReplaceExpression = value; Mark(); }
		}

		/// <summary>
		/// 	<para>Возвращает или задает порядок сортировки правила.</para>
		/// </summary>
		/// <returns>
		///		<para>-</para>
		/// </returns>
		public int Sort
		{
			get { return data.Sort; }
			// Resort places the rule by its new Sort value, so the data must be set before the
			// call.
			set { data.Sort = value; Resort(data); }
		}

		public int Id { get { return data.Id; } }

		/// <summary>
		/// 	<para>Возвращает скомпилированное регулярное выражение для сопоставления пути сегменту пути.</para>
		/// </summary>
		/// <returns>
		///		<para>Объект Regex, содержащий регулярное выражение.</para>
		/// </returns>
		public Regex MatchRegex
		{
			get
			{
				// Built lazily and with no lock, so two threads may each compile it; both results
				// are equivalent.
				if (data.CachedRegex == null)
					data.CachedRegex = new Regex(data.MatchExpression, RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

				return data.CachedRegex;
			}
		}

		/// <summary>
		/// Идентификатор, определяющий первоисточник этого правила.
		/// </summary>
		public string HelperId
		{
			get { return data.HelperId ?? String.Empty; }
			set { data.HelperId = value; Mark(); }
		}

		/// <summary>
		/// 	<para>Создает новый экземпляр класса BXSefUrlRule.</para>
		/// </summary>
		/// <returns>
		///		<para>-</para>
		/// </returns>
		public BXSefUrlRule()
		{
			data = new BXSefUrlRuleData();
		}

		internal BXSefUrlRule(BXSefUrlRuleData data)
		{
			this.data = data;
		}

		void Mark()
		{
			if (data.isAttached)
				BXSefUrlRuleManager.MarkDirty(data.SiteId);
		}

		void ChangeSite(BXSefUrlRuleData data, string oldSiteId)
		{
			if (data.isAttached && data.SiteId != oldSiteId)
				BXSefUrlRuleManager.ChangeSite(data, oldSiteId);
		}

		void Resort(BXSefUrlRuleData data)
		{
			if (data.isAttached)
				BXSefUrlRuleManager.Resort(data);
		}

		public BXSefUrlRule Clone()
		{
			BXSefUrlRuleData cloneData = data.Clone();
			// A clone is detached with Id -1, so editing it changes no stored rule until it is
			// added.
			cloneData.Id = -1;
			cloneData.isAttached = false;
			BXSefUrlRule clone = new BXSefUrlRule(cloneData);
			return clone;
		}

		#region ICloneable Members

		object ICloneable.Clone()
		{
			return Clone();
		}

		#endregion
	}
}
