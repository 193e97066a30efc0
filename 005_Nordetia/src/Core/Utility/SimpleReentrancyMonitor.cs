/*
 * Counts nested Enter calls. Each Dispose undoes one, and Busy stays true while any remain.
 */
using System;

namespace Nordetia.Core.Utility
{
	public class SimpleReentrancyMonitor : IDisposable
	{
		private int _ReentrancyCount;

		public bool Busy => _ReentrancyCount > 0;

		public void Enter()
		{
			_ReentrancyCount++;
		}

		public void Dispose()
		{
			_ReentrancyCount--;
		}
	}
}
