/*
 * Maps one row of the b_Scheduler table, described by the nested Scheme, to a scheduled agent, and
 * runs the job that agent names. Parameters are kept as a deserialized bag. Create and Update
 * stamp LastUpdated, serialize the bag back into its column, store the row and then call
 * BXScheduler.Check. Execute instantiates an IBXAgentExecutor from ClassName and Assembly.
 * SetClassNameAndAssembly fills those two values from a type, using the "__Code" placeholder for
 * App_Code assemblies.
 */
using System;
using System.Data;
using System.Reflection;

using Nordenex.Modules;
using Nordenex.DataLayer;
using Nordenex.DataTypes;

namespace Nordenex.Services
{
	public class BXSchedulerAgent : BXEntity<BXSchedulerAgent, BXSchedulerAgentCollection, BXSchedulerAgent.Scheme>
	{
		public override string ModuleId
		{
			get { return "Main"; }
		}

		public override string EntityId
		{
			get { return "SchedulerAgent"; }
		}

		public Int32 Id
		{
			get { return this.GetValue<Int32>("Id"); }
		}

		public String Name
		{
			get { return this.GetValue<String>("Name"); }
			set { this.SetValue("Name", value); }
		}

		public String ClassName
		{
			get { return this.GetValue<String>("ClassName"); }
			set { this.SetValue("ClassName", value); }
		}

		public String Assembly
		{
			get { return this.GetValue<String>("Assembly"); }
			set { this.SetValue("Assembly", value); }
		}

		public BXParamsBag<Object> Parameters
		{
			get
			{
				// The bag is built once and cached. If the stored text does not deserialize into a
				// bag, a bag is constructed from the raw string instead. Later changes to the
				// column value are not seen.
				if (this.parameters == null)
				{
					BXParamsBag<Object> bag = BXSerializer.Deserialize(this.GetValue<String>("Parameters")) as BXParamsBag<Object>;
					this.parameters = (bag == null) ? new BXParamsBag<Object>(this.GetValue<String>("Parameters")) : bag;
				}

				return this.parameters;
			}
		}
		private BXParamsBag<Object> parameters = null;

		public DateTime StartTime
		{
			get { return this.GetValue<DateTime>("StartTime"); }
			set { this.SetValue("StartTime", value); }
		}

		public Boolean Periodic
		{
			get { return this.GetValue<Boolean>("Periodic"); }
			set { this.SetValue("Periodic", value); }
		}

		public TimeSpan Period
		{
			// Stored as whole seconds. The setter truncates, so 90.7 seconds is saved as 90.
			get { return TimeSpan.FromSeconds(this.GetValue<Int32>("Period")); }
			set { this.SetValue("Period", (Int32)value.TotalSeconds); }
		}

		public Boolean Active
		{
			get { return this.GetValue<Boolean>("Active"); }
			set { this.SetValue("Active", value); }
		}

		// read-only
		public DateTime LastUpdated
		{
			get { return this.GetValue<DateTime>("LastUpdated"); }
		}

		/// <summary>
		/// Инициализирует новый экземпляр <see cref="BXSchedulerAgent"/>.
		/// </summary>
		public BXSchedulerAgent()
		{
			// Gives each agent created without a name a distinct generated name.
			this.SetValue("Name", GenerateGuidName());
		}

		/// <summary>
		/// Инициализирует новый экземпляр <see cref="BXSchedulerAgent"/>.
		/// </summary>
		/// <param name="name">Имя задачи.</param>
		public BXSchedulerAgent(string name)
		{
			// Null is rejected, but an empty name is accepted.
			if (name == null)
				throw new ArgumentNullException("name");

			this.SetValue("Name", name);
		}

		/// <summary>
		/// Обновляет в хранилище объект, соответствующий экземпляру сущности.
		/// </summary>
		/// <param name="conn">Подключение к хранилищу. При этом выполнение операции связано с подключением (становится его частью).</param>
		/// <param name="trans">Транзакция, поддерживаемая в выбранном хранилище.</param>
		public override void Update(BXSqlConnection conn, BXSqlTransaction trans)
		{
			// The bag is serialized before base.Update, so changes made through Parameters are
			// saved. The scheduler is checked only after the row is stored.
			this.SetValue("LastUpdated", DateTime.Now);
			this.SetValue("Parameters", BXSerializer.Serialize(this.Parameters));

			base.Update(conn, trans);

			BXScheduler.Check();
		}

		/// <summary>
		/// Создает в хранилище объект, соответствующий экземпляру сущности.
		/// </summary>
		/// <param name="conn">Подключение к хранилищу. При этом выполнение операции связано с подключением (становится его частью).</param>
		/// <param name="trans">Транзакция, поддерживаемая в выбранном хранилище.</param>
		public override void Create(BXSqlConnection conn, BXSqlTransaction trans)
		{
			this.SetValue("LastUpdated", DateTime.Now);
			this.SetValue("Parameters", BXSerializer.Serialize(this.Parameters));

			base.Create(conn, trans);

			BXScheduler.Check();
		}

		public static BXSchedulerAgent GetByName(String name)
		{
			if (name == null)
				throw new ArgumentNullException("name");

			// Filters on equality with the name and returns the first match, or null when none
			// exists.
			BXSchedulerAgentCollection list = GetList(new BXFilter(new BXFilterItem(BXSchedulerAgent.Fields.Name, BXSqlFilterOperators.Equal, name)), null);
			if (list.Count > 0)
				return list[0];

			return null;
		}

		public Boolean Execute()
		{
			// An empty ClassName is rejected with ArgumentNullException, as null is.
			if (String.IsNullOrEmpty(this.ClassName))
				throw new ArgumentNullException("ClassName");

			try
			{
				IBXAgentExecutor executor = null;

				// Activator is tried first when an assembly other than the "__Code" placeholder is
				// given; a type that does not implement IBXAgentExecutor gives null and falls through
				// to BXReflector.
				if (!String.IsNullOrEmpty(this.Assembly) && this.Assembly != "__Code")
				{
					// Activator.CreateInstance with an assembly name returns an object handle, and
					// Unwrap yields the instance.
					executor = (Activator.CreateInstance(this.Assembly, this.ClassName).Unwrap()) as IBXAgentExecutor;
				}

				if (executor == null)
				{
					executor = BXReflector.CreateObject<IBXAgentExecutor>(this.ClassName, this.Assembly);
				}

				// If neither path produced an executor, control reaches the "not found" exception
				// after the try. That exception is outside the try, so it is not wrapped.
				if (executor != null)
					return executor.Execute(this, Parameters);
			}
			catch (Exception e)
			{
				// Failures raised while creating or running the executor are wrapped, with the
				// original exception as InnerException.
				throw new InvalidOperationException(String.Format("Agent {0} @ {1} executing error. See InnerException.", this.ClassName, this.Assembly), e);
			}

			throw new InvalidOperationException(String.Format("Agent {0} @ {1} not found", this.ClassName, this.Assembly));
		}

		public void SetClassNameAndAssembly(Type type)
		{
			// A type that does not implement IBXAgentExecutor throws ArgumentOutOfRangeException.
			if (!typeof(IBXAgentExecutor).IsAssignableFrom(type))
				throw new ArgumentOutOfRangeException("type");

			this.ClassName = type.FullName;

			string assemblyName;
			try
			{
				// Uses the simple assembly name, falling back to the full name if reading it
				// fails.
				assemblyName = type.Assembly.GetName().Name;
			}
			catch
			{
				assemblyName = type.Assembly.FullName;
			}
			string name = assemblyName;
			// Only the part before the first dot is compared. "App_Code.x1y2" gives "App_Code",
			// and Assembly becomes "__Code".
			int num = name.IndexOf('.');
			if (num != -1)
				name = name.Remove(num);
			if (name == "App_Code")
				assemblyName = "__Code";

			this.Assembly = assemblyName;
		}

		public static String GenerateGuidName()
		{
			// Produces "guid_" followed by the lowercase GUID with underscores in place of
			// hyphens.
			return "guid_" + Guid.NewGuid().ToString().ToLower().Replace("-", "_");
		}

		#region Nested: Scheme

		public class Scheme : BXScheme<Scheme>
		{
			public Scheme()
				: base()
			{
				// The table and alias are set first, so every field added below takes them on.
				Scheme.SetTable("b_Scheduler", "sch");

				Scheme.AddField("Id", new BXTableField("id", SqlDbType.Int, 0, false, true, true));
				Scheme.AddField("Name", new BXTableField("name", SqlDbType.NVarChar, 128, false, String.Empty));
				Scheme.AddField("ClassName", new BXTableField("classname", SqlDbType.NVarChar, 128, false, String.Empty));
				Scheme.AddField("Assembly", new BXTableField("assembly", SqlDbType.NVarChar, 128, false, String.Empty));
				Scheme.AddField("Parameters", new BXTableField("parameters", SqlDbType.NVarChar, false, String.Empty));
				// The DateTime argument is evaluated when this constructor runs, fifteen minutes
				// after the local time at that moment.
				Scheme.AddField("StartTime", new BXTableField("starttime", SqlDbType.DateTime, false, DateTime.Now.AddMinutes(15)));
				Scheme.AddField("Periodic", new BXTableField("periodic", SqlDbType.Bit, false, 0));
				Scheme.AddField("Period", new BXTableField("period", SqlDbType.Int, false, 0));
				Scheme.AddField("Active", new BXTableField("active", SqlDbType.Bit, false, 1));
				Scheme.AddField("LastUpdated", new BXTableField("last_updated", SqlDbType.DateTime, false));
			}

			/// <summary>
			/// Each access returns a fresh clone of the field, bound to this scheme's assignments.
			/// </summary>
			public BXSchemeFieldBase Id { get { return GetField("Id"); } }
			public BXSchemeFieldBase Name { get { return GetField("Name"); } }
			public BXSchemeFieldBase ClassName { get { return GetField("ClassName"); } }
			public BXSchemeFieldBase Assembly { get { return GetField("Assembly"); } }
			public BXSchemeFieldBase Parameters { get { return GetField("Parameters"); } }
			public BXSchemeFieldBase StartTime { get { return GetField("StartTime"); } }
			public BXSchemeFieldBase Periodic { get { return GetField("Periodic"); } }
			public BXSchemeFieldBase Period { get { return GetField("Period"); } }
			public BXSchemeFieldBase Active { get { return GetField("Active"); } }
			public BXSchemeFieldBase LastUpdated { get { return GetField("LastUpdated"); } }
		}

		#endregion
	}
}
