using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;

namespace Swiss {

    /// <summary>
    /// Handles the setting of a value of a PropertySpec.
    /// </summary>
    public delegate void PropertySpecEventHandler(object sender, PropertySpecEventArgs e);

    /// <summary>
    /// The property whose value is set, and the new value.
    /// </summary>
    public class PropertySpecEventArgs : EventArgs {
        public PropertySpecEventArgs(PropertySpec aProperty, object aValue) {
            Property = aProperty;
            Value = aValue;
        }

        public PropertySpec Property { get; private set; }

        public object Value { get; private set; }
    }

    /// <summary>
    /// Describes one property of a PropertyTable: its name, type, category and description.
    /// </summary>
    public class PropertySpec {
        public PropertySpec(string aName, Type aType, string aCategory, string aDescription) {
            Name = aName;
            Type = aType;
            Category = aCategory;
            Description = aDescription;
        }

        public string Name { get; private set; }

        public Type Type { get; private set; }

        public string Category { get; private set; }

        public string Description { get; private set; }

        /// <summary>
        /// Gets the key of the value in the table, unique for the same name in two categories.
        /// </summary>
        public string Key {
            get {
                return "[" + Category + "]" + Name;
            }
        }
    }

    /// <summary>
    /// The list of the PropertySpecs of a PropertyTable.
    /// </summary>
    public class PropertySpecCollection : CollectionBase {
        public int Add(PropertySpec aValue) {
            return List.Add(aValue);
        }

        public PropertySpec this[int index] {
            get {
                return (PropertySpec)List[index];
            }
        }
    }

    /// <summary>
    /// A set of properties with their values that a PropertyGrid shows as rows, grouped by
    /// category. Editing a row stores the value and raises SetValue.
    /// </summary>
    public class PropertyTable : ICustomTypeDescriptor {
        private Dictionary<string, object> fValues = new Dictionary<string, object>();

        public PropertyTable() {
            Properties = new PropertySpecCollection();
        }

        /// <summary>
        /// Raised when a value is set through a property descriptor, as a PropertyGrid does.
        /// </summary>
        public event PropertySpecEventHandler SetValue;

        public PropertySpecCollection Properties { get; private set; }

        /// <summary>
        /// Gets or sets the value of the property with the given key. Setting raises no event.
        /// </summary>
        /// <param name="aKey">The Key of the PropertySpec.</param>
        public object this[string aKey] {
            get {
                object value;
                fValues.TryGetValue(aKey, out value);
                return value;
            }
            set {
                fValues[aKey] = value;
            }
        }

        private class PropertySpecDescriptor : PropertyDescriptor {
            private PropertyTable fTable;
            private PropertySpec fSpec;

            public PropertySpecDescriptor(PropertyTable aTable, PropertySpec aSpec)
                : base(aSpec.Key, new Attribute[] { new CategoryAttribute(aSpec.Category), new DescriptionAttribute(aSpec.Description) }) {
                fTable = aTable;
                fSpec = aSpec;
            }

            public override string DisplayName {
                get {
                    return fSpec.Name;
                }
            }

            public override Type ComponentType {
                get {
                    return typeof(PropertyTable);
                }
            }

            public override bool IsReadOnly {
                get {
                    return false;
                }
            }

            public override Type PropertyType {
                get {
                    return fSpec.Type;
                }
            }

            public override bool CanResetValue(object component) {
                return false;
            }

            public override object GetValue(object component) {
                return fTable[fSpec.Key];
            }

            public override void ResetValue(object component) {
            }

            public override void SetValue(object component, object value) {
                fTable[fSpec.Key] = value;
                if (fTable.SetValue != null) fTable.SetValue(fTable, new PropertySpecEventArgs(fSpec, value));
            }

            public override bool ShouldSerializeValue(object component) {
                return false;
            }
        }

        #region ICustomTypeDescriptor

        /// <summary>
        /// One property per spec with a name; a spec without one, such as an ini comment line, is
        /// no row.
        /// </summary>
        public PropertyDescriptorCollection GetProperties(Attribute[] attributes) {
            List<PropertyDescriptor> descriptors = new List<PropertyDescriptor>();
            foreach (PropertySpec spec in Properties)
                if (!string.IsNullOrEmpty(spec.Name)) descriptors.Add(new PropertySpecDescriptor(this, spec));
            return new PropertyDescriptorCollection(descriptors.ToArray());
        }

        public PropertyDescriptorCollection GetProperties() {
            return GetProperties(new Attribute[0]);
        }

        public object GetPropertyOwner(PropertyDescriptor pd) {
            return this;
        }

        public AttributeCollection GetAttributes() {
            return TypeDescriptor.GetAttributes(this, true);
        }

        public string GetClassName() {
            return TypeDescriptor.GetClassName(this, true);
        }

        public string GetComponentName() {
            return TypeDescriptor.GetComponentName(this, true);
        }

        public TypeConverter GetConverter() {
            return TypeDescriptor.GetConverter(this, true);
        }

        public EventDescriptor GetDefaultEvent() {
            return TypeDescriptor.GetDefaultEvent(this, true);
        }

        public PropertyDescriptor GetDefaultProperty() {
            return null;
        }

        public object GetEditor(Type editorBaseType) {
            return TypeDescriptor.GetEditor(this, editorBaseType, true);
        }

        public EventDescriptorCollection GetEvents(Attribute[] attributes) {
            return TypeDescriptor.GetEvents(this, attributes, true);
        }

        public EventDescriptorCollection GetEvents() {
            return TypeDescriptor.GetEvents(this, true);
        }

        #endregion
    }
}
