/*
 * Exposes one field of a settings object as an editable row in a property grid, and reads its
 * label, description and editor choice from the field's ParameterAttribute. The converter and
 * editor getters switch on the attribute's Editor kind, while fields of type FloatRange always get
 * FloatRangeUITypeEditor. Values are read and written by reflection on the object given at
 * construction, not on the component the grid passes.
 */
using System;
using System.ComponentModel;
using System.Reflection;

namespace Technolog
{
    /// <summary>
    /// класс для отображения доп. параметров настроек в свойствах
    /// </summary>
    internal class ParameterPropertyDescriptor : PropertyDescriptor
    {
        private object _obj = null;
        private FieldInfo _fi = null;

        private ParameterAttribute paramAttr;

        /// <summary>
        /// Shows a field (not a property) of obj in a property grid; the field must carry
        /// ParameterAttribute, otherwise paramAttr is null and the members below throw.
        /// </summary>
        internal ParameterPropertyDescriptor(object obj, FieldInfo fieldInfo)
            : base(fieldInfo.Name, null)
        {
            _obj = obj;
            _fi = fieldInfo;
            paramAttr = Attribute.GetCustomAttribute(_fi, typeof(ParameterAttribute)) as ParameterAttribute;
        }
        public override Type PropertyType { get { return _fi.FieldType; } }
        public override string DisplayName { get { return paramAttr.Name ?? _fi.Name; } }
        public override System.ComponentModel.TypeConverter Converter
        {
            get
            {
                // Kinds with no case here, such as FileSelector, fall back to the default
                // converter for the field type.
                switch (paramAttr.Editor)
                {
                    case EditorKind.SKS6_I: return new Sks.Sks6_I_TypeConverter();
                    case EditorKind.SKS6_R: return new Sks.Sks6_R_TypeConverter();
                    case EditorKind.SKS6_F: return new Sks.Sks6_F_TypeConverter();
                    case EditorKind.BaudRate: return new Galsanor.Utils.EnumTypeConverter(typeof(global::Galsanor.Comms.Connections.BaudRate));
                }
                return base.Converter;
            }
        }
        public override object GetEditor(Type editorBaseType)
        {
			// This check comes before the switch, so a FloatRange field gets the drop-down editor
			// whatever Editor kind its attribute names.
			if (this._fi.FieldType == typeof(FloatRange)) 
				 return new FloatRangeUITypeEditor();

			switch (paramAttr.Editor) {
                // ExtraParams is passed on as the open-file dialog's filter string.
                case EditorKind.FileSelector: return new MyFileNameEditor(paramAttr.ExtraParams);
                case EditorKind.SerialPort: return new Galsanor.WinUtils.SerialPortUITypeEditor();
            }

            return base.GetEditor(editorBaseType);
        }
        public override string Description { get { return paramAttr.Description; } }

        public override void SetValue(object component, object value)
        {
            // The incoming value is coerced to the field type first, so a string such as "9600"
            // can be stored in an int field.
            object converted = Convert.ChangeType(value, _fi.FieldType);
            _fi.SetValue(_obj, converted);
        }

        public override object GetValue(object component) { return _fi.GetValue(_obj); }
        public override bool IsReadOnly { get { return false; } }
        public override Type ComponentType { get { return null; } }
        /// <summary>
        /// Reset is disabled, so the grid offers no reset for these rows.
        /// </summary>
        public override bool CanResetValue(object component) { return false; }
        public override void ResetValue(object component) { }
        public override bool ShouldSerializeValue(object component) { return false; }
    }
}
