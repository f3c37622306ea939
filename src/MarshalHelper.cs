using System;
using System.Runtime.InteropServices;

// Helper class for marshalling
internal static class MarshalHelper
{
	// Converts a structure to a pointer
	public static void StructureTo<T>(this T structure, IntPtr structurePtr)
	{
		// With fDeleteOld true, the block's current contents are freed first, so structurePtr must
		// already hold a valid T.
		Marshal.StructureToPtr(structure, structurePtr, fDeleteOld: true);
	}

	// Converts a pointer to a structure
	public static T ToStructure<T>(this IntPtr ptr)
	{
		return (T)Marshal.PtrToStructure(ptr, typeof(T));
	}

	// Returns the size of a structure
	public static uint SizeOf<T>()
	{
		return (uint)Marshal.SizeOf(typeof(T));
	}
}
