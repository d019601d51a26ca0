using System;
using System.Collections.Generic;
using System.Dynamic;

namespace Phoenix.ReflectionExtensions
{
	/// <summary>
	/// A dynamic row: values are set by name through the indexer and read as members.
	/// </summary>
	public class DynamicPropertyBag : DynamicObject
	{
		private readonly Dictionary<string, Object> _values = new Dictionary<string, Object>();

		public Object this[string name]
		{
			get { return _values[name]; }
			set { _values[name] = value; }
		}

		public override bool TryGetMember(GetMemberBinder binder, out Object result)
		{
			return _values.TryGetValue(binder.Name, out result);
		}
	}
}
