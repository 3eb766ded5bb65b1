/*
 * Adds an Abs extension that drops the sign of a Length.
 */
using Rendario.Types;
using System;

namespace Rendario.Applications.Perseus.Plugin.LA.ViewModels
{
  internal static class LengthExt
  {
    public static Length Abs(this Length l)
    {
      return new Length(Math.Abs(l.RawValue));
    }
  }
}
