/*
 * Reports the running assembly's version as major.minor.build text.
 */
using System;
using System.Reflection;

namespace AlmeRia;

internal static class ReleaseInfo {
    internal static string Version => typeof(ReleaseInfo).Assembly.GetName().Version!.ToString(3);
}
