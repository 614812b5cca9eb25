/*
 * Marker attribute flagging a property whose value the database auto-increments.
 */
using System;

namespace SQLite
{
	[AttributeUsage (AttributeTargets.Property)]
	public class AutoIncrementAttribute : Attribute
	{
	}
}
