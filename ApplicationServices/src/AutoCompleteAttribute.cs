/*
 * Marks a method whose call votes complete on success and abort on exception.
 */
using System;

namespace ApplicationServices
{
	/// <summary>
	/// AutoCompleteAttribute
	/// </summary>
	[AttributeUsage(AttributeTargets.Method)]
	public class AutoCompleteAttribute : Attribute
	{
		public AutoCompleteAttribute()
		{
		}
	}
}
