/*
 * Marks a class with a schedule expression string, stored as given in the expresstion field.
 */
using System;
using System.Runtime.CompilerServices;

namespace Allelor.Core.ScheduledTask
{
	[AttributeUsage(AttributeTargets.Class, Inherited = true)]
	public class ScheduledAttribute : Attribute
	{
		public string expresstion;
		public ScheduledAttribute(string expresstion)
		{
			this.expresstion = expresstion;
		}
	}
}
