/*
 * Marks a constructor and parses its comma- or semicolon-separated names into a read-only, trimmed
 * list.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CaltaBex.Esent {
	/// <summary>ESE类型映射，<see cref="Map{T}" />构造函数标识索引。</summary>
	[AttributeUsage(AttributeTargets.Constructor)]
	class MapCtorAttribute : Attribute {
		/// <summary>数据类型，同时将按顺序应用于主键和索引。</summary>
		public IList<string> Names { get; private set; }

		/// <summary>使用指定类型初始化<see cref="MapCtorAttribute" />实例。</summary>
		/// <param name="names">主键/索引类型，主键在前，依次类推。</param>
		public MapCtorAttribute(string names) {
			if (string.IsNullOrWhiteSpace(names)) throw new ArgumentNullException("names");
			// Example: "Id, Name;Age" yields Id, Name, Age, while "a,,b" keeps an empty string in
			// the middle.
			var array = names.Split(',', ';');
			Names = array.Select(s => s.Trim()).ToList().AsReadOnly();
		}
	}
}
