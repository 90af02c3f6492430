using System.Configuration;

namespace Nordenex.Modules
{
/// <summary>
/// Варианты настроек модулей в web.config:
/// <add id="module1" type="Nordenex.Module1.BXModule" />
/// <add id="module2" type="Module1.BXModule" />
/// </summary>
public class BXModuleConfigElement : ConfigurationElement
{
	/// <summary>
	/// Module identifier. The configuration system rejects an entry that lacks it.
	/// </summary>
	[ConfigurationProperty("id", IsRequired = true)]
	public string Id
	{
		get { return (string)base["id"]; }
		set { base["id"] = value; }
	}

	/// <summary>
	/// Тип - либо полностью квалифицированное имя, либо простое имя перекомпилированной сборки.
	/// </summary>
	/// <value>The type.</value>
	[ConfigurationProperty("type", IsRequired = true)]
	public string Type
	{
		// Required. May be a fully qualified type name or a short name within a precompiled
		// assembly.
		get { return (string)base["type"]; }
		set { base["type"] = value; }
	}
}
}
