using System.Collections.Generic;
using Clients.SailPlay.Base;
using Newtonsoft.Json;

namespace Clients.SailPlay.Models.Department
{
	/// <summary>Отделы (магазины) партнёра.</summary>
	public class StoreDepartmentsResponce : BaseSailPlayResponceContent
	{
		/// <summary>Отделы.</summary>
		[JsonProperty("departments")]
		public List<StoreDepartment> Departments { get; set; }
	}

	/// <summary>Отдел партнёра.</summary>
	public class StoreDepartment
	{
		/// <summary>Идентификатор отдела.</summary>
		[JsonProperty("id")]
		public string Id { get; set; }

		/// <summary>Атрибуты отдела.</summary>
		[JsonProperty("attributes")]
		public List<StoreDepartmentAttribute> Attributes { get; set; }
	}

	/// <summary>Атрибут отдела.</summary>
	public class StoreDepartmentAttribute
	{
		/// <summary>Имя атрибута (например, brand).</summary>
		[JsonProperty("attribute_name")]
		public string AttributeName { get; set; }

		/// <summary>Значение атрибута.</summary>
		[JsonProperty("attribute_value")]
		public string AttributeValue { get; set; }
	}
}
