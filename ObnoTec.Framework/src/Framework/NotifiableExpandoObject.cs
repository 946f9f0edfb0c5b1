/*
 * Dynamic object whose members live in a string-keyed dictionary and which raises PropertyChanged
 * when a member is set to a new value.
 */
using System.Collections.Generic;
using System.Dynamic;
using System.ComponentModel;

namespace ObnoTec.Framework {
	public class NotifiableExpandoObject : DynamicObject, INotifyPropertyChanged {
		// ExpandoObject is a bit slow, so we use the Dictionary directly
		IDictionary<string, object> dictionary;

		public NotifiableExpandoObject() : this(new Dictionary<string, object>()) {}

		/// <summary>
		/// Uses the given dictionary itself rather than a copy, so members set here show up in the
		/// caller's dictionary and the reverse.
		/// </summary>
		public NotifiableExpandoObject(IDictionary<string, object> source) {
			dictionary = source;
		}

		public override bool TryGetMember(GetMemberBinder binder, out object result) {
			// Returning false for an unknown name makes the dynamic binder throw at the call site.
			return dictionary.TryGetValue(binder.Name, out result);
		}

		public override bool TrySetMember(SetMemberBinder binder, object value) {
			object old;
			// Raises the event only for a new member or a value that differs by object.Equals, so
			// setting Count to 3 twice notifies once.
			if(!dictionary.TryGetValue(binder.Name, out old) || !object.Equals(old, value)) {
				dictionary[binder.Name] = value;
				PropertyChanged(this, new PropertyChangedEventArgs(binder.Name));
			}
			return true;
		}

		public event PropertyChangedEventHandler PropertyChanged = (a, b) => {};
	}
}
