/*
 * Attribute giving a mapped class the name of its table.
 */
using System;

namespace SQLite
{
	[AttributeUsage (AttributeTargets.Class)]
	public class TableAttribute : Attribute 
	{
		public string Name { get; set; }
		
		public TableAttribute (string name)
		{
			Name = name;
		}
	}
}
