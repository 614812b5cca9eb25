/*
 * Marker attribute telling the mapper to leave a property out of the table.
 */
using System;

namespace SQLite
{
	[AttributeUsage (AttributeTargets.Property)]
	public class IgnoreAttribute : Attribute
	{
	}

}
