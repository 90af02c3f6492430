/*
 * Turns objects into ObjectStateFormatter text and back. Values the formatter cannot store are
 * first rewritten into ArrayLists headed by a kind marker, a type id and a count. MapData does
 * this rewrite before formatting, and UnMapData reverses it after parsing. Both resolve type ids
 * through the shared MetaData table, so the same table, or a copy of it, must be in place when
 * reading back what was written. SerializationResult bundles one MetaData with a list of
 * serialized strings, so several objects can share one type table. The IFormatter and
 * IStateFormatter members forward to the public Serialize and Deserialize overloads.
 */
using System;
using System.ComponentModel;
using System.Reflection;
using System.Xml;
using System.Xml.Serialization;
using System.Web.UI;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Text;


namespace Nordenex.Services
{
	#region USER CONTROLS SERIALIZATION
	public class BXASerializer : IStateFormatter, IFormatter
	{
		#region CONSTANTS
		#region DATATYPE MARKS
		/// <summary>
		/// Number of chars asked for on each read in Deserialize(TextReader), and the free room
		/// kept at the end of its buffer.
		/// </summary>
		const int InitialBufferSize = 24;
		/// <summary>
		/// Kind markers stored as the first item of a rewritten list; UnMapData treats a list as
		/// rewritten only when its first item is one of these four ints.
		/// </summary>
		const int DTM_IDic = 0xFF50;
		const int DTM_IList = 0xFF55;
		const int DTM_IArray =0xFF60;
		const int DTM_ISer = 0xFF70;
		#endregion
		#endregion

		/// <summary>
		/// Created lazily by SerializedMetaData; every Serialize and Deserialize call takes type
		/// ids from it, and the SerializationResult overloads replace it with the result's Meta.
		/// </summary>
		private MetaData _metaData;
		private ObjectStateFormatter _formatter;
		protected ObjectStateFormatter Format
		{ get { return this._formatter; } }
		/// <summary>
		/// Существующие мета данные - они добавляются при сериализации-десериализации.
		/// </summary>
		public MetaData SerializedMetaData
		{
			get
			{
				if (this._metaData == null)
					this._metaData = new MetaData();
				return this._metaData;
			}
			set
			{
				this._metaData = value;
			}
		}

		public BXASerializer()
		{
			this._formatter = new ObjectStateFormatter();
		}

		/// <summary>
		/// No binder or surrogate selector is used; the setters discard their values, and Context
		/// always returns a new context with all states set.
		/// </summary>
		SerializationBinder IFormatter.Binder
		{
			get
			{
				return null;
			}
			set {}
		}
		
		StreamingContext IFormatter.Context
		{
			get { return new StreamingContext(StreamingContextStates.All); }
			set {}
		}
		
		object IFormatter.Deserialize(Stream serializationStream)
		{
			return this.Deserialize(serializationStream);
		}

		void IFormatter.Serialize(Stream serializationStream, object graph)
		{
			this.Serialize(serializationStream, graph);
		}

		ISurrogateSelector IFormatter.SurrogateSelector
		{
			get
			{
				return null;
			}
			set
			{
			}
		}

		object IStateFormatter.Deserialize(string serializedState)
		{
			return this.Deserialize(serializedState);
		}

		/// <summary>
		/// Writes into a StringWriter so the state comes back as the formatter's text.
		/// </summary>
		string IStateFormatter.Serialize(object state)
		{
			StringWriter w = new StringWriter();
			this.Serialize(w, state);
			return w.ToString();
		}

		public object Deserialize(Stream stream)
		{
			TextReader r = null;
			r = new StreamReader(stream);
			return this.Deserialize(r);
		}

		/// <summary>
		/// Reads until the reader has no more text, since a call may return fewer chars than
		/// asked for before the end, then decodes the whole text.
		/// </summary>
		public object Deserialize(TextReader input)
		{
			//главное чтобы была кодировка UTF-8, в которую не входит значения <= 31
			// 0xFF - коды маркеров
			char[] buffer = new char[128];
			int readed = 0;
			int offset = 0;
			// Example: with a 128-char buffer and 24 chars per read, offset reaches 120 after five
			// full reads, which is more than 104, so the buffer doubles to 256 before the next
			// read could overrun it; the loop ends when a read returns 0.
			int blen = InitialBufferSize;
			do
			{
				readed = input.Read(buffer, offset, blen);
				offset += readed;
				if (offset > (buffer.Length - blen))
				{
					char[] cl = new char[buffer.Length * 2];
					System.Array.Copy(buffer, cl, buffer.Length);
					buffer = cl;
				}
			} while (readed > 0);

			// Only the first offset chars hold text; the rest of the buffer is spare room.
			return this.Deserialize(new String(buffer, 0, offset));	
		}

		public object Deserialize(string input)
		{
			object state = null;
			// Parsing gives back the mapped form, and UnMapData then rebuilds lists, dictionaries
			// and IBXSerializable objects using the current metadata; a fresh instance with an
			// empty table returns marked lists unchanged.
			state = this._formatter.Deserialize(input);
			object result = UnMapData(state, this.SerializedMetaData);
			return result;
		}

		public object[] Deserialize(SerializationResult from)
		{
			// из-за CLS-compilance
			return this.Deserialize<object>(from);
		}

		/// <summary>
		/// Points this instance at the result's metadata first, then decodes each stored string in
		/// order; a value that cannot be cast to T throws an InvalidCastException.
		/// </summary>
		public T[] Deserialize<T>(SerializationResult from)
		{
			this.SerializedMetaData = from.Meta;
			T[] ret = new T[from.Data.Count];
			for (int i = 0; i < ret.Length; i++)
			{
				T serialized = (T)Deserialize(from.Data[i]);
				ret[i] = serialized;
			}
			return ret;
		}

		static byte[] GetBytes(string s)
		{
			if ((s != null) && (s.Length != 0))
				return System.Text.Encoding.Unicode.GetBytes(s);
			return null;
		}

		/// <summary>
		/// The StreamWriter is flushed but not closed, so the caller's stream stays open after the
		/// text is written.
		/// </summary>
		public void Serialize(Stream stream, object value)
		{
			TextWriter w = new StreamWriter(stream);

			this.SerializeInternal(w, value);
			w.Flush();
		}

		public void Serialize(TextWriter output, object value)
		{
			this.SerializeInternal(output, value);
		}

		/// <summary>
		/// Adopting to.Meta makes every object written into the same result share one type table,
		/// so the ids assigned here stay valid for the whole Data list.
		/// </summary>
		public void Serialize(SerializationResult to, object what)
		{
			this.SerializedMetaData = to.Meta;
			StringWriter w = new StringWriter();
			this.Serialize(w, what);
			this.AddResult(to, w.ToString());
		}

		protected void AddResult(SerializationResult to, string data)
		{
			to.Data.Add(data);
		}

		public SerializationResult GetResult(Stream stream)
		{
			TextReader r = null;
			r = new StreamReader(stream);
			return this.GetResult(r);
		}

		/// <summary>
		/// Wraps the whole remaining text as a single Data item without decoding it, paired with a
		/// copy of the current metadata; the copy has its own list and hashtable but shares the
		/// TypeMapping entries.
		/// </summary>
		public SerializationResult GetResult(TextReader stream)
		{
			SerializationResult result = new SerializationResult();
			result.Meta = new MetaData(this.SerializedMetaData);
			result.Data = new List<string>();
			result.Data.Add(stream.ReadToEnd());
			return result;
		}

		public SerializationResult GetResult(string ins)
		{
			TextReader r = new StringReader(ins);
			return this.GetResult(r);
		}

		private void SerializeInternal(TextWriter output, object value)
		{
			// Mapping runs before formatting, so the formatter only sees values it can store or
			// the marker lists built by MapData.
			output.Write(this._formatter.Serialize(MapData(value, this.SerializedMetaData)));
		}

		#region Simple Serializer
		/// <summary>
		/// Reverses MapData recursively. A list is rebuilt only when its first item is a marker, it
		/// has at least three header items and its type id resolves in meta; a list with an unknown
		/// id is returned as is. Any exception, including those thrown inside this method, is
		/// rethrown as an ArgumentException with the original as its inner exception.
		/// </summary>
		private object UnMapData(object value, MetaData meta)
		{
			try
			{
				if(value is IList)
				{
					IList lValues = value as IList;
					// A plain list whose first item is not a boxed int (a string or null) carries
					// no marker and is returned unchanged.
					if(lValues.Count > 0 && lValues[0] is int)
					{
						int type = (int)lValues[0];
						if (type == BXASerializer.DTM_IArray || type == BXASerializer.DTM_IDic
							|| type == BXASerializer.DTM_IList || type == BXASerializer.DTM_ISer)
						{
							if (lValues.Count >= 3)
							{
								// Header layout is marker, type id, item count; the items follow
								// from index 3.
								int uniqueId = (int)lValues[1];
								int usedItems = (int)lValues[2];
								Type objType = meta.Get(uniqueId);
								if (objType != null)
								{
									object obj = null;
									
									if (type == BXASerializer.DTM_IArray || type == BXASerializer.DTM_IDic
										|| type == BXASerializer.DTM_IList)
									{
										// types IList, IDictionary, IArray
										bool arrToIndexer = false;
										try
										{
											// A type with a parameterless constructor is created
											// empty and filled with Add; an array type has none,
											// so it is created with usedItems as its length and
											// filled by index instead.
											obj = Activator.CreateInstance(objType, false);
										}
										catch { }
										if (obj == null)
										{
											arrToIndexer = true;
											try
											{
												obj = Activator.CreateInstance(objType, new object[] { usedItems });
											}
											catch { }
										}
										// if creators didn't return instance - we give up
										if (obj == null)
											throw new ArgumentException("Error Activator.CreateInstance = " + value.ToString() + ", Type = " + value.GetType().FullName);
										IList create;
										// For a list the item count must match exactly: a
										// three-item int[] arrives as marker, id, 3, a, b, c,
										// which is six entries, and 3 + 3 == 6.
										if (type == BXASerializer.DTM_IArray && usedItems + 3 == lValues.Count
											|| type == BXASerializer.DTM_IList && usedItems + 3 == lValues.Count)
										{
											create = obj as IList;
											for (int k = 3; k < lValues.Count; k++)
											{
												if (arrToIndexer)
												{
													create[k - 3] = UnMapData(lValues[k], meta);
												}
												else
												{
													create.Add(UnMapData(lValues[k], meta));
												}
											}
											return create;
										}
										else if (type == BXASerializer.DTM_IDic && (3 + usedItems * 2) == lValues.Count)
										{
											// Keys and values are stored side by side, so two
											// entries give 3 + 2 * 2 = 7 items; each key and value
											// is unmapped before Add, which throws on a duplicate
											// key.
											IDictionary cDic = obj as IDictionary;
											for (int k = 3; k < lValues.Count; k += 2)
											{
												cDic.Add(
													UnMapData(lValues[k], meta),
													UnMapData(lValues[k + 1], meta)
													);
											}
											return cDic;
										}
										else throw new ArgumentException("ErrorSerializingValue = " + value.ToString() + ", Type = " + value.GetType().FullName);
									}
									else if (type == BXASerializer.DTM_ISer && (3 + usedItems * 2) == lValues.Count)
									{
										// IBXSerializable objects are rebuilt by filling a
										// SerializationInfo with the stored name and value pairs
										// and calling the type's (SerializationInfo,
										// StreamingContext) constructor; if that constructor is
										// missing or throws, null is returned.
										SerializationInfo info = new SerializationInfo(objType, new FormatterConverter());
										StreamingContext context = new StreamingContext();

										for (int k = 3; k < lValues.Count; k += 2)
										{
											info.AddValue(
												(string)UnMapData(lValues[k], meta),
												UnMapData(lValues[k + 1], meta)
											);
										}
										object[] act = new object[2];
										act[0] = info;
										act[1] = context;
										try
										{
											obj = Activator.CreateInstance(objType, act);
										}
										catch { }
										if (obj != null)
										{ 
											// The Deserialized notification is sent only after
											// construction succeeds.
											if(obj is IBXSerializationControl)
												((IBXSerializationControl)obj).ProcessSerializationState(SerializationControlState.Deserialized);
										}
										return obj;
									}
									else throw new ArgumentException("ErrorSerializingValue = " + value.ToString() + ", Type = " + value.GetType().FullName);
								}
							}
							else throw new ArgumentException("ErrorSerializingValue = " + value.ToString() + ", Type = " + value.GetType().FullName);
						}
					}
				}
			}
			catch(Exception e)
			{
				throw new ArgumentException("ErrorSerializingValue = " + value.ToString() + ", Type = " + value.GetType().FullName, e);
			}
			return value;
		}

		/// <summary>
		/// Rewrites a value into something ObjectStateFormatter can store, recursively. Values the
		/// formatter handles itself pass through untouched. Dictionaries, lists, arrays and
		/// IBXSerializable objects become marker lists whose type is registered in meta. A value
		/// that fits none of the cases becomes null. The order of the tests decides which layout a
		/// type that fits several of them gets.
		/// </summary>
		private object MapData(object value, MetaData meta)
		{
			try
			{
				if (value == null)
					return null;
				#region base types
				if (value is string)
					return value;
				if (value is int)
					return value;
				System.Web.UI.Pair __tPair = value as System.Web.UI.Pair;
				if (__tPair != null)
					return __tPair;
				Triplet __tTriplet = value as Triplet;
				if (__tTriplet != null)
					return __tTriplet;
				IndexedString __tIndexedString = value as IndexedString;
				if (__tIndexedString != null)
					return __tIndexedString;
				// Compared by exact type, so a class derived from ArrayList still gets the marker
				// layout, while a plain ArrayList is passed through with its items unmapped.
				if (value.GetType() == typeof(ArrayList))
					return value;
				#endregion base types

				#region base types
				if (value is bool)
					return value;
				if (value is byte)
					return value;
				if (value is char)
					return value;
				if (value is DateTime)
					return value;
				if (value is double)
					return value;
				if (value is Int16)
					return value;
				if (value is Single)
					return value;
				#endregion base types

				#region IDictionary
				if (value is IDictionary)
				{
					IDictionary dic = value as IDictionary;
					ArrayList data = new ArrayList();
					data.Add(BXASerializer.DTM_IDic);
					// TryAdd returns the type's existing id, or registers the type and returns the
					// new id; -1 means registration failed, and UnMapData later returns such a
					// list unchanged.
					data.Add(meta.TryAdd(value.GetType()));
					data.Add(dic.Count);
					foreach (DictionaryEntry de in dic)
					{
						data.Add(MapData(de.Key, meta));
						data.Add(MapData(de.Value, meta));
					}
					return data;
				}
				#endregion IDictionary
				#region IList
				else if (value is IList)
				{
					IList list = value as IList;
					ArrayList data = new ArrayList();
					data.Add(BXASerializer.DTM_IList);
					data.Add(meta.TryAdd(value.GetType()));
					data.Add(list.Count);
					for (int i = 0; i < list.Count; i++)
					{
						data.Add(MapData(list[i], meta));
					}
					return data;
				}
				#endregion IList
				else if (value is Type)
				{
					// Type objects are handed to the formatter as they are.
					return value;
				}
				else
				{
					Type t = value.GetType();
					#region IArray
					if (value is Array)
					{
						Array a = value as Array;
						ArrayList data = new ArrayList();
						data.Add(BXASerializer.DTM_IArray);
						data.Add(meta.TryAdd(t));
						data.Add(a.Length);
						for (int i = 0; i < a.Length; i++)
						{
							data.Add(MapData(a.GetValue(i), meta));
						}
						return data;
					}
					#endregion IArray

					#region Base Enums - return as int
					// Only int-based enums pass through here; other enums go on to the converter
					// test below.
					if (t.IsEnum && Enum.GetUnderlyingType(t) == typeof(int))
					{
						return value;
					}
					#endregion
					#region Base structs
					if (t == typeof(System.Drawing.Color))
					{
						return value;
					}
					if (value is System.Web.UI.WebControls.Unit)
					{
						return value;
					}
					#endregion BaseStructs
					#region Base types can be serialized by TypeConverters return asit is
					// A type whose converter can convert both to and from string is left to the
					// formatter; ReferenceConverter is excluded from this shortcut.
					TypeConverter conv = TypeDescriptor.GetConverter(t);

					if ((conv != null) &&
							conv.CanConvertTo(typeof(string)) &&
							conv.CanConvertFrom(typeof(string)) &&
							!(conv is ReferenceConverter))
					{
						return value;
					}
					#endregion
					#region My serialization
					else
					{
						IBXSerializable iSer = value as IBXSerializable;
						IBXSerializationControl iSerControl = value as IBXSerializationControl;
						// The control hooks run as BeforeSerialization, then Serialized once the
						// entries are mapped; an object that implements only the control interface
						// gets the first call and maps to null.
						if (iSerControl != null)
							iSerControl.ProcessSerializationState(SerializationControlState.BeforeSerialization);
						if (iSer != null)
						{
							SerializationInfo info = new SerializationInfo(value.GetType(), new FormatterConverter());
							StreamingContext context = new StreamingContext();
							iSer.GetObjectData(info, context);
							ArrayList infoData = new ArrayList();
							infoData.Add(BXASerializer.DTM_ISer);
							infoData.Add(meta.TryAdd(t));
							// MemberCount is stored as the pair count, matching the 3 + count * 2
							// check in UnMapData.
							infoData.Add(info.MemberCount);
							foreach (SerializationEntry se in info)
							{
								infoData.Add(se.Name);
								infoData.Add(MapData(se.Value, meta));
							}
							if (iSerControl != null)
								iSerControl.ProcessSerializationState(SerializationControlState.Serialized);
							return infoData;
						}
					}
					return null;
					#endregion
				}
			}
			catch (Exception)
			{
				// Any failure, including one in a nested value, surfaces as an ArgumentException
				// with no message and no inner exception.
				throw new ArgumentException();
			}
		}
		#endregion SIMPLE Serializer IMPLEMENTATION

		#region DATATYPES
		/// <summary>
		/// Type table for the mapping code: each registered type gets an id equal to its position
		/// in TypeTable, and TypeMapper indexes the same entries by the hash of the type's full
		/// name for lookup by type.
		/// </summary>
		[Serializable, XmlType("SerializationMetaData")]
		public sealed class MetaData
		{
			private List<TypeMapping> _typeTable;
			public List<TypeMapping> TypeTable
			{ get { return this._typeTable; } }

			/// <summary>
			/// TypeMapper is private, so XmlSerializer does not write it; after loading from XML it
			/// stays empty until ReSyncMapper rebuilds it.
			/// </summary>
			Hashtable TypeMapper;

			public MetaData()
			{
				this._typeTable = new List<TypeMapping>();
				this.TypeMapper = new Hashtable();
			}

			public MetaData(MetaData clone)
			{
				this._typeTable = new List<TypeMapping>(clone.TypeTable);
				this.TypeMapper = new Hashtable(clone.TypeMapper);
			}
			/// <summary>
			/// Add internal structure description record
			/// </summary>
			public TypeMapping Add(Type inType)
			{
				// Returns null for a null or already known type, and also when building the entry
				// throws.
				if (inType == null || IndexOf(inType) > -1)
					return null;
				TypeMapping newInst = new TypeMapping();
				try
				{
					// Обновляем индекс ассемблея для каждой сессии выполнения как и id для типа (исключительно для однопроходных)
					newInst.AssemblyFullName = inType.Assembly.FullName;
					newInst.TypeFullName = inType.FullName;
					// The id is the table size before the add, so ids run 0, 1, 2 and match list
					// positions as long as entries are only appended.
					newInst.ObjectId = this.TypeTable.Count;
					newInst.TypeIndex = 0;
					newInst.AssemblyIndex = 0;
					newInst.TypeRef = inType;
					Assembly ass = inType.Assembly;
					// AssemblyIndex records where the assembly sits in the current AppDomain's
					// list; ReSyncMapper checks the stored name before using that position.
					Assembly[] assl = AppDomain.CurrentDomain.GetAssemblies();
					for (int i = 0; i < assl.Length; i++)
					{
						if (assl[i] == ass)
						{
							newInst.AssemblyIndex = i;
							break;
						}
					}

					TypeTable.Add(newInst);
					TypeMapper.Add(GetTypeHashCode(inType), newInst);

				}
				catch
				{
					newInst = null;
				}
				return newInst;
			}

			public int TryAdd(Type inType)
			{
				int uid = -1;
				if ((uid = IndexOf(inType)) > -1)
					return uid;
				TypeMapping add = Add(inType);
				if (add != null)
					return add.ObjectId;
				else return -1;
			}

			public int IndexOf(int guid)
			{
				// Fast path: when ids match positions, the id is its own index; otherwise the
				// table is scanned.
				if (guid < TypeTable.Count && guid >= 0 && TypeTable[guid].ObjectId == guid)
					return guid;
				for (int i = 0; i < TypeTable.Count; i++)
					if (TypeTable[i].ObjectId == guid)
						return i;
				return -1;
			}

			public int IndexOf(Type search)
			{
				// The lookup compares only the hash of the full name; the entry it finds is then
				// located in TypeTable by reference.
				if (search == null || !TypeMapper.ContainsKey(GetTypeHashCode(search)))
					return -1;
				return TypeTable.IndexOf((TypeMapping)TypeMapper[GetTypeHashCode(search)]);
			}

			public int IndexOf(string fullName)
			{
				if (String.IsNullOrEmpty(fullName) || !TypeMapper.ContainsKey(GetTypeHashCode(fullName)))
					return -1;
				return TypeTable.IndexOf((TypeMapping)TypeMapper[GetTypeHashCode(fullName)]);
			}

			public Type Get(int guid)
			{
				int index = IndexOf(guid);
				return index > -1 ? TypeTable[index].TypeRef : null;
			}

			public int GetTypeHashCode(Type inType)
			{
				return inType.FullName.GetHashCode();
			}

			public int GetTypeHashCode(string FullName)
			{
				return FullName.GetHashCode();
			}

			[Serializable, XmlType("TypeMapEntry")]
			public class TypeMapping
			{
				[XmlAttribute("Guid")]
				public int ObjectId;
				[XmlAttribute]
				public int TypeIndex;
				[XmlAttribute]
				public int AssemblyIndex;
				[XmlText]
				public string TypeFullName;
				[XmlAttribute]
				public string AssemblyFullName;
				[XmlIgnore]
				public Type TypeRef;
			}

			/// <summary>
			/// Restores TypeRef and TypeMapper for entries that were loaded without them, for
			/// example through XML, where TypeRef is ignored. When the mapper already holds as many
			/// entries as the table, it assumes nothing is missing and returns false.
			/// </summary>
			public bool ReSyncMapper()
			{
				if (TypeMapper.Count == TypeTable.Count)
					return false;
				for (int i = 0; i < TypeTable.Count; i++)
				{
					if (TypeTable[i].TypeRef == null)
					{
						int aid = TypeTable[i].AssemblyIndex;
						int tid = TypeTable[i].TypeIndex;
						Assembly ass = null;
						Assembly[] assl = AppDomain.CurrentDomain.GetAssemblies();
						// The stored assembly index is used only if the assembly at that position
						// still has the recorded name; otherwise, or when the type is not found
						// there, BXReflector.FindType is asked by full name.
						if (aid >= 0 && aid < assl.Length && assl[aid].FullName
							.Equals(TypeTable[i].AssemblyFullName, StringComparison.InvariantCultureIgnoreCase))
						{
							ass = assl[aid];
						}
						if (ass != null)
						{
							TypeTable[i].TypeRef = ass.GetType(TypeTable[i].TypeFullName);
						}
						if (TypeTable[i].TypeRef == null)
						{
							TypeTable[i].TypeRef = Nordenex.Modules.BXReflector.FindType(TypeTable[i].TypeFullName, true);
						}
					}
					// Only resolved entries go into the mapper, so an unresolved type stays out of
					// lookups by type, and Get returns null for its id.
					if (TypeTable[i].TypeRef != null && !TypeMapper.ContainsKey(GetTypeHashCode(TypeTable[i].TypeFullName)))
						TypeMapper.Add(GetTypeHashCode(TypeTable[i].TypeFullName), TypeTable[i]);
				}
				return true;
			}
		}

		/// <summary>
		/// Named container for serialized strings plus the MetaData they were written with; the
		/// constructors that take a formatter use its current metadata, while the other two leave
		/// Meta and Data null until they are set.
		/// </summary>
		[Serializable, XmlType("SerializationResult")]
		public sealed class SerializationResult
		{
			public string Name;
			/// <summary>
			/// Мета данные из которых будет производиться сериализация или десериализация
			/// </summary>
			public MetaData Meta;
			/// <summary>
			///  Сетпалочинный массив бинарных сериализаций представленных в виде строк [может содержать null-ы]
			/// </summary>
			public List<string> Data;
			public BXFCRestriction Restriction;

			[XmlIgnore]
			private BXASerializer _formatter;

			public SerializationResult()
			{

			}

			public SerializationResult(string name)
			{
				this.Name = name;
			}

			public SerializationResult(BXASerializer formatter)
			{
				this._formatter = formatter;
				this.Data = new List<string>();
				// Meta is the formatter's own table, not a copy, so types that formatter registers
				// later show up here too.
				this.Meta = formatter.SerializedMetaData;
			}

			public SerializationResult(string name, BXASerializer formatter)
				: this(formatter)
			{
				this.Name = name;
			}

			/// <summary>
			/// Call Serialize on associated formatter
			/// </summary>
			/// <param name="what"></param>
			public void Serialize(object what)
			{
				// Serialize and the Deserialize overloads work only on an instance built with a
				// formatter.
				if (this._formatter == null)
					throw new InvalidOperationException("Formatter is null");
				else this._formatter.Serialize(this, what);
			}

			/// <summary>
			/// Call Deserialize on associated formatter
			/// </summary>
			/// <returns></returns>
			public object[] Deserialize()
			{
				if (this._formatter == null)
					throw new InvalidOperationException("Formatter is null");
                return this.Deserialize<object>();
            }

			public T[] Deserialize<T>()
			{
				if (this._formatter == null)
					throw new InvalidOperationException("Formatter is null");
				else return this._formatter.Deserialize<T>(this);
			}
		}
		#endregion
	}
	#endregion USER CONTROLS SERIALIZATION
}
