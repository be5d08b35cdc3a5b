using System;
using System.Collections.Generic;
using System.Reflection;
namespace Cydemex.TalroZa.Server.Transactions
{
	/// <summary>
	/// Lagrar per typ de fält som har TransactionSensitive-attributet
	/// </summary>
	static class FieldAttrCache
	{
		private static Dictionary<Type, List<FieldAttr>> declaredFieldAttrs = new Dictionary<Type, List<FieldAttr>>();
		/// <summary>
		/// Söker upp alla datavariabler med TransactionSensitive-attributet
		/// </summary>
		/// <param name="objectType">Typen av objektet som skall undersökas</param>
		/// <returns>En lista av FieldAttr</returns>
		private static List<FieldAttr> FullSearchFieldAttr(Type objectType)
		{
			List<FieldInfo> allFields = new List<FieldInfo>();
			Type workType = objectType;
			// Walks up through all base types, because DeclaredOnly with GetFields does not return
			// private fields of base classes.
			while (workType != typeof(object))
			{
				allFields.AddRange(workType.GetFields(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public));
				workType = workType.BaseType;
			}

			List<FieldAttr> fieldAttrs = new List<FieldAttr>();
			object[] transactionSensitiveAttributes;
			foreach (FieldInfo fi in allFields)
			{
				transactionSensitiveAttributes = fi.GetCustomAttributes(typeof(TransactionSensitiveAttribute), true);
				if (transactionSensitiveAttributes.Length > 0)
					if (transactionSensitiveAttributes[0] is TransactionSensitiveAttribute)
						fieldAttrs.Add(new FieldAttr(fi, transactionSensitiveAttributes[0] as TransactionSensitiveAttribute));
			}
			return fieldAttrs;
		}
		/// <summary>
		/// Returnerar uppgifter om TransactionSensitive-attributen, sparade per typ efter första sökningen
		/// </summary>
		/// <param name="objectType">Typen av objektet, vars lista efterfrågas</param>
		/// <returns>Listan</returns>
		public static List<FieldAttr> GetFieldAttrs(Type objectType)
		{
			// The lock makes the shared cache usable from many threads; each type is scanned once.
			lock (declaredFieldAttrs)
			{
				if (declaredFieldAttrs.ContainsKey(objectType))
					return declaredFieldAttrs[objectType];
				else
				{
					List<FieldAttr> fieldAttrs = FullSearchFieldAttr(objectType);
					declaredFieldAttrs.Add(objectType, fieldAttrs);

					return fieldAttrs;
				}
			}
		}
	}
}
