/*
 * Presents a name-to-value dictionary to a PropertyGrid as typed properties. GetProperties wraps
 * each entry in a SettingDescriptor, which finds its category and description in
 * ClientPolicyManager.DefaultSettings and reads and writes the bag's own Values.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;

namespace DDSProfileManagement
{
	/// <summary>The client policy's settings as properties a PropertyGrid shows and edits (a copy, until committed).</summary>
	public class PropertyBag : CustomTypeDescriptor
	{
		internal readonly Dictionary<string, object> Values;

		/// <summary>The grid showing this bag.</summary>
		public PropertyGrid OwnerWindow;

		internal PropertyBag(Dictionary<string, object> values)
		{
			// This is a copy, so grid edits stay out of the caller's dictionary until the caller
			// reads Values back.
			Values = new Dictionary<string, object>(values);
		}

		public override PropertyDescriptorCollection GetProperties()
		{
			return GetProperties(null);
		}

		public override PropertyDescriptorCollection GetProperties(Attribute[] attributes)
		{
			List<PropertyDescriptor> properties = new List<PropertyDescriptor>();
			// There is one descriptor per entry, in the dictionary's enumeration order; the
			// attribute filter is ignored.
			foreach (KeyValuePair<string, object> value in Values)
			{
				properties.Add(new SettingDescriptor(value.Key, value.Value));
			}
			return new PropertyDescriptorCollection(properties.ToArray());
		}

		public override object GetPropertyOwner(PropertyDescriptor pd)
		{
			// The grid hands this bag back as the component to GetValue and SetValue, which cast
			// it to PropertyBag.
			return this;
		}

		private class SettingDescriptor : PropertyDescriptor
		{
			private Type m_type;

			public SettingDescriptor(string szName, object value)
				: base(szName, Describe(szName))
			{
				// The type is fixed from the value at construction, and a null value is shown as a
				// string.
				m_type = (value == null) ? typeof(string) : value.GetType();
			}

			private static Attribute[] Describe(string szName)
			{
				// Each row is read as name, category and description, and the first row with this
				// name wins. An unknown name goes to Other with no description.
				foreach (object[] setting in ClientPolicyManager.DefaultSettings)
				{
					if ((string) setting[0] == szName)
					{
						return new Attribute[] { new CategoryAttribute((string) setting[1]), new DescriptionAttribute((string) setting[2]) };
					}
				}
				return new Attribute[] { new CategoryAttribute("Other") };
			}

			public override Type ComponentType { get { return typeof(PropertyBag); } }
			public override bool IsReadOnly { get { return false; } }
			public override Type PropertyType { get { return m_type; } }
			public override bool CanResetValue(object component) { return false; }
			public override void ResetValue(object component) { }
			public override bool ShouldSerializeValue(object component) { return false; }

			public override object GetValue(object component)
			{
				return ((PropertyBag) component).Values[Name];
			}

			public override void SetValue(object component, object value)
			{
				((PropertyBag) component).Values[Name] = value;
			}
		}
	}
}
