namespace Nordenex.Common
{
	using System;
	using System.ComponentModel;
	using System.Diagnostics.CodeAnalysis;

	/// <summary>
	/// This class represents a generic container or a 'bag' to store and retrieve parameters.
	/// A 'bag' or a collection of parameters (key/value-pairs) is a number of loosely-related
	/// parameters for performing some action. The action may require none, one or more parameters.
	/// The number of parameters and what they mean vary.
	/// </summary>
	[Obsolete("Use class Nordenex.DataTypes.BXParamsBag<T>")]
	[EditorBrowsable(EditorBrowsableState.Never)]
	public class BXParamsBag<T> : Nordenex.DataTypes.BXParamsBag<T>
	{
		/// <summary>
		/// Initializes an instance of the <see cref="BXParamsBag{T}"/> class.
		/// </summary>
		public BXParamsBag()
			: base()
		{ }
	}
}
