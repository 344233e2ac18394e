using System;
using System.Reflection;

namespace Technolog
{
	/// <summary>
	/// Базовый атрибут полей тестов и профиля: имя и описание для отображения.
	/// </summary>
	public abstract class TechAttribute : Attribute
	{
		public string Name { get; set; }
		public string Description { get; set; }
	}

	/// <summary>
	/// Параметр теста или профиля, хранимый в профиле (по умолчанию) или в локальных настройках.
	/// </summary>
	[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
	public class ParameterAttribute : TechAttribute
	{
		public EditorKind Editor { get; set; }
		/// <summary>
		/// Фильтр диалога выбора файла
		/// </summary>
		public string ExtraParams { get; set; }
		public ParameterStorageType StorageType { get; set; } = ParameterStorageType.Profile;
	}

	/// <summary>
	/// Результат теста или профиля, попадающий в отчёт.
	/// </summary>
	[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
	public class ResultAttribute : TechAttribute
	{
	}

	/// <summary>
	/// Поле объекта с его атрибутом и значением (см. Program.GetFields).
	/// </summary>
	public class TechField
	{
		public MemberInfo MemberInfo { get; set; }
		public TechAttribute TechAttr { get; set; }
		public object Value { get; set; }
	}
}
