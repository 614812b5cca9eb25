/*
 * Attribute naming the table column that a property maps to.
 */
using System;

namespace SQLite
{
	[AttributeUsage (AttributeTargets.Property)]
	public class ColumnAttribute : Attribute
	{
		public string Name { get; set; }
		
		public ColumnAttribute (string name)
		{
			Name = name;
		}
	}
}
