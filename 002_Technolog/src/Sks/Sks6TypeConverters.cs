using System.ComponentModel;
using System.Globalization;

namespace Sks
{
	/// <summary>
	/// Выбор значения меры СКС-6 из её таблицы: стенд принимает только табличные значения.
	/// </summary>
	public abstract class Sks6_TypeConverter : DoubleConverter
	{
		protected abstract double[] Values { get; }

		public override bool GetStandardValuesSupported(ITypeDescriptorContext context) { return true; }
		public override bool GetStandardValuesExclusive(ITypeDescriptorContext context) { return true; }
		public override StandardValuesCollection GetStandardValues(ITypeDescriptorContext context)
		{
			return new StandardValuesCollection(Values);
		}
	}

	/// <summary>Мера тока I</summary>
	public class Sks6_I_TypeConverter : Sks6_TypeConverter
	{
		protected override double[] Values { get { return Sks6.I_Values; } }
	}

	/// <summary>Мера сопротивления R</summary>
	public class Sks6_R_TypeConverter : Sks6_TypeConverter
	{
		protected override double[] Values { get { return Sks6.R_Values; } }
	}

	/// <summary>Мера частоты F</summary>
	public class Sks6_F_TypeConverter : Sks6_TypeConverter
	{
		protected override double[] Values { get { return Sks6.F_Values; } }
	}
}
