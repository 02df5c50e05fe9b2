/*
 * Marker attribute with no members, carrying no data beyond its presence.
 */
using System;

namespace Ixtarex.Engine
{
    public class StatsAttribute : Attribute
	{
		public StatsAttribute()
		{
		}
	}
}
