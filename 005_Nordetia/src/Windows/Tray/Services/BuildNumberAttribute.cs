/*
 * An assembly-level attribute that carries an integer build number. The number can only be set
 * through the constructor, and the parameterless constructor leaves it at 0.
 */
using System;
using System.Runtime.CompilerServices;

namespace Nordetia.Windows.Tray.Services
{
	/// <summary>
	/// AllowMultiple keeps its default of false, so an assembly can carry this attribute at most
	/// once.
	/// </summary>
	[AttributeUsage(AttributeTargets.Assembly)]
	internal class BuildNumberAttribute : Attribute
	{
		private int buildNumber;

		public int BuildNumber
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				return buildNumber;
			}
			[MethodImpl(MethodImplOptions.NoInlining)]
			private set
			{
				buildNumber = value;
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public BuildNumberAttribute()
		{
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public BuildNumberAttribute(int buildNumber)
		{
			this.BuildNumber = buildNumber;
		}
	}
}
