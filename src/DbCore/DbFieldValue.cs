namespace Cydemex.TalroZa.Server.DbCore
{
	/// <summary>
	/// Contains a value and their respective column.
	/// </summary>
	/// <typeparam name="T">type of the value in the <see cref="Value"/> property</typeparam>
	public class DbFieldValue<T>
	{
		private T value;
		DbColumn column;

		/// <summary>
		/// Gets the value.
		/// </summary>
		public T Value
		{
			get { return value; }
		}

		/// <summary>
		/// Gets the column.
		/// </summary>
		public DbColumn Column
		{
			get { return column; }
		}

		/// <summary>
		/// Initializes a new instance of the FieldValue&lt;T&gt;.
		/// </summary>
		public DbFieldValue(T value, DbColumn column)
		{
			this.value = value;
			this.column = column;
		}

		/// <summary>
		/// Initializes a new instance of the FieldValue&lt;T&gt;.
		/// </summary>
		/// <param name="value">value</param>
		public DbFieldValue(T value)
			:this(value, null)
		{

		}

		/// <summary>
		/// Performs implicit conversion from FieldValue&lt;T&gt; to the value.
		/// </summary>
		public static implicit operator T(DbFieldValue<T> value)
		{
			// Dereferences value, so converting a null DbFieldValue throws a
			// NullReferenceException.
			return value.value;
		}

		/// <summary>
		/// Performs implicit conversion from any typ to FieldValue.
		/// </summary>
		public static implicit operator DbFieldValue<T>(T value)
		{
			// A value converted implicitly has no column: Column is null.
			return new DbFieldValue<T>(value);
		}

		/// <summary>
		/// Performs explicit conversion from T to double.
		/// </summary>
		public static explicit operator double(DbFieldValue<T> value)
		{
			return System.Convert.ToDouble(value.Value);
		}
	}

	public static class Test
	{
		public static void TestMethod()
		{
			DbFieldValue<int> s = 8;
			int t = (int)s;
			DbColumn x = s.Column;

		}
	}

}
