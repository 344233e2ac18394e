using System.ComponentModel;
using System.Linq;
using System.Reflection;

namespace Technolog
{
	/// <summary>
	/// Представление объекта для PropertyGrid: его поля с атрибутом [Parameter]. Без режима
	/// администратора - только локальные (параметры рабочего места).
	/// </summary>
	internal class ParameterObject : CustomTypeDescriptor
	{
		private readonly object obj;
		private readonly bool all;

		internal ParameterObject(object obj, bool all)
		{
			this.obj = obj;
			this.all = all;
		}

		public override PropertyDescriptorCollection GetProperties()
		{
			return new PropertyDescriptorCollection(obj.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public)
				.Where(fi => fi.GetCustomAttribute<ParameterAttribute>() is ParameterAttribute pa && (all || pa.StorageType == ParameterStorageType.Local))
				.Select(fi => (PropertyDescriptor)new ParameterPropertyDescriptor(obj, fi)).ToArray());
		}

		public override PropertyDescriptorCollection GetProperties(System.Attribute[] attributes)
		{
			return GetProperties();
		}

		/// <summary>
		/// The descriptors read and write obj themselves; the grid keeps this wrapper when it refreshes.
		/// </summary>
		public override object GetPropertyOwner(PropertyDescriptor pd)
		{
			return this;
		}
	}
}
