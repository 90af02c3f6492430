/*
 * Holds one common element type value and serializes it through IBXSerializable. The constructor
 * taking SerializationInfo reads the value stored under the key "commonElementType", and
 * GetObjectData writes it under that same key, so the two must stay in step.
 */
using System;
using System.Data;
using System.Runtime.Serialization;
using Nordenex.Services;
using Nordenex.IBlock;

namespace Nordenex.IBlock
{
	[Obsolete("use BXIBlockCommonCollection instead")]
	public class BXInfoBlockCommonElementOld: IBXSerializable
	{
		#region Properties
		BXInfoBlockCommonElementTypeOld commonElementType; 
		public BXInfoBlockCommonElementTypeOld CommonElementType 
		{
			get {
				return this.commonElementType;
			}
			set {
				this.commonElementType = value;
			}
		}
		#endregion

		#region Constructors
		public BXInfoBlockCommonElementOld() {}
		#endregion

		#region Serialization

		public BXInfoBlockCommonElementOld(SerializationInfo info, StreamingContext context)
		{
			this.commonElementType = (BXInfoBlockCommonElementTypeOld)info.GetValue("commonElementType", typeof(BXInfoBlockCommonElementTypeOld));
		}

		protected virtual void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			info.AddValue("commonElementType", this.commonElementType, typeof(BXInfoBlockCommonElementTypeOld));
		}
		/// <summary>
		/// The explicit interface method forwards to the protected virtual one, so a subclass can
		/// change what is written by overriding it.
		/// </summary>
		void IBXSerializable.GetObjectData(SerializationInfo info, StreamingContext context)
		{
			this.GetObjectData(info, context);
		}
		#endregion
	}
}
