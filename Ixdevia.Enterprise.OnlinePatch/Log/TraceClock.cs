/*
 * Supplies the clock used for trace timestamps; each thread may set its own, otherwise one shared
 * default is used.
 */
using System;

using Ixdevia.Enterprise.OnlinePatch.Abstraction;

namespace Ixdevia.Enterprise.OnlinePatch.Log
{
  public static class TraceClock
  {
    [ThreadStatic]
    private static IClock _clock;

    public static IClock Clock
    {
      get { return _clock ?? Default; }
      set { _clock = value; }
    }

    private static readonly IClock Default = new Clock();
  }
}
