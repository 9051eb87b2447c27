/*
 * Holds a settable tracer factory. BuildTracer throws InvalidOperationException until
 * TracerFactoryFunc is assigned, so assignment must come before any tracer is built.
 */
using System;
using Ixdevia.Enterprise.OnlinePatch.Log;

namespace Ixdevia.Enterprise.OnlinePatch.BITS
{
	public static class Logger
	{
		public static Func<string, string, ITracer> TracerFactoryFunc { get; set; }

		public static ITracer BuildTracer(string category, string shortCategory)
		{
			if (TracerFactoryFunc == null)
			{
				throw new InvalidOperationException("The first call to Ixdevia.Enterprise.BitsDownloadLibrary must be to set Logger.TracerFactoryFunc");
			}
			return TracerFactoryFunc(category, shortCategory);
		}
	}
}
