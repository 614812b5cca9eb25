/*
 * Marker attribute flagging a property as the table's primary key.
 */
using System;

namespace SQLite
{
	[AttributeUsage (AttributeTargets.Property)]
	public class PrimaryKeyAttribute : Attribute
	{
	}
}
