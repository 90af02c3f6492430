namespace Nordenex.DataLayer
{
	/// <summary>
	/// Comparison operators of a filter condition. Equal is 0, the default of an unset operator.
	/// The value is serialized as a number, so the numbering stays as it is.
	/// </summary>
	public enum BXSqlFilterOperators
	{
		/// <summary>= (IS NULL for a null value)</summary>
		Equal,
		/// <summary>&lt;&gt; (IS NOT NULL for a null value)</summary>
		NotEqual,
		/// <summary>&gt;</summary>
		Greater,
		/// <summary>&gt;=</summary>
		GreaterOrEqual,
		/// <summary>&lt;</summary>
		Less,
		/// <summary>&lt;=</summary>
		LessOrEqual,
		/// <summary>LIKE %value%</summary>
		Like,
		/// <summary>NOT LIKE %value%</summary>
		NotLike,
		/// <summary>LIKE value%</summary>
		StartsLike,
		/// <summary>LIKE %value</summary>
		EndsLike,
		/// <summary>IN (values)</summary>
		In,

		/// <summary>Same as Equal.</summary>
		EQ = Equal,
		/// <summary>Same as Equal.</summary>
		EqualThan = Equal,
		/// <summary>Same as Greater.</summary>
		GT = Greater,
		/// <summary>Same as Greater.</summary>
		GreaterThan = Greater,
		/// <summary>Same as In.</summary>
		IN = In,
		/// <summary>Same as In.</summary>
		Contained = In
	}
}
