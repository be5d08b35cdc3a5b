using System;
using System.Collections.Generic;
using System.Data;
using System.Reflection;

namespace Cydemex.TalroZa.Server.Transactions
{
	/// <summary>
	/// Sparar värdena i ett objekts fält med TransactionSensitive-attribut när objektet knyts till en
	/// transaktion, så att de kan återställas om transaktionen inte genomförs.
	///	</summary>
	class TransactionScopedObject
	{
		object obj; //observera: null
		List<SavedField> savedFields;//observera: null
		Transaction transaction;

		public TransactionScopedObject(Transaction transaction, TransactionalObject transObject)
		{
			this.transaction = transaction;
			this.obj = transObject;
			if (obj != null)
			{
				List<FieldAttr> fieldAttrs = FieldAttrCache.GetFieldAttrs(obj.GetType());
				List<SavedField> _savedFields = new List<SavedField>();
				object fieldValue;
				foreach (FieldAttr fieldAttr in fieldAttrs)
				{
					fieldValue = null;
					// RestoreNull fields are saved as null, so a rollback sets them to null.
					if (fieldAttr.transactionSensitiveAttribute.CopyMethod != TransactionSensitiveCopyMethod.RestoreNull)
					{
						fieldValue = fieldAttr.fieldInfo.GetValue(this.obj);
						if (fieldValue != null)
						{
							if (fieldAttr.transactionSensitiveAttribute.CopyMethod == TransactionSensitiveCopyMethod.Clone)
								try
								{
									// If the value does not implement the interface, the cast
									// gives null and the call throws; the catch then keeps the
									// value uncopied, so only the reference is restored.
									fieldValue = (fieldValue as ICloneable).Clone();
								}
								catch (Exception) { }
							if (fieldAttr.transactionSensitiveAttribute.CopyMethod == TransactionSensitiveCopyMethod.DeepCopy)
								try
								{
									fieldValue = (fieldValue as IDeepCopyable).DeepCopy();
								}
								catch (Exception) { }
						}
					}
					_savedFields.Add(new SavedField(fieldAttr, fieldValue));
				}
				// An object with no marked fields keeps savedFields null, so ResetData does
				// nothing.
				if (_savedFields.Count > 0)
					savedFields = _savedFields;
			}
		}
		/// <summary>
		/// Återställa data
		/// </summary>
		public void ResetData()
		{
			if (obj != null)
				if (savedFields != null)
				{
					foreach (SavedField savedField in savedFields)
						savedField.fieldAttr.fieldInfo.SetValue(obj, savedField.data);
				}
		}
		/// <summary>
		/// Kontrollerar att objektet hör till den angivna transaktionen.
		/// </summary>
		public void CheckSetup(Transaction transaction)
		{
			// transaction is never null here; a null argument, meaning no current transaction,
			// also throws.
			if (!this.transaction.Equals(transaction))
				throw new TransactionException("This object is already connected to another transaction cannot be used in this transaction or without a transaction");
		}
		/// <summary>
		/// Privat struktur för att lagra ett fälts värde vid transaktionens start
		/// </summary>
		private struct SavedField
		{
			public FieldAttr fieldAttr;
			public object data;
			public SavedField(FieldAttr fieldAttr, object data)
			{
				this.fieldAttr = fieldAttr;
				this.data = data;
			}
		}
	}
	/// <summary>
	/// Information om datafield för ett objekt lagras i denna klass.
	/// </summary>
	/// <remarks>
	/// Informationen om hur fältets data skall kopieras vid en transaktionshantering lagras.
	/// </remarks>
	class  FieldAttr
	{
		/// <summary>
		/// Variablens information enligt <see cref="FieldInfo"/>
		/// </summary>
		public FieldInfo fieldInfo;
		public TransactionSensitiveAttribute transactionSensitiveAttribute;
		/// <summary>
		/// Konstruktor
		/// </summary>
		/// <param name="fieldInfo">
		/// <see cref="FieldInfo"/> för variabeln
		/// </param>
		/// <param name="attribute">
		/// Information om copyMethod
		/// </param>
		public FieldAttr(FieldInfo fieldInfo, TransactionSensitiveAttribute attribute)
		{
			this.fieldInfo = fieldInfo;
			this.transactionSensitiveAttribute = attribute;
		}
	}
}
