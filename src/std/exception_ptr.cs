/*
 * Mirrors an opaque 8-byte native exception_ptr, forwarding copy and destroy through pointers to
 * native runtime helpers.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace std
{
	[StructLayout(LayoutKind.Sequential, Size = 8)]
	[NativeCppClass]
	internal struct exception_ptr
	{
		[SpecialName]
		public static unsafe void Copy(exception_ptr* to, exception_ptr* from)
		{
			Module1.__ExceptionPtrCopy(to, from);
		}

		[SpecialName]
		public static unsafe void Destroy(exception_ptr* p)
		{
			Module1.__ExceptionPtrDestroy(p);
		}
	}
}
