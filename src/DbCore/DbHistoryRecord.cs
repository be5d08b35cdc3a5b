namespace Cydemex.TalroZa.Server.DbCore
{
	/// <summary>
	/// Class that represents a History database record.
	/// </summary>
	public class DbHistoryRecord : DbRecord<DbHistoryRecordset>
	{
		//<gen>macro:4037bf1c-3bc3-432d-8808-58365951fb78[b]</gen>
		/// <summary>Column ordinal.</summary>
		public const int cLOP_NR_IDENTITY = 0;
		/// <summary>Column ordinal.</summary>
		public const int cHISTORIK_FOMTID = 1;
		/// <summary>Column ordinal.</summary>
		public const int cHISTORIK_TILLTID = 2;
		/// <summary>Column ordinal.</summary>
		public const int cHISTORIK_ERSATT_AV = 3;
		/// <summary>Column ordinal.</summary>
		public const int cHISTORIK_LOP_NR_ANV = 4;
		/// <summary>Column ordinal.</summary>
		public const int cHISTORIK_LOGDATUM = 5;
		//<endgen>:4037bf1c-3bc3-432d-8808-58365951fb78


		/// <summary>
		/// Initializes a new instance of the DbHistoryRecord class.
		/// </summary>
		public DbHistoryRecord(DbRecordset Recordset)
			: base (Recordset)
		{
		}
		
		/// <summary>
		/// Initializes a new instance of the DbHistoryRecord class.
		/// </summary>
		public DbHistoryRecord(DbRecordset Recordset, System.Data.IDataRecord Rec, System.Collections.BitArray LoadedColumns)
			: base(Recordset, Rec, LoadedColumns)
		{
		}

		#region Column properties

		//<gen>macro:ec2ab7d7-6dba-4188-8737-0d8b4a14079d</gen>
		//<gen>macro:ec2ab7d7-6dba-4188-8737-0d8b4a14079d[b]</gen>
		/// <summary>
		/// Gets or sets the id/primary key value.		
		/// </summary>
		public int fLOP_NR_IDENTITY
		{
			// The ordinal constants above must match the order of the columns in the table,
			// because every accessor reads and writes by position.
			get { return GetAsLong(cLOP_NR_IDENTITY); }
			set { SetAsLong(cLOP_NR_IDENTITY, value); }
		}
		//<endgen>:b01b0e16-6b2c-4e64-8150-e8cac7eea9f4
		//<endgen>:ec2ab7d7-6dba-4188-8737-0d8b4a14079d

		//<gen>macro:ec2ab7d7-6dba-4188-8737-0d8b4a14079d[b]</gen>
		/// <summary>
		/// Flag indicating if the id/primary key value is null or not.
		/// </summary>
		public bool fLOP_NR_IDENTITYIsNull
		{
			get { return GetIsNull(cLOP_NR_IDENTITY);}
			set { SetIsNull(cLOP_NR_IDENTITY, value); }
		}
		//<endgen>:ec2ab7d7-6dba-4188-8737-0d8b4a14079d

		//<gen>macro:ec2ab7d7-6dba-4188-8737-0d8b4a14079d[b]</gen>
		/// <summary>
		/// Flag indicating if the id/primary key value has been changed or not.
		/// </summary>
		public bool fLOP_NR_IDENTITYIsChanged
		{
			get { return GetIsFieldChanged(cLOP_NR_IDENTITY); }
		}
		//<endgen>:ec2ab7d7-6dba-4188-8737-0d8b4a14079d
		//<gen>macro:0c892ddf-88412-4a9a-bf01-3bc8f16135a7[b]</gen>
		/// <summary>
		/// Gets or sets the from_time_stamp value.		
		/// </summary>
		public System.DateTime fHISTORIK_FOMTID
		{
			// The validity period runs from FOMTID to TILLTID. Use the IsNull flags to tell
			// whether the stored value is null, since this getter returns a DateTime either way.
			get { return GetAsDateTime(cHISTORIK_FOMTID); }
			set { SetAsDateTime(cHISTORIK_FOMTID, value); }
		}
		//<endgen>:0c892ddf-88412-4a9a-bf01-3bc8f16135a7

		//<gen>macro:0c892ddf-88412-4a9a-bf01-3bc8f16135a7[b]</gen>
		/// <summary>
		/// Flag indicating if the from_time_stamp value is null or not.
		/// </summary>
		public bool fHISTORIK_FOMTIDIsNull
		{
			get { return GetIsNull(cHISTORIK_FOMTID);}
			set { SetIsNull(cHISTORIK_FOMTID, value); }
		}
		//<endgen>:0c892ddf-88412-4a9a-bf01-3bc8f16135a7

		//<gen>macro:0c892ddf-88412-4a9a-bf01-3bc8f16135a7[b]</gen>
		/// <summary>
		/// Flag indicating if the from_time_stamp value has been changed or not.
		/// </summary>
		public bool fHISTORIK_FOMTIDIsChanged
		{
			get { return GetIsFieldChanged(cHISTORIK_FOMTID); }
		}
		//<endgen>:0c892ddf-88412-4a9a-bf01-3bc8f16135a7
		//<gen>macro:c7a9efdb-8c7d-45e0-aea3-dfec0bf7b74c[b]</gen>
		/// <summary>
		/// Gets or sets the to_time_stamp value.		
		/// </summary>
		public System.DateTime fHISTORIK_TILLTID
		{
			get { return GetAsDateTime(cHISTORIK_TILLTID); }
			set { SetAsDateTime(cHISTORIK_TILLTID, value); }
		}
		//<endgen>:c7a9efdb-8c7d-45e0-aea3-dfec0bf7b74c

		//<gen>macro:c7a9efdb-8c7d-45e0-aea3-dfec0bf7b74c[b]</gen>
		/// <summary>
		/// Flag indicating if the to_time_stamp value is null or not.
		/// </summary>
		public bool fHISTORIK_TILLTIDIsNull
		{
			get { return GetIsNull(cHISTORIK_TILLTID);}
			set { SetIsNull(cHISTORIK_TILLTID, value); }
		}
		//<endgen>:c7a9efdb-8c7d-45e0-aea3-dfec0bf7b74c

		//<gen>macro:c7a9efdb-8c7d-45e0-aea3-dfec0bf7b74c[b]</gen>
		/// <summary>
		/// Flag indicating if the to_time_stamp value has been changed or not.
		/// </summary>
		public bool fHISTORIK_TILLTIDIsChanged
		{
			get { return GetIsFieldChanged(cHISTORIK_TILLTID); }
		}
		//<endgen>:c7a9efdb-8c7d-45e0-aea3-dfec0bf7b74c
		//<gen>macro:bd7c1717-6c7c-4adb-81fe-d9360608577a[b]</gen>
		/// <summary>
		/// Gets or sets the replaced_by value.		
		/// </summary>
		public int fHISTORIK_ERSATT_AV
		{
			// Holds a row key, per the summary's "replaced_by".
			get { return GetAsLong(cHISTORIK_ERSATT_AV); }
			set { SetAsLong(cHISTORIK_ERSATT_AV, value); }
		}
		//<endgen>:bd7c1717-6c7c-4adb-81fe-d9360608577a

		//<gen>macro:bd7c1717-6c7c-4adb-81fe-d9360608577a[b]</gen>
		/// <summary>
		/// Flag indicating if the replaced_by value is null or not.
		/// </summary>
		public bool fHISTORIK_ERSATT_AVIsNull
		{
			get { return GetIsNull(cHISTORIK_ERSATT_AV);}
			set { SetIsNull(cHISTORIK_ERSATT_AV, value); }
		}
		//<endgen>:bd7c1717-6c7c-4adb-81fe-d9360608577a

		//<gen>macro:bd7c1717-6c7c-4adb-81fe-d9360608577a[b]</gen>
		/// <summary>
		/// Flag indicating if the replaced_by value has been changed or not.
		/// </summary>
		public bool fHISTORIK_ERSATT_AVIsChanged
		{
			get { return GetIsFieldChanged(cHISTORIK_ERSATT_AV); }
		}
		//<endgen>:bd7c1717-6c7c-4adb-81fe-d9360608577a
		//<gen>macro:1538664f-7aa9-4ff0-aefc-073c9d177832[b]</gen>
		/// <summary>
		/// Gets or sets the user_id value.		
		/// </summary>
		public int fHISTORIK_LOP_NR_ANV
		{
			// Stamps the row with a user id, per the summary's "user_id".
			get { return GetAsLong(cHISTORIK_LOP_NR_ANV); }
			set { SetAsLong(cHISTORIK_LOP_NR_ANV, value); }
		}
		//<endgen>:1538664f-7aa9-4ff0-aefc-073c9d177832

		//<gen>macro:1538664f-7aa9-4ff0-aefc-073c9d177832[b]</gen>
		/// <summary>
		/// Flag indicating if the user_id value is null or not.
		/// </summary>
		public bool fHISTORIK_LOP_NR_ANVIsNull
		{
			get { return GetIsNull(cHISTORIK_LOP_NR_ANV);}
			set { SetIsNull(cHISTORIK_LOP_NR_ANV, value); }
		}
		//<endgen>:1538664f-7aa9-4ff0-aefc-073c9d177832

		//<gen>macro:1538664f-7aa9-4ff0-aefc-073c9d177832[b]</gen>
		/// <summary>
		/// Flag indicating if the user_id value has been changed or not.
		/// </summary>
		public bool fHISTORIK_LOP_NR_ANVIsChanged
		{
			get { return GetIsFieldChanged(cHISTORIK_LOP_NR_ANV); }
		}
		//<endgen>:1538664f-7aa9-4ff0-aefc-073c9d177832
		//<gen>macro:eac80a3e-4af8-42b2-9d32-6a3f086b15a18[b]</gen>
		/// <summary>
		/// Gets or sets the log_time_stamp value.		
		/// </summary>
		public System.DateTime fHISTORIK_LOGDATUM
		{
			get { return GetAsDateTime(cHISTORIK_LOGDATUM); }
			set { SetAsDateTime(cHISTORIK_LOGDATUM, value); }
		}
		//<endgen>:eac80a3e-4af8-42b2-9d32-6a3f086b15a18

		//<gen>macro:eac80a3e-4af8-42b2-9d32-6a3f086b15a18[b]</gen>
		/// <summary>
		/// Flag indicating if the log_time_stamp value is null or not.
		/// </summary>
		public bool fHISTORIK_LOGDATUMIsNull
		{
			get { return GetIsNull(cHISTORIK_LOGDATUM);}
			set { SetIsNull(cHISTORIK_LOGDATUM, value); }
		}
		//<endgen>:eac80a3e-4af8-42b2-9d32-6a3f086b15a18

		//<gen>macro:eac80a3e-4af8-42b2-9d32-6a3f086b15a18[b]</gen>
		/// <summary>
		/// Flag indicating if the log_time_stamp value has been changed or not.
		/// </summary>
		public bool fHISTORIK_LOGDATUMIsChanged
		{
			get { return GetIsFieldChanged(cHISTORIK_LOGDATUM); }
		}
		//<endgen>:eac80a3e-4af8-42b2-9d32-6a3f086b15a18

		#endregion
	}
}
