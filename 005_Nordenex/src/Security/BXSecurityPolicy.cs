/*
 * Holds six session and login-storage security settings and converts them to and from a small XML
 * document with a Policy root, one element per setting, each carrying a value attribute. Raw
 * values live in the private fields, where zero or empty means unset. The Draft properties read
 * and write those raw values unchanged, while the properties without the suffix replace unset
 * values with built-in constants. Policy writes only the settings that are set, and the string
 * constructor reads them back, so a round trip keeps the effective values.
 */
using System.Web;
using System.Xml;

namespace Nordenex.Security
{
public class BXSecurityPolicy
{
	/// <summary>
	/// These fallbacks are returned by the effective properties when the stored value is zero,
	/// negative, null or empty.
	/// </summary>
	private const int SESSION_TIMEOUT = 15;
	private const string SESSION_IP_MASK = "255.255.255.255";
	private const int MAX_STORE_NUM = 1;
	private const string STORE_IP_MASK = "255.255.255.255"; 
	private const int STORE_TIMEOUT = 4320;
	private const int CHECKWORD_TIMEOUT = 60;


	private int	_sessionTimeout;
	private string	_sessionIPMask;
	private int	_maxStoreNum;
	private string	_storeIPMask;
	private int	_storeTimeout;
	private int	_checkwordTimeout;

	public BXSecurityPolicy()
	{
		// Zero and null mark every setting as unset, so each effective property starts at its
		// constant.
		_sessionTimeout = 0;
		_sessionIPMask = null;
		_maxStoreNum = 0;
		_storeIPMask = null;
		_storeTimeout = 0;
		_checkwordTimeout = 0;
	}

	public BXSecurityPolicy(int sessionTimeout, string sessionIPMask, int maxStoreNum, 
		string storeIPMask, int storeTimeout, int checkwordTimeout)
	{
		_sessionTimeout = sessionTimeout;
		_sessionIPMask = sessionIPMask;
		_maxStoreNum = maxStoreNum;
		_storeIPMask = storeIPMask;
		_storeTimeout = storeTimeout;
		_checkwordTimeout = checkwordTimeout;
	}

	/// <summary>
	/// Scans every element with this tag name and keeps the last positive value attribute. A value
	/// that fails to parse becomes 0 and is skipped. With no such element, or none positive, it
	/// returns -1.
	/// </summary>
	private static int GetIntValue(XmlDocument doc, string name)
	{
		int val = -1;
		XmlNodeList nodes = doc.GetElementsByTagName(name);
		foreach(XmlNode node in nodes)
		{
			int retval;
			int.TryParse(node.Attributes["value"].Value, out retval);
			if(retval > 0)
			{
				val = retval;
			}
		}

		return val;
	}

	/// <summary>
	/// Works like GetIntValue but keeps the last non-empty value attribute, and returns an empty
	/// string when none is found.
	/// </summary>
	private static string GetStringValue(XmlDocument doc, string name)
	{
		string val = "";
		XmlNodeList nodes = doc.GetElementsByTagName(name);
		foreach(XmlNode node in nodes)
		{
			string retval = node.Attributes["value"].Value;
			if(retval.Length > 0)
			{
				val = retval;
			}
		}

		return val;
	}

	/// <summary>
	/// Null or empty input keeps the defaults set by the parameterless constructor, and malformed
	/// XML makes LoadXml throw. For &lt;Policy&gt;&lt;SessionTimeout
	/// value="30"/&gt;&lt;/Policy&gt;, SessionTimeout is stored as 30. The other integer lookups
	/// return -1, fail the &gt;= 0 check and keep 0, so StoreTimeout still reports 4320.
	/// </summary>
	public BXSecurityPolicy(string policy) : this()
	{
		if(!string.IsNullOrEmpty(policy))
		{
			XmlDocument document = new XmlDocument();
			document.LoadXml(policy);

			int iVal = GetIntValue(document, "SessionTimeout");
			if(iVal >= 0)
			{
				_sessionTimeout = iVal;
			}

			// A mask missing from the XML arrives as an empty string and is stored. The effective
			// getter treats empty like null and returns the default mask.
			string sVal = GetStringValue(document, "SessionIPMask");
			if(sVal.Length >= 0)
			{
				_sessionIPMask = sVal;
			}

			iVal = GetIntValue(document, "MaxStoreNum");
			if(iVal >= 0)
			{
				_maxStoreNum = iVal;
			}

			sVal = GetStringValue(document, "StoreIPMask");
			if(sVal.Length >= 0)
			{
				_storeIPMask = sVal;
			}

			iVal = GetIntValue(document, "StoreTimeout");
			if(iVal >= 0)
			{
				_storeTimeout = iVal;
			}

			iVal = GetIntValue(document, "CheckwordTimeout");
			if(iVal >= 0)
			{
				_checkwordTimeout = iVal;
			}
		}
	}

	/// <summary>
	/// Builds a fresh document on every read. Only positive integers and non-empty masks become
	/// elements, so a policy with nothing set serializes to an empty Policy root.
	/// </summary>
	public string Policy
	{
		get
		{
			XmlDocument document = new XmlDocument();
			document.LoadXml("<Policy></Policy>");
			XmlElement rootElement = document.DocumentElement;

			#region Policy elements
			if(_sessionTimeout > 0)
			{
				XmlNode node = document.CreateNode(XmlNodeType.Element, "SessionTimeout", "");
				XmlAttribute attribute = document.CreateAttribute("value");
				attribute.Value = _sessionTimeout.ToString();
				node.Attributes.Append(attribute);
				rootElement.AppendChild(node);
			}

			if(!string.IsNullOrEmpty(_sessionIPMask))
			{
				XmlNode node = document.CreateNode(XmlNodeType.Element, "SessionIPMask", "");
				XmlAttribute attribute = document.CreateAttribute("value");
				attribute.Value = _sessionIPMask;
				node.Attributes.Append(attribute);
				rootElement.AppendChild(node);
			}

			if(_maxStoreNum > 0)
			{
				XmlNode node = document.CreateNode(XmlNodeType.Element, "MaxStoreNum", "");
				XmlAttribute attribute = document.CreateAttribute("value");
				attribute.Value = _maxStoreNum.ToString();
				node.Attributes.Append(attribute);
				rootElement.AppendChild(node);
			}

			if(!string.IsNullOrEmpty(_storeIPMask))
			{
				XmlNode node = document.CreateNode(XmlNodeType.Element, "StoreIPMask", "");
				XmlAttribute attribute = document.CreateAttribute("value");
				attribute.Value = _storeIPMask;
				node.Attributes.Append(attribute);
				rootElement.AppendChild(node);
			}

			if(_storeTimeout > 0)
			{
				XmlNode node = document.CreateNode(XmlNodeType.Element, "StoreTimeout", "");
				XmlAttribute attribute = document.CreateAttribute("value");
				attribute.Value = _storeTimeout.ToString();
				node.Attributes.Append(attribute);
				rootElement.AppendChild(node);
			}

			if(_checkwordTimeout > 0)
			{
				XmlNode node = document.CreateNode(XmlNodeType.Element, "CheckwordTimeout", "");
				XmlAttribute attribute = document.CreateAttribute("value");
				attribute.Value = _checkwordTimeout.ToString();
				node.Attributes.Append(attribute);
				rootElement.AppendChild(node);
			}
			#endregion

			return document.InnerXml;
		}
	}

	/// <summary>
	/// Returns the effective value: a stored 0 or any negative value falls back to 15.
	/// </summary>
	public int SessionTimeout
	{
		get
		{
			if(_sessionTimeout <= 0)
				return SESSION_TIMEOUT;
			else
				return _sessionTimeout;
		}
	}

	/// <summary>
	/// Returns the raw stored value, where 0 means unset. Writing 0 or a negative value here makes
	/// SessionTimeout fall back to its default and drops the element from Policy; the other Draft
	/// properties behave the same way.
	/// </summary>
	public int SessionTimeoutDraft
	{
		get
		{
			return _sessionTimeout;
		}
		set
		{
			_sessionTimeout = value;
		}
	}

	public string SessionIPMask
	{
		get
		{
			if(string.IsNullOrEmpty(_sessionIPMask))
				return SESSION_IP_MASK;
			else
				return _sessionIPMask;
		}
	}

	public string SessionIPMaskDraft
	{
		get
		{
			return _sessionIPMask;
		}
		set
		{
			_sessionIPMask = value;
		}
	}

	public int MaxStoreNum
	{
		get
		{
			if(_maxStoreNum <= 0)
				return MAX_STORE_NUM;
			else
				return _maxStoreNum;
		}
	}

	public int MaxStoreNumDraft
	{
		get
		{
			return _maxStoreNum;
		}
		set
		{
			_maxStoreNum = value;
		}
	}

	public string StoreIPMask
	{
		get
		{
			if(string.IsNullOrEmpty(_storeIPMask))
				return STORE_IP_MASK;
			else
				return _storeIPMask;
		}
	}

	public string StoreIPMaskDraft
	{
		get
		{
			return _storeIPMask;
		}
		set
		{
			_storeIPMask = value;
		}
	}
	
	public int StoreTimeout
	{
		get
		{
			if(_storeTimeout <= 0)
				return STORE_TIMEOUT;
			else
				return _storeTimeout;
		}
	}

	public int StoreTimeoutDraft
	{
		get
		{
			return _storeTimeout;
		}
		set
		{
			_storeTimeout = value;
		}
	}

	public int CheckwordTimeout
	{
		get
		{
			if(_checkwordTimeout <= 0)
				return CHECKWORD_TIMEOUT;
			else
				return _checkwordTimeout;
		}
	}

	public int CheckwordTimeoutDraft
	{
		get
		{
			return _checkwordTimeout;
		}
		set
		{
			_checkwordTimeout = value;
		}
	}
}
}
