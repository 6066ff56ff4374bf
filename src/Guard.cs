using System;
using UnityEngine;

namespace DryPits
{
	internal static class Guard
	{
		static float nextReport;

		// Plugin code must finish safely, error reports are rare.
		internal static void Report(string where, Exception e)
		{
			// Reports at most once every 10 seconds; errors in between are dropped.
			if (Time.realtimeSinceStartup < nextReport)
				return;
			nextReport = Time.realtimeSinceStartup + 10f;
			Plugin.Error("error in " + where + ": " + e);
		}
	}
}
