/*
 * Returns one XmlSerializer per type, built on first request and kept in a static table keyed by
 * full type name, under a lock.
 */
using System;
using System.Collections;
using System.Xml.Serialization;

namespace Nordenex.Configuration
{
	class BXSerializerCache
	{
		static Hashtable hash = new Hashtable();

		public static XmlSerializer GetSerializer(Type type)
		{
			XmlSerializer result = null;

			lock (hash)
			{
				result = hash[type.FullName] as XmlSerializer;
				if (result == null)
				{
					result = new XmlSerializer(type);
					hash[type.FullName] = result;
				}
			}

			return result;
		}
	}
}
