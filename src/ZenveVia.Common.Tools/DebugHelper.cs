namespace ZenveVia.Common.Tools
{
	public static class DebugHelper
	{
#if DEBUG
		internal const bool IsDebugConst = true;
#else
		internal const bool IsDebugConst = false;
#endif
		public static readonly bool IsDebug = IsDebugConst;

		public static T IfDebug<T>(this T prodVal, T debugVal)
		{
			return IsDebug ? debugVal : prodVal;
		}
	}
}
