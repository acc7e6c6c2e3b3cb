/*
 * Copies a List into a new array, refills a List from an array, and creates XmlSerializer
 * instances.
 */
using System.Collections.Generic;
using System;
using System.Xml.Serialization;

namespace At
{
	class Helpers
	{
		public static T[] GetListProp<T>(List<T> l) {
			T[] arr = new T[l.Count];
			l.CopyTo(arr);
			return arr;
		}

		public static void SetListProp<T>(List<T> l, object value) {
			l.Clear();
			// A null value leaves the list empty; a value that is not a T[] makes the loop throw.
			if(value != null) {
				T[] ts = value as T[];
				foreach(T t in ts) {
					l.Add(t);
				}
			}
		}
	
		public static XmlSerializer CreateXmlSerializer(Type type)
		{
			return new XmlSerializer(type);
		}
	}
};
